using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using CymeTo.Core;
using CymeTo.Service;

namespace CymeTo.Tests;

public class ServiceNativeTests
{
    /// <summary>
    /// This builds the only shape NativeLaunchPlan accepts; each refused case below alters a single
    /// property of it.
    /// </summary>
    static ProcessStartInfo Launch(params string[] arguments)
    {
        var start = new ProcessStartInfo(@"C:\Program Files\CymeTo VPN\Core\xray.exe")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = @"C:\Program Files\CymeTo VPN\Core", StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // The environment is cleared so that the block holds only the entries a test adds.
        start.Environment.Clear();
        return start;
    }

    [Fact]
    public void LaunchPlanAcceptsOnlyTheCoreShapeAndQuotesForCreateProcess()
    {
        var start = Launch("run", "-c", @"C:\ProgramData\BraleLio\runtime.json");
        // Entries are added in reverse order; the block lists A before b, each entry followed by a
        // NUL and the whole block by one more.
        start.Environment["b"] = "2"; start.Environment["A"] = "1";
        var plan = new NativeLaunchPlan(start);
        // Only the executable path, which contains spaces, is quoted; plain arguments are passed
        // bare.
        Assert.Equal(@"""C:\Program Files\CymeTo VPN\Core\xray.exe"" run -c C:\ProgramData\BraleLio\runtime.json", plan.CommandLine);
        Assert.Equal("A=1\0b=2\0\0", plan.EnvironmentBlock);
        Assert.Equal("\0\0", new NativeLaunchPlan(Launch("run", "-test", "-c", @"C:\x\check.json")).EnvironmentBlock);
        // An inner quote gains a backslash, a trailing backslash is doubled so it cannot escape
        // the closing quote, and an empty argument becomes two quotes.
        Assert.Equal(@"""a\""b""", NativeLaunchPlan.Quote("a\"b"));
        Assert.Equal(@"""C:\dir x\\""", NativeLaunchPlan.Quote(@"C:\dir x\"));
        Assert.Equal(@"""""", NativeLaunchPlan.Quote(""));
        // Refused shapes are a relative config path, an unknown flag, another executable, a
        // visible window and a variable name containing '='.
        foreach (var refused in new Func<ProcessStartInfo>[]
        {
            () => Launch("run", "-c", "runtime.json"),
            () => Launch("run", "-d", @"C:\x\c.json"),
            () => { var s = Launch("run", "-c", @"C:\x\c.json"); s.FileName = @"C:\x\other.exe"; return s; },
            () => { var s = Launch("run", "-c", @"C:\x\c.json"); s.CreateNoWindow = false; return s; },
            () => { var s = Launch("run", "-c", @"C:\x\c.json"); s.Environment["A=B"] = "1"; return s; },
        })
            Assert.Equal("core.launch-contract", Assert.Throws<IOException>(() => new NativeLaunchPlan(refused())).Message);
    }

    [Fact]
    public void SuspendedChildProvesResumeAndBoundsTheJoin()
    {
        // 1 passes, 0 is refused as unproven, and uint.MaxValue raises Win32Exception carrying the
        // second argument.
        NativeSuspendedChild.CheckResumeResult(1, 0);
        Assert.Equal("core.launch-unproven", Assert.Throws<IOException>(() => NativeSuspendedChild.CheckResumeResult(0, 0)).Message);
        Assert.Equal(5, Assert.Throws<Win32Exception>(() => NativeSuspendedChild.CheckResumeResult(uint.MaxValue, 5)).NativeErrorCode);
        var waits = new List<uint>();
        // With a 10 s budget the first wait is capped at 4000 ms; a 0 result ends the join as
        // success.
        Assert.True(NativeSuspendedChild.JoinTermination(true, 0, TimeSpan.FromSeconds(10), ms => { waits.Add(ms); return (0, 0); }));
        // 2.3 ms rounds up to a 3 ms wait; a 0x102 result then ends the join false without another
        // wait.
        Assert.False(NativeSuspendedChild.JoinTermination(true, 0, TimeSpan.FromMilliseconds(2.3), ms => { waits.Add(ms); return (0x102, 0); }));
        Assert.Equal([4000u, 3u], waits);
        // A zero budget returns false without calling the wait at all.
        Assert.False(NativeSuspendedChild.JoinTermination(true, 0, TimeSpan.Zero, _ => throw new InvalidOperationException()));
        // A failed TerminateProcess reports its own error, not the wait's.
        Assert.Equal(87, Assert.Throws<Win32Exception>(() => NativeSuspendedChild.JoinTermination(false, 87, TimeSpan.FromSeconds(1), _ => (uint.MaxValue, 6))).NativeErrorCode);
    }

    [Fact]
    public void RevisionFloorRaisesAndRefusesTamperedOrReorderedRecords()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, NativeRevisionFloor.Record(1, 5));
            using (var floor = new NativeRevisionFloor(new FileStream(path, FileMode.Open, FileAccess.ReadWrite)))
            {
                Assert.Equal(5, floor.Read());
                Assert.True(floor.Raise(7));
                // Raise reports true for 3, yet the floor stays at 7, so a lower revision never
                // lowers it.
                Assert.True(floor.Raise(3));
                Assert.Equal(7, floor.Read());
            }
            // The file holds two 56-byte records, which is the split the tampering below relies
            // on.
            Assert.Equal(112, new FileInfo(path).Length);
            var bytes = File.ReadAllBytes(path);
            // Swapping the two records or flipping one bit at offset 20 must make Read return -1
            // and Raise refuse.
            foreach (var broken in new[] { [.. bytes[56..], .. bytes[..56]], bytes.Select((b, i) => i == 20 ? (byte)(b ^ 1) : b).ToArray() })
            {
                File.WriteAllBytes(path, broken);
                using var floor = new NativeRevisionFloor(new FileStream(path, FileMode.Open, FileAccess.ReadWrite));
                Assert.Equal(-1, floor.Read());
                Assert.False(floor.Raise(9));
            }
        }
        finally { File.Delete(path); }
    }

    internal sealed class FakeAbi : INativeProtectedAbi
    {
        public int Stops, Starts;
        public bool CreateThrows;
        public ulong Create(ulong host, ref NativePhysicalCallbacks callbacks) => CreateThrows ? throw new IOException("create") : 7UL;
        public int Start(ulong handle, string envelope, string token, string installation) { Starts++; return 0; }
        public string Control(ulong handle, string request) => "{\"bootstrap\":true}";
        /// <summary>
        /// Port 40000 is the one the transport test expects in the SOCKS proxy address.
        /// </summary>
        public string OpenBootstrap(ulong handle) => "{\"port\":40000,\"password\":\"" + new string('A', 43) + "\"}";
        public int RunCore(ulong handle, string template) => 0;
        public int CloseCore(ulong handle, long milliseconds) => 0;
        public int Running(ulong handle) => 1;
        public int Stop(ulong handle, long milliseconds) { Stops++; return 0; }
        public nint CopyResolverText(byte[] text) => 0;
    }

    internal sealed class FakeHost : INativeProtectedHost
    {
        public bool Cancelled, Disposed;
        public ulong HostId => 11;
        public NativePhysicalCallbacks Callbacks => default;
        public NativePhysicalSnapshot Snapshot => null!;
        public void CheckCurrent() { if (Cancelled) throw new IOException("stale"); }
        public void Cancel() => Cancelled = true;
        public bool Join(long milliseconds) => Cancelled;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void ProtectedRuntimeRunsOneOwnerLifecycleAndRefusesASecondSpend()
    {
        var abi = new FakeAbi();
        var host = new FakeHost();
        var runtime = new NativeProtectedRuntime(new RetainedOwnerBarrier(), abi);
        var cold = runtime.Prepare(_ => host);
        Assert.Same(cold, runtime.Current);
        // Only one owner may be current, so a second Prepare throws until this one is stopped.
        Assert.Throws<IOException>(() => runtime.Prepare(_ => new FakeHost()));
        Assert.Equal("{\"bootstrap\":true}", cold.ColdControl("{\"op\":\"bootstrap\"}"));
        // After the owner has answered a cold control call, a paid start is refused and Running
        // fails.
        Assert.Equal("native.admission-failed", Assert.Throws<IOException>(() => cold.StartPaid("{}", "token", "device")).Message);
        Assert.Equal("native.state-failed", Assert.Throws<IOException>(() => cold.Running()).Message);
        runtime.Stop();
        Assert.Null(runtime.Current);
        Assert.True(host.Cancelled && host.Disposed);
        // Stop issued one native stop, and no start ever reached the ABI.
        Assert.Equal((1, 0), (abi.Stops, abi.Starts));
        // The hot owner spends its slot on the paid start; core calls then work until cancel.
        var hot = runtime.Prepare(_ => new FakeHost());
        hot.StartPaid("{}", "token", "device");
        hot.RunCore("{}");
        Assert.True(hot.Running());
        // Cancel, unlike Stop, leaves the runtime refusing any further Prepare.
        runtime.Cancel();
        Assert.Throws<IOException>(() => hot.Running());
        Assert.Throws<IOException>(() => runtime.Prepare(_ => new FakeHost()));
        // A native create that throws leaves an owner that still stops, retires and frees the runtime.
        var failingAbi = new FakeAbi { CreateThrows = true };
        var failing = new NativeProtectedRuntime(new RetainedOwnerBarrier(), failingAbi);
        var orphan = new FakeHost();
        Assert.Equal("native.create-failed", Assert.Throws<IOException>(() => failing.Prepare(_ => orphan)).Message);
        failing.Stop();
        Assert.True(orphan.Disposed);
        // Stop freed the slot, so once create succeeds a new owner can be prepared.
        failingAbi.CreateThrows = false;
        Assert.NotNull(failing.Prepare(_ => new FakeHost()));
    }

    [Fact]
    public async Task ProtectedTransportSendsOnlyCarrierRequestsThroughTheControlProxy()
    {
        var runtime = new NativeProtectedRuntime(new RetainedOwnerBarrier(), new FakeAbi());
        var owner = runtime.Prepare(_ => new FakeHost());
        owner.StartPaid("{}", "token", "device");
        var control = owner.OpenBootstrap();
        WebProxy? used = null;
        var transport = new NativeProtectedTransport(owner, control, () => { },
            (request, proxy, token) => { used = proxy; return Task.FromResult(new NativeApiReply([1], 100)); });
        // The refused requests carry the same header, so their rejection comes from mode and
        // route, not from headers.
        var headers = new Dictionary<string, string> { ["X-Native-Bypass"] = "1" };
        var reply = await transport.Send(new NativeApiRequest("session", [0], headers, 4096, control, NativeTransportMode.PrivateCarrier), default);
        Assert.Equal([1], reply.Body);
        // The proxy address is built from the port that OpenBootstrap returned.
        Assert.Equal(new Uri("socks5://127.0.0.1:40000"), used!.Address);
        // The first request uses the default mode; the second has a null body and an active route.
        foreach (var refused in new[] { new NativeApiRequest("session", [0], headers, 4096, control),
            new NativeApiRequest("status", null!, headers, 4096, NativeVia.Active(ProtectedHealth.Create()), NativeTransportMode.PrivateCarrier) })
            Assert.Equal("format", (await Assert.ThrowsAsync<NativeRoutingException>(() => transport.Send(refused, default))).Code);
        // Join stays false until Cancel, so the transport remains live after sending.
        Assert.False(transport.Join(TimeSpan.FromSeconds(1)));
        transport.Cancel();
        Assert.True(transport.Join(TimeSpan.FromSeconds(1)));
    }
}
