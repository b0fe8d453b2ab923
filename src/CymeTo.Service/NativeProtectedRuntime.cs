/*
 * Holds at most one current owner and controls its start and stop through the barrier. Prepare
 * loads the ABI if needed, builds the host through the caller's capture function, publishes the
 * owner and has the barrier run its Create. Stop hands the owner to the barrier within a time
 * budget and clears it. Cancel is sticky, cancels the current owner and blocks every later
 * Prepare.
 */
namespace CymeTo.Service;

internal sealed class NativeProtectedRuntime
{
    private INativeProtectedAbi? abi;
    private readonly CymeTo.Core.RetainedOwnerBarrier barrier;
    private NativeProtectedOwner? current;
    private int cancelled;
    private readonly object sync=new();
    public NativeProtectedRuntime(CymeTo.Core.RetainedOwnerBarrier barrier){this.barrier=barrier;}
    internal NativeProtectedOwner? Current=>System.Threading.Volatile.Read(ref current);
    internal void Preload(){lock(sync)abi??=NativeProtectedAbi.LoadRelease();}
    internal NativeProtectedOwner Prepare(Func<INativeProtectedAbi,INativeProtectedHost> capture)
    {
        lock(sync)
        {
            // Only one owner at a time: a successful Stop must clear Current before the next
            // Prepare.
            if(Current!=null||Volatile.Read(ref cancelled)!=0)throw NativeProtectedAbi.Unavailable();
            barrier.EnsureClear(TimeSpan.FromSeconds(3));
            abi??=NativeProtectedAbi.LoadRelease();
            INativeProtectedHost host=capture(abi);
            NativeProtectedOwner owner=new(abi,host);
            // The owner is published before Create starts because Cancel takes no lock and reaches
            // the owner only through Current.
            Volatile.Write(ref current,owner);
            barrier.Start(owner,owner.Create);
            // Cancel may have run after the first check, while Current was still null, so the flag
            // is read again and the new owner cancelled.
            if (Volatile.Read(ref cancelled) != 0) { owner.Cancel(); throw NativeProtectedAbi.Unavailable(); }return owner;
        }
    }
    internal NativeProtectedRuntime(CymeTo.Core.RetainedOwnerBarrier barrier,INativeProtectedAbi testAbi):this(barrier)=>abi=testAbi;
    internal void Stop(TimeSpan? budget=null)
    {
        TimeSpan remaining=budget??TimeSpan.FromSeconds(4);
        var watch=System.Diagnostics.Stopwatch.StartNew();
        // The budget defaults to 4 s and must be above zero and at most 4 s. Time spent waiting
        // for sync is taken off: 4 s with a 1.5 s wait leaves 2.5 s for the barrier.
        if(remaining<=TimeSpan.Zero || remaining>TimeSpan.FromSeconds(4) || !Monitor.TryEnter(sync,remaining))throw NativeProtectedAbi.Unavailable();try
        {
            remaining-=watch.Elapsed;if(remaining<=TimeSpan.Zero)throw NativeProtectedAbi.Unavailable();
            // current is cleared only when barrier.Stop returns, so a stop that throws keeps the
            // owner, and Prepare stays blocked.
            var owner=Current;if(owner==null)return;barrier.Stop(owner,remaining);Volatile.Write(ref current,null);
        }
        finally{Monitor.Exit(sync);}
    }
    internal void Cancel(){Volatile.Write(ref cancelled,1);Current?.Cancel();}
}
