/*
 * Runs a protected native connection in two phases: a cold runtime, built through the capture
 * factory, fetches a bootstrap reply and is then stopped; a hot runtime with the same physical
 * snapshot epoch is admitted with that reply and wired to a routing coordinator. The coordinator's
 * start callback runs a core plan and then waits for tunnel readiness and HTTPS health. Checks for
 * cancellation, owner and host currency run between steps, and a failed check aborts the run.
 * Shutdown is Cancel, then StopJoin within one time budget, then Retire. A static helper rejects
 * paths whose owner or writable grants fall outside fixed identities.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Service;

sealed class NativeProtectedConnection : IStopJoinOwner
{
    readonly RetainedOwnerBarrier barrier;
    readonly NativeProtectedRuntime runtime;
    /// <summary>
    /// Each call takes a fresh physical snapshot and opens the revision floor; if host construction
    /// throws, the floor is disposed before rethrowing.
    /// </summary>
    readonly Func<INativeProtectedAbi, INativeProtectedHost> capture;
    /// <summary>
    /// Cancelled by Cancel. The hot checks read this token directly, so callbacks that run after
    /// Connect are stopped only by Cancel, not by the caller's token.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    NativeProtectedTransport? transport;
    Task? operation;
    /// <summary>
    /// Set once the native runtime has stopped, so a repeated StopJoin skips that step; Retire
    /// requires it.
    /// </summary>
    bool nativeJoined;
    bool retired;
    internal static bool ReleaseEnabled => NativeCarrierBuild.ReleaseEnabled;

    internal static bool BuildEnabled => NativeCarrierBuild.Enabled;
    internal NativeRoutingCoordinator? Coordinator { get; private set; }

    internal NativeProtectedConnection(RetainedOwnerBarrier barrier, string stateDirectory)
    {
        this.barrier = barrier;
        runtime = new NativeProtectedRuntime(barrier);
        capture = abi =>
        {
            var snapshot = NativePhysicalSnapshot.Capture();
            var floor = NativeRevisionFloor.OpenExisting(stateDirectory);
            try { return new NativeProtectedHost(abi, floor, snapshot); }
            catch { floor.Dispose(); throw; }
        };
    }

    internal void Preload() => runtime.Preload();
    internal bool Running() => runtime.Current?.Running() == true;

    internal Task Connect(NativeConnectionIntent intent, JsonObject source, UserRouting routing,
        Action checkOwner, Action<NativeConnectionInfo, string> report, Action<string> log, CancellationToken cancellation)
    {
        // Only one operation is allowed per instance. The subscription token and the source build
        // run synchronously, so any exception they raise comes from Connect itself rather than
        // from the returned task.
        if (operation is not null || !intent.PrivateCarrier || !intent.Bypass || intent.Fragmentation) throw NativeProtectedAbi.Unavailable();
        var token = NativeRoutingPolicy.SubscriptionToken(intent.SubscriptionUrl);
        WindowsRuntime.Build(source);
        operation = Run();
        return operation;

        async Task Run()
        {
            // Yielding makes Run return at once, so operation is assigned before the body does any
            // work.
            await Task.Yield();
            using var cts=CancellationTokenSource.CreateLinkedTokenSource(cancellation,closing.Token);
            // Reassigning the parameter makes every later check in Run, including
            // Coordinator.Prepare, see both the caller's cancellation and Cancel.
            cancellation=cts.Token;
            cancellation.ThrowIfCancellationRequested();
            log("native.private-bootstrap-start");
            var cold = runtime.Prepare(capture);
            void Fresh() { cancellation.ThrowIfCancellationRequested(); checkOwner(); cold.Host.CheckCurrent(); }
            Fresh();
            var bootstrap = cold.ColdControl("{\"op\":\"bootstrap\"}");
            Fresh();
            // The epoch is recorded from the cold host before that runtime is stopped; the hot
            // host must report the same epoch.
            var epoch = cold.Host.Snapshot.Epoch;
            runtime.Stop();
            cancellation.ThrowIfCancellationRequested();
            checkOwner();
            var hot = runtime.Prepare(capture);
            // A different epoch means the physical snapshot changed between the two captures, so
            // admission is refused.
            if (hot.Host.Snapshot.Epoch != epoch) throw NativeProtectedAbi.Unavailable();
            void HotFresh() { closing.Token.ThrowIfCancellationRequested(); checkOwner(); hot.Host.CheckCurrent(); }
            log("native.private-admission-start");
            hot.StartPaid(bootstrap, token, intent.DeviceId);
            // The local is overwritten after StartPaid, so nothing later in Run reads the
            // bootstrap reply.
            bootstrap = "";
            log("native.private-admission-ready");
            HotFresh();
            var api = hot.OpenBootstrap();
            transport = new NativeProtectedTransport(hot, api, HotFresh);
            var clock = new NativeClock();
            Coordinator=new NativeRoutingCoordinator(new NativeRoutingApi(transport.Send,clock),clock,intent with{Bootstrap=null},source,() => { HotFresh(); return epoch; },HotFresh,async(config,expected,ct)=>
            {
                HotFresh();
                // The coordinator must pass back the epoch it was given; any other value aborts
                // before the core is touched.
                if(expected!=epoch)throw NativeProtectedAbi.Unavailable();
                var health=ProtectedHealth.Create();
                var plan=health.Apply((routing??new UserRouting()).Apply(WindowsRuntime.Build(config)), Environment.ProcessPath??throw NativeProtectedAbi.Unavailable());
                // Points the first inbound's automatic outbound interface at the hot snapshot's
                // physical interface name.
                plan["inbounds"]![0]!["settings"]!["autoOutboundsInterface"]=hot.Host.Snapshot.Name;
                // The adapter must not exist before the new core runs; the previous core is then
                // closed with a 3000 argument before the plan starts.
                if(NativeInterfaces.GetAll().Any(n=>n.Name==WindowsRuntime.Adapter))throw new IOException("network.adapter-in-use");
                hot.CloseCore(3000L);
                hot.RunCore(plan.ToJsonString());
                transport.Activate(health);
                // Tunnel readiness is awaited before health. Each poll runs HotFresh and requires
                // the core to still be running.
                await TunReadiness.WaitAsync(SnapshotTun,()=>{HotFresh();return hot.Running();},log,ct);
                await StartupHealth.WaitAsync(StartupHealth.Budget(plan),(budget,token)=>VerifyHttpsRound(health,budget,HotFresh,token),()=>{HotFresh();return hot.Running();},log,ct);
                HotFresh();
                return health;
            },report,api,log);
            await Coordinator.Prepare(cancellation);
            cancellation.ThrowIfCancellationRequested();
            HotFresh();
            // Preparation counts as success only if the coordinator needs no stop, the core runs
            // and the tunnel snapshot is ready.
            if(Coordinator.NeedsStop||!hot.Running()||!SnapshotTun().Ready)throw NativeProtectedAbi.Unavailable();
            barrier.WhenClear(()=>{HotFresh();});
        }
    }

    static TunSnapshot SnapshotTun()
    {
        // A missing adapter yields the default snapshot rather than an error.
        var adapter = NativeInterfaces.GetAll().FirstOrDefault(n => n.Name == "BraleLio");
        if (adapter is null) return default;
        // The adapter Id must parse as a GUID equal to the MD5 hash of the name's UTF-8 bytes; a
        // mismatch throws instead of reporting not ready.
        var expected = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("BraleLio")));
        if (!Guid.TryParse(adapter.Id, out var actual) || actual != expected) throw new IOException("network.adapter-identity");
        var properties = adapter.GetIPProperties();
        return new(true, properties.UnicastAddresses.Any(a => a.Address.ToString() == WindowsRuntime.Address), properties.DnsAddresses.Any(a => a.ToString() == WindowsRuntime.DnsAddress));
    }

    /// <summary>
    /// Each quorum probe goes either through the health proxy or directly through the tunnel, and
    /// passes only on a 204 response.
    /// </summary>
    static Task<bool> VerifyHttpsRound(ProtectedHealth health, TimeSpan budget, Action check, CancellationToken cancellation) =>
        HealthQuorum.CheckAsync(budget, async(host, proxy, token) =>
        {
            check();
            // With redirects disabled, a 3xx response is returned as is and fails the 204 test.
            using var handler = new SocketsHttpHandler{UseProxy=proxy,Proxy=proxy?health.Proxy():null,UseCookies=false,AllowAutoRedirect=false,ConnectTimeout=budget};
            if(!proxy)handler.ConnectCallback=async(context,ct)=>
            {
                var current=SnapshotTun();
                if(!current.Ready)throw NativeProtectedAbi.Unavailable();
                var adapter=NativeInterfaces.GetAll().Single(n=>n.Name==WindowsRuntime.Adapter);
                // Missing IPv4 properties give index 0, which fails the 1 to 0xffffff range check
                // below.
                var index=adapter.GetIPProperties().GetIPv4Properties()?.Index??0;
                if(index is <1 or >0xffffff)throw NativeProtectedAbi.Unavailable();
                // Applied to DNS sockets: pins the unicast interface to the tunnel index in
                // network byte order and binds to the tunnel address on an ephemeral port.
                void Bind(Socket owned)
                {
                    check();
                    if(!SnapshotTun().Ready||owned.AddressFamily!=AddressFamily.InterNetwork)throw NativeProtectedAbi.Unavailable();
                    owned.SetSocketOption(SocketOptionLevel.IP,NativePhysicalSnapshot.UnicastInterface,IPAddress.HostToNetworkOrder(index));
                    owned.Bind(new IPEndPoint(IPAddress.Parse(WindowsRuntime.Address),0));
                }
                var resolved=await NativePhysicalDns.Resolve(context.DnsEndPoint.Host,new[]{IPAddress.Parse(WindowsRuntime.DnsAddress)},Bind,check,ct);
                var socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Parse(WindowsRuntime.Address),0));
                    // Only IPv4 results are tried, always on port 443 whatever the request port.
                    await socket.ConnectAsync(resolved.Where(a=>a.AddressFamily==AddressFamily.InterNetwork).ToArray(),443,ct);
                    // The stream owns the socket; on any failure before this, the catch disposes
                    // it.
                    return new NetworkStream(socket,true);
                }
                catch{socket.Dispose();throw;}
            };
            // No client timeout is set, so limits come from the token and the handler's
            // ConnectTimeout.
            using var http=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
            using var response=await http.GetAsync($"https://{host}/generate_204",HttpCompletionOption.ResponseHeadersRead,token);
            check();
            return response.StatusCode==HttpStatusCode.NoContent;
        },cancellation);

    internal void Cancel()
    {
        // Order: the closing token first, so HotFresh fails, then the transport, then the runtime.
        closing.Cancel();
        transport?.Cancel();
        runtime.Cancel();
    }

    /// <summary>
    /// One budget covers every stage. For example, with 4s and a runtime stop taking 1.5s, the
    /// transport join gets about 2.5s, and the operation wait gets what remains. Any exception
    /// yields false.
    /// </summary>
    public bool StopJoin(TimeSpan budget)
    {
        var started = Stopwatch.StartNew();
        Cancel();
        try
        {
            if (!nativeJoined)
            {
                runtime.Stop(budget - started.Elapsed);
                nativeJoined = true;
            }
            var remaining = budget - started.Elapsed;
            if (remaining <= TimeSpan.Zero || transport?.Join(remaining) == false) return false;
            remaining = budget - started.Elapsed;
            // An exhausted budget returns false even when nothing is left to wait for.
            return remaining > TimeSpan.Zero && (operation is null || ((IAsyncResult)operation).AsyncWaitHandle.WaitOne(remaining));
        }
        catch { return false; }
    }

    public void Retire()
    {
        // Retiring needs the native join and a finished operation; after that, Stop no longer goes
        // through the barrier.
        if (!nativeJoined || operation is { IsCompleted: false }) throw NativeProtectedAbi.Unavailable();
        Coordinator=null;retired = true;
    }

    internal void Stop()
    {
        if (!retired) barrier.Stop(this, TimeSpan.FromSeconds(4));
    }
}

static class NativeProtectedFiles
{
    /// <summary>
    /// Walks from the path up to the root. Reparse points anywhere fail. The path itself gets the
    /// full rights check; its parents get the narrower ancestor check.
    /// </summary>
    internal static void RequireProtectedDirectory(string path)
    {
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(path)) throw NativeProtectedAbi.Unavailable();
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw NativeProtectedAbi.Unavailable();
            // The path itself is recognized by a case-insensitive comparison with its full path.
            Check(current.GetAccessControl(), !current.FullName.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static void RequireProtectedFile(string path)
    {
        if (!OperatingSystem.IsWindows() || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw NativeProtectedAbi.Unavailable();
        Check(new FileInfo(path).GetAccessControl());
    }

    /// <summary>
    /// A null identity is never trusted; only these three exact strings are.
    /// </summary>
    static bool Trusted(System.Security.Principal.IdentityReference? identity) => OperatingSystem.IsWindows() &&
        identity?.Value is "S-1-5-18" or "S-1-5-32-544" or "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// Ancestors ignore the four lower bits. For example, rights 0x2 gives false when ancestor is
    /// true and true when it is false; 0x40 counts in both cases.
    /// </summary>
    internal static bool WritableGrant(uint rights, bool ancestor) => (rights & (0x40000000u | 0x10000000u | 0x00080000u | 0x00040000u | 0x00010000u | 0x00000040u
        | (ancestor ? 0u : 0x00000002u | 0x00000004u | 0x00000010u | 0x00000100u))) != 0;

    static void Check(System.Security.AccessControl.FileSystemSecurity security, bool ancestor = false)
    {
        if (!OperatingSystem.IsWindows()) throw NativeProtectedAbi.Unavailable();
        // The owner must be trusted, and a null discretionary ACL is rejected.
        if (!Trusted(security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)))) throw NativeProtectedAbi.Unavailable();
        if (new System.Security.AccessControl.RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(),0).DiscretionaryAcl is null) throw NativeProtectedAbi.Unavailable();
        // Only allow rules that take effect on this object are checked; deny and inherit-only
        // rules are skipped. Any writable grant to an untrusted identity fails the check.
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
            if ((rule.PropagationFlags & System.Security.AccessControl.PropagationFlags.InheritOnly) == 0 &&
                rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow &&
                WritableGrant((uint)rule.FileSystemRights,ancestor) && !Trusted(rule.IdentityReference)) throw NativeProtectedAbi.Unavailable();
    }
}
