/*
 * Wraps one native protected handle through its whole life: a single Create, guarded calls, a
 * stop-and-join, then retirement. Every native call goes through Call, which checks the shared
 * flags under sync, counts itself as in flight, and checks the host before and after. The expected
 * order is Create, then one of ColdControl or StartPaid, then the paid-only calls. StopJoin sets
 * closing, waits out any Create, stops the native handle, joins the host and drains in-flight
 * calls. Retire then releases the host, and only after that join.
 */
namespace CymeTo.Service;

internal sealed class NativeProtectedOwner : CymeTo.Core.IStopJoinOwner
{
    private readonly INativeProtectedAbi abi;
    private NativePhysicalCallbacks callbacks;
    private ulong handle;
    private int calls;
    private readonly object sync=new(), stopSync=new();
    /// <summary>
    /// creating and creationKnown track Create; closing refuses new work; spent marks the one-shot
    /// control/admission slot as used; paid is set by a successful StartPaid; nativeJoined stops
    /// abi.Stop from running again when StopJoin is retried.
    /// </summary>
    private bool creating, creationKnown, closing, spent, paid, nativeJoined, joined, retired;

    internal INativeProtectedHost Host { get; }
    internal NativeProtectedOwner(INativeProtectedAbi abi,INativeProtectedHost host)
    {
        this.abi=abi;
        Host=host;
        callbacks=host.Callbacks;
    }
    internal void Create()
    {
        // Create runs once. A concurrent call, a repeat or a call after closing throws. The
        // finally clears creating and pulses sync so StopJoin can stop waiting.
        lock(sync){if(creating||creationKnown||closing)throw NativeProtectedAbi.Unavailable();creating=true;}
        try
        {
            // callbacks is a field passed by ref, and only Retire clears it, after the join.
            ulong created=abi.Create(Host.HostId,ref callbacks);
            // handle is stored before the checks, so a handle created while closing still reaches
            // abi.Stop in StopJoin.
            lock(sync){creationKnown=true;handle=created;if(created==0||closing)throw NativeProtectedAbi.Unavailable();}
        }
        catch
        {
            // Any Create failure sets closing, so no later Call can run on this owner.
            lock(sync)closing=true;
            throw Failed(Operation.Create);
        }
        finally{lock(sync){creating=false;Monitor.PulseAll(sync);}}
    }
    private enum Operation{Create,Control,Admission,Bootstrap,RunCore,CloseCore,Running}
    private static System.IO.IOException Failed(Operation operation)=>new(operation switch
    {
        Operation.Create=>"native.create-failed",
        Operation.Control=>"native.control-failed",
        Operation.Admission=>"native.admission-failed",
        Operation.Bootstrap=>"native.bootstrap-failed",
        Operation.RunCore=>"native.core-start-failed",
        Operation.CloseCore=>"native.core-stop-failed",
        _=>"native.state-failed"
    });
    /// <summary>
    /// Any of these blocks the call: Create still running or unknown, a zero handle, closing,
    /// joined or retired. requirePaid needs a successful StartPaid. spend marks the slot used
    /// before the native call, so a failed call still uses it up. calls counts the call as in
    /// flight until the finally, and StopJoin waits on that count.
    /// </summary>
    private T Call<T>(Operation stage, Func<ulong,T> operation, bool spend=false, bool requirePaid=false)
    {
        ulong h; lock(sync) { if(creating||!creationKnown||handle==0
          ||closing||joined||retired||requirePaid&&!paid
          ||spend&&spent)throw Failed(stage); if(spend)spent=true; h=handle; calls++; }
        try { Host.CheckCurrent(); T r=operation(h); Host.CheckCurrent();
            // If closing was set during the native call, its result is dropped and the caller gets
            // Failed(stage).
            lock(sync)if(closing)throw NativeProtectedAbi.Unavailable(); return r;
        } catch { throw Failed(stage); }
        finally { lock(sync){calls--;Monitor.PulseAll(sync);} }
    }
    /// <summary>
    /// ColdControl and StartPaid share the spent flag, so only one of them can ever be attempted
    /// per owner.
    /// </summary>
    internal string ColdControl(string request)=>Call(Operation.Control,h=>abi.Control(h,request),spend:true);
    internal void StartPaid(string envelope,string token,string installation)
    {
        // Each argument goes through Text with its own limit before Call spends the slot.
        NativeProtectedAbi.Text(envelope,65536);
        NativeProtectedAbi.Text(token,2048);
        NativeProtectedAbi.Text(installation,128);
        // Any nonzero native status is a failure, and the slot stays spent.
        if(Call(Operation.Admission,h=>abi.Start(h,envelope,token,installation),spend:true)!=0)
            throw Failed(Operation.Admission);
        // paid is not set if closing began during the call.
        lock(sync){if(closing)throw NativeProtectedAbi.Unavailable();paid=true;}
    }
    internal CymeTo.Core.NativeVia OpenBootstrap()=>CymeTo.Core.NativeVia.PaidControl(Call(Operation.Bootstrap,abi.OpenBootstrap,requirePaid:true));
    internal void RunCore(string template)
    {
        NativeProtectedAbi.Text(template,16777216);
        if(Call(Operation.RunCore,h=>abi.RunCore(h,template),requirePaid:true)!=0)
            throw Failed(Operation.RunCore);
    }
    internal void CloseCore(long milliseconds)
    {
        // Only 1 to 60000 ms is accepted. Any failure calls Cancel first, which sets closing and
        // cancels the host, so the owner does no further calls after a failed core stop.
        if(milliseconds<1||milliseconds>60000)throw NativeProtectedAbi.Unavailable();try { if (Call(Operation.CloseCore, h => abi.CloseCore(h, milliseconds),requirePaid:true) != 0) throw Failed(Operation.CloseCore); } catch { Cancel(); throw Failed(Operation.CloseCore); }
    }
    internal bool Running()
    {
        int value=Call(Operation.Running,abi.Running,requirePaid:true);
        // The uint cast turns negative values into large ones, so only 0 and 1 pass.
        if((uint)value>1)throw Failed(Operation.Running);
        return value==1;
    }
    internal void Cancel(){lock(sync)closing=true;Host.Cancel();}
    /// <summary>
    /// Returns false instead of throwing, and can be called again. stopSync makes a concurrent
    /// StopJoin return false at once. The budget must be above zero and at most 60 seconds.
    /// </summary>
    public bool StopJoin(TimeSpan budget)
    {
        if(budget<=TimeSpan.Zero||budget>TimeSpan.FromSeconds(60)||!Monitor.TryEnter(stopSync))return false;
        try
        {
            lock(sync){if(joined)return true;closing=true;}var watch=System.Diagnostics.Stopwatch.StartNew();
            // Each phase uses the time left, capped at 60000 ms. For example, with a 5 s budget
            // and 1.2 s spent waiting for Create, Stop gets 3800 ms.
            long Remaining()=>Math.Min(60000L,(long)(budget-watch.Elapsed).TotalMilliseconds);
            // Waits for an in-flight Create so the handle it produces is stopped, not leaked. Closing
            // refuses any later Create, so a create that threw or never ran leaves no handle.
            Host.Cancel();lock(sync){while(creating){long wait=Remaining();if(wait<1)return false;Monitor.Wait(sync,TimeSpan.FromMilliseconds(wait));}
            // With creating false and closing set, no Create can start. handle is final from here
            // on, and marking creationKnown settles Create's outcome.
            creationKnown=true;}long milliseconds=Remaining();if(milliseconds<1)return false;
            // Once abi.Stop succeeds, a retried StopJoin skips it and goes on to the host join.
            if(handle!=0&&!nativeJoined){if(abi.Stop(handle,milliseconds)!=0)return false;
                nativeJoined=true;}
            milliseconds=Remaining();if(milliseconds<1||!Host.Join(milliseconds))return false;
            // Each Call pulses sync on exit, so this wakes once in-flight calls drain. joined is
            // set only when the count reaches zero.
            lock(sync){while(calls!=0){long wait=Remaining();if(wait<1)return false;Monitor.Wait(sync,TimeSpan.FromMilliseconds(wait));}
            joined=true;return true;}
        }
        catch{return false;}finally{Monitor.Exit(stopSync);}
    }
    /// <summary>
    /// Allowed only after a successful StopJoin with no calls or Create in flight. A second Retire
    /// returns quietly.
    /// </summary>
    public void Retire()
    {
        lock(sync)
        {
            if(retired)return;
            if(!joined||calls!=0||creating)throw NativeProtectedAbi.Unavailable();
            Host.Dispose();callbacks=default;retired=true;
        }
    }
    public override string ToString()=>"NativeProtectedOwner(redacted)";
}
