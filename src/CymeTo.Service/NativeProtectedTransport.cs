/*
 * Sends native API requests through one of three local proxies, one request at a time. The gate
 * rejects a second concurrent request instead of queueing it. Each request gets a 15-second
 * deadline linked to the caller's token and the transport's closing token. A probe request stops
 * the owner's core, runs a probe configuration, sends through that configuration's proxy, then
 * stops the core and runs an empty configuration. Other requests must use the control route or the
 * activated health proxy. Cancel and Join let shutdown wait out a request in flight.
 */
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace CymeTo.Service;

internal sealed class NativeProtectedTransport(NativeProtectedOwner owner,
    CymeTo.Core.NativeVia control,Action check,Func<CymeTo.Core.NativeApiRequest,
    WebProxy,CancellationToken,Task<CymeTo.Core.NativeApiReply>>? testSend=null)
{
    /// <summary>
    /// Core configuration with no inbounds, outbounds or rules and logging off, run after a probe
    /// so the core keeps running without routes.
    /// </summary>
    private const string EmptyCore="{\"inbounds\":[],\"outbounds\":[],\"routing\":{\"rules\":[]},\"log\":{\"loglevel\":\"none\",\"access\":\"none\"}}";
    private NativeProtectedOwner owner=owner;
    private CymeTo.Core.NativeVia control=control;
    private Action check=check;
    private Func<CymeTo.Core.NativeApiRequest,WebProxy,CancellationToken,
        Task<CymeTo.Core.NativeApiReply>>? testSend=testSend;
    private readonly SemaphoreSlim requestGate=new(initialCount:1,maxCount:1);
    private readonly CancellationTokenSource closing=new();
    internal CymeTo.Core.ProtectedHealth? ActiveHealth {get;private set;}
    internal async Task<CymeTo.Core.NativeApiReply> Send(
        CymeTo.Core.NativeApiRequest request,CancellationToken cancellation)
    {
        // A zero timeout means the gate never waits: a second request fails with "unavailable" at
        // once.
        if(!await requestGate.WaitAsync(0,cancellation))
            throw new CymeTo.Core.NativeRoutingException("unavailable");
        var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation,closing.Token);
        try
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            // Set only after CloseCore succeeds, so the cleanup below runs only when this request
            // stopped the core.
            bool candidate=false;
            try
            {
                check(); deadline.Token.ThrowIfCancellationRequested();
                if(request.Transport!=CymeTo.Core.NativeTransportMode.PrivateCarrier||
                    request.Via==null)throw new CymeTo.Core.NativeRoutingException("format");
                WebProxy selected;
                if(request.Via.Configuration!=null)
                {
                    // Probes are accepted only on the "probe" path and only before Activate sets a
                    // health.
                    if(request.Path!="probe"||ActiveHealth!=null)
                        throw new CymeTo.Core.NativeRoutingException("format");
                    var candidateHealth=CymeTo.Core.ProtectedHealth.Create();
                    JsonObject probe=CymeTo.Core.NativeProbeConfiguration.Build(
                        CymeTo.Core.NativeRoutingPolicy.Parse(
                            System.Text.Encoding.UTF8.GetBytes(request.Via.Configuration)),
                        candidateHealth,owner.Host.Snapshot.Name,false);
                    // Stopping with a 3000 ms limit before RunCore, which the owner accepts only
                    // after a successful StartPaid.
                    owner.CloseCore(3000); candidate=true;
                    owner.RunCore(probe.ToJsonString());
                    check(); selected=candidateHealth.Proxy();
                }
                else if(ReferenceEquals(request.Via,control)&&request.Via.PrivateControl&&
                    request.Via.Proxy is {} liveControl)selected=liveControl;
                else if(ActiveHealth is {} h&&SameHealth(request.Via.Proxy,h.Proxy()))
                    selected=h.Proxy();
                else throw new CymeTo.Core.NativeRoutingException("format");
                // testSend replaces the HTTP send but keeps the checks after it.
                if(testSend!=null)
                {
                    var injected=await testSend(request,selected,deadline.Token);
                    check(); deadline.Token.ThrowIfCancellationRequested();
                    return injected;
                }
                // The handler follows no redirects, keeps no cookies, does no decompression and
                // sends no credentials. MaxResponseHeadersLength counts in kilobytes, so 32 here
                // means 32 KB.
                using var handler=new System.Net.Http.SocketsHttpHandler
                { UseProxy=true,Proxy=selected,AllowAutoRedirect=false,
                  UseCookies=false,AutomaticDecompression=DecompressionMethods.None,
                  ConnectTimeout=TimeSpan.FromSeconds(6),
                  MaxResponseHeadersLength=32,Credentials=null,
                  PreAuthenticate=false};
                var reply=await CymeTo.Core.NativeRoutingHttp.Send(
                    request,handler,deadline.Token);
                check(); deadline.Token.ThrowIfCancellationRequested();return reply;
            }
            catch(OperationCanceledException) when(!cancellation.IsCancellationRequested)
            { throw new CymeTo.Core.NativeRoutingException("unavailable"); }
            finally
            {
                try
                {
                    // After a probe the core is stopped again. EmptyCore runs only if the
                    // transport is not closing. The gate is released even if this cleanup throws.
                    if(candidate) { owner.CloseCore(3000);
                        if(!closing.IsCancellationRequested){ check();
                            owner.RunCore(EmptyCore); }}
                }
                finally { requestGate.Release(); }
            }
        } finally { deadline?.Dispose(); }
    }
    /// <summary>
    /// Matches when the addresses and all three NetworkCredential fields are equal. The actual
    /// proxy must not bypass local addresses.
    /// </summary>
    private static bool SameHealth(WebProxy? actual,WebProxy expected)
        => actual!=null&&actual.Address==expected.Address&&
            actual.Credentials is NetworkCredential a&&
            expected.Credentials is NetworkCredential b&&
            a.UserName==b.UserName&&a.Password==b.Password&&
            a.Domain==b.Domain&&!actual.BypassProxyOnLocal;
    internal void Activate(CymeTo.Core.ProtectedHealth health)
    {
        // A health can be activated once, and not after Cancel.
        if(closing.IsCancellationRequested||ActiveHealth!=null)throw NativeProtectedAbi.Unavailable();
        ActiveHealth=health;
    }
    internal void Cancel(){try{closing.Cancel();}catch(ObjectDisposedException){}}
    /// <summary>
    /// Succeeds only after Cancel, by taking the gate within the budget, which proves no request is
    /// in flight, then releasing it.
    /// </summary>
    internal bool Join(TimeSpan budget)
    {
        if(!closing.IsCancellationRequested||budget<=TimeSpan.Zero||
            !requestGate.Wait(budget))return false;
        requestGate.Release();return true;
    }
}
