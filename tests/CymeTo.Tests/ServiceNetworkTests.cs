using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CymeTo.Service;

namespace CymeTo.Tests;

public class ServiceNetworkTests
{
    [Fact]
    public async Task TunReadinessWaitsForAddressAndDnsAndNamesWhatIsMissing()
    {
        // An empty snapshot, then one missing its third flag, then a ready one; the empty queue
        // proves polling stops at the first ready snapshot, logging once per poll.
        var states = new Queue<TunSnapshot>([default, new(true, true, false), new(true, true, true)]);
        var log = new List<string>();
        await TunReadiness.WaitAsync(() => states.Dequeue(), () => true, log.Add, default);
        Assert.Empty(states);
        Assert.Equal(3, log.Count);
        Assert.False(default(TunSnapshot).Ready);
        // When the liveness check fails, the wait ends as core.exited rather than waiting out its
        // budget.
        Assert.Equal("core.exited", (await Assert.ThrowsAsync<IOException>(() =>
            TunReadiness.WaitAsync(() => default, () => false, _ => { }, default))).Message);
        // With no budget, the error names what is missing: nothing at all, or only the second
        // flag.
        foreach (var (state, code) in new[] { (default(TunSnapshot), "network.tun-not-ready"), (new TunSnapshot(true, false, true), "network.routes-dns-not-ready") })
            Assert.Equal(code, (await Assert.ThrowsAsync<IOException>(() =>
                TunReadiness.WaitAsync(() => state, () => true, _ => { }, default, TimeSpan.Zero))).Message);
    }

    [Fact]
    public async Task HealthQuorumAnswersOnceBothTransportsPassOrTheBudgetEnds()
    {
        // Probes that do not answer end with cancellation, as the service's HTTP probes do.
        Func<string, bool, CancellationToken, Task<bool>> probe(Func<string, bool, bool> answers) => async (host, transport, token) =>
        {
            // Only matching host and transport pairs answer; every other probe blocks until its
            // token is cancelled.
            if (answers(host, transport)) return true;
            await Task.Delay(Timeout.Infinite, token);
            return false;
        };
        // The predicate ignores the transport, so one host that answers on both transports is
        // enough.
        Assert.True(await CymeTo.Core.HealthQuorum.CheckAsync(TimeSpan.FromSeconds(30), probe((host, _) => host == "www.gstatic.com"), default));
        // Every host answers on only one transport, so the 50 ms budget runs out and the check
        // fails.
        Assert.False(await CymeTo.Core.HealthQuorum.CheckAsync(TimeSpan.FromMilliseconds(50), probe((_, transport) => transport), default));
    }

    [Fact]
    public async Task TunStartupRecoveryClassifiesAdapterFailuresAndRetriesOnce()
    {
        Assert.Equal(TunStartupRecovery.Failure.AdapterSetup, TunStartupRecovery.Classify("2026/01/01 [Error] app/tun: failed to create Wintun adapter > access denied"));
        Assert.Equal(TunStartupRecovery.Failure.AdapterConflict, TunStartupRecovery.Classify("[Error] tun: failed to open interface: Cannot create a file when that file already exists."));
        Assert.Equal(TunStartupRecovery.Failure.None, TunStartupRecovery.Classify("[Info] tun: interface BraleLio created"));
        // A failed outbound connection is not an adapter failure, even though it also says "failed
        // to open".
        Assert.Equal(TunStartupRecovery.Failure.None, TunStartupRecovery.Classify("[Warning] proxy/vless: failed to open connection to 1.2.3.4:443"));
        var (attempts, resets) = (0, 0);
        var error = await Assert.ThrowsAsync<IOException>(() => TunStartupRecovery.RunAsync(
            () => { attempts++; throw new IOException("core.exited"); }, () => TunStartupRecovery.Failure.AdapterSetup,
            () => { resets++; return Task.CompletedTask; }, _ => { }, default));
        // One retry: two attempts and one reset, and the final error is replaced with the
        // adapter-setup code.
        Assert.Equal(("network.adapter-setup-failed", 2, 1), (error.Message, attempts, resets));
        // With no adapter failure, the core error passes through and the reset delegate is never
        // called.
        Assert.Equal("core.exited", (await Assert.ThrowsAsync<IOException>(() => TunStartupRecovery.RunAsync(
            () => throw new IOException("core.exited"), () => TunStartupRecovery.Failure.None,
            () => throw new InvalidOperationException(), _ => { }, default))).Message);
    }

    /// <summary>
    /// Wire format: each label is prefixed by its length and the name ends in a zero byte, so
    /// "a.bc" gives 1,a,2,b,c,0.
    /// </summary>
    static byte[] Name(string name) => [.. name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))), 0];

    /// <summary>Answers one query: the question is echoed, records are (owner, type, data).</summary>
    static byte[] Answer(byte[] query, int rcode, bool truncated, params (string Owner, ushort Type, byte[] Data)[] records)
    {
        // Copies the query ID; 0x81 sets QR and RD, 0x02 adds TC, 0x80 sets RA beside the rcode;
        // one question and records.Length answers, so fewer than 256.
        var answer = new List<byte>(query[..2]) { (byte)(0x81 | (truncated ? 0x02 : 0)), (byte)(0x80 | rcode), 0, 1, 0, (byte)records.Length, 0, 0, 0, 0 };
        // Everything after the 12-byte header is the question, echoed unchanged.
        answer.AddRange(query[12..]);
        foreach (var (owner, type, data) in records)
            answer.AddRange([.. Name(owner), 0, (byte)type, 0, 1, 0, 0, 0, 60, 0, (byte)data.Length, .. data]);
        return [.. answer];
    }

    /// <summary>
    /// The query type sits just before the class in the last four bytes.
    /// </summary>
    static ushort Type(byte[] query) => BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(query.Length - 4));

    [Fact]
    public async Task PhysicalDnsFollowsCnamesOverUdpAndFallsBackToTcpWhenTruncated()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        // TCP listens on the UDP port because the truncated answer is retried over TCP on the same
        // port.
        var tcp = new TcpListener(IPAddress.Loopback, port);
        tcp.Start();
        var server = Task.Run(async () =>
        {
            // Four UDP queries, an A and an AAAA for each name; AAAA (28) is answered with rcode
            // 3, and "big" gets a truncated reply.
            for (var i = 0; i < 4; i++)
            {
                var request = await udp.ReceiveAsync();
                var query = request.Buffer;
                var reply = Type(query) == 28 ? Answer(query, 3, false)
                    : Encoding.ASCII.GetString(query).Contains("big") ? Answer(query, 0, true)
                    : Answer(query, 0, false, ("api.example.org", 5, Name("edge.example.net")),
                        ("edge.example.net", 1, [93, 184, 216, 34]), ("other.example.com", 1, [1, 2, 3, 4]));
                await udp.SendAsync(reply, request.RemoteEndPoint);
            }
        });
        var stream = Task.Run(async () =>
        {
            using var client = await tcp.AcceptTcpClientAsync();
            var network = client.GetStream();
            var length = new byte[2];
            await network.ReadExactlyAsync(length);
            var framed = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
            await network.ReadExactlyAsync(framed);
            var full = Answer(framed, 0, false, ("big.example.org", 1, [8, 8, 4, 4]));
            // The two-byte length prefix has a zero high byte, so the answer must stay under 256
            // bytes.
            await network.WriteAsync(new byte[] { 0, (byte)full.Length }.Concat(full).ToArray());
        });
        var bound = 0;
        // The CNAME is followed to the edge record; the unrelated record in the same answer is
        // ignored.
        Assert.Equal([IPAddress.Parse("93.184.216.34")], await NativePhysicalDns.Resolve("api.example.org", [IPAddress.Loopback],
            _ => bound++, () => { }, default, port));
        Assert.Equal([IPAddress.Parse("8.8.4.4")], await NativePhysicalDns.Resolve("big.example.org", [IPAddress.Loopback],
            _ => bound++, () => { }, default, port));
        await Task.WhenAll(server, stream);
        tcp.Stop();
        // Five calls across both lookups: four UDP exchanges plus the one TCP retry.
        Assert.Equal(5, bound);
        Assert.True(NativePhysicalDns.Public(IPAddress.Parse("93.184.216.34")) && NativePhysicalDns.Public(IPAddress.Parse("2606:4700::1")));
        // Private, shared, loopback, multicast, unique-local and documentation addresses are all
        // not public.
        Assert.False(new[] { "10.1.2.3", "172.29.255.1", "100.64.0.1", "127.0.0.1", "224.0.0.1", "fd71:7376:6f73::1", "2001:db8::1" }
            .Any(a => NativePhysicalDns.Public(IPAddress.Parse(a))));
        Assert.True(NativePhysicalDns.ValidName("a-b.example.org"));
        // Refused: empty, a leading hyphen, an empty label, an underscore, and a 64-character
        // label.
        Assert.False(new[] { "", "-a.example", "a..b", "a_b.example", new string('a', 64) + ".example" }.Any(NativePhysicalDns.ValidName));
    }

    [Fact]
    public void UdpRouteEvidencePicksTracedPublicTargetsAndDecodesRouteRows()
    {
        string[] journal = ["[t] cymeto.udp flow=1 src=172.29.255.1:5000 dst=162.159.130.234:50001 stage=summary",
            "[t] Connection requested 9.9.9.9", "[t] cymeto.udp flow=2 dst=192.168.1.1:53 dst=66.22.200.10:50002 stage=open",
            "[t] cymeto.udp flow=3 dst=162.159.130.234:50001 stage=summary"];
        // Only cymeto.udp lines count, every dst on a line is read, private targets are skipped
        // and duplicates collapse in first-seen order.
        Assert.Equal(["162.159.130.234", "66.22.200.10"], UdpRouteEvidence.Targets(journal).Select(a => a.ToString()));
        // Twenty distinct targets are capped at 16.
        Assert.Equal(16, UdpRouteEvidence.Targets([.. Enumerable.Range(1, 20).Select(i => $"cymeto.udp dst=8.8.{i}.1:1")]).Count());
        var v4 = UdpRouteEvidence.Sockaddr(IPAddress.Parse("8.8.4.4"));
        // 28 bytes with family 2 at byte 0 and the IPv4 address from offset 4; for IPv6 the family
        // is 23 and the address starts at offset 8.
        Assert.Equal((28, 2, (byte)8), (v4.Length, (int)v4[0], v4[4]));
        Assert.Equal((23, (byte)0x26), ((int)UdpRouteEvidence.Sockaddr(IPAddress.Parse("2606:4700::1"))[0], UdpRouteEvidence.Sockaddr(IPAddress.Parse("2606:4700::1"))[8]));
        // Row layout: interface at 8, prefix sockaddr at 12, prefix length at 40, next hop at 44,
        // metric at 84, protocol at 88, origin at 100.
        var row = new byte[104];
        row[8] = 12;
        v4.CopyTo(row, 12);
        row[40] = 24;
        UdpRouteEvidence.Sockaddr(IPAddress.Parse("192.0.2.1")).CopyTo(row, 44);
        row[84] = 35; row[88] = 3; row[100] = 1;
        Assert.Equal("interface=12; prefix=8.8.4.4/24; next-hop=192.0.2.1; metric=35; protocol=3; origin=1", UdpRouteEvidence.Route(row));
        // A row shorter than 104 bytes is refused.
        Assert.Throws<ArgumentException>(() => UdpRouteEvidence.Route(new byte[100]));
    }

    static string Event(string provider, int id, DateTimeOffset at, string data) =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/><EventID>{id}</EventID>" +
        $"<TimeCreated SystemTime='{at.UtcDateTime:O}'/></System>{data}</Event>";

    [Fact]
    public void CoreExecutionEvidenceReportsOnlyRecentEventsForThisCore()
    {
        const string core = @"C:\Program Files\CymeTo VPN\Core\xray.exe";
        var now = DateTimeOffset.Parse("2026-05-01T10:00:00Z");
        var integrity = Event("Microsoft-Windows-CodeIntegrity", 3077, now.AddMinutes(-1),
            @"<EventData><Data Name='File Name'>\Device\HarddiskVolume3\Program Files\CymeTo VPN\Core\xray.exe</Data><Data Name='Status'>0xc0000428</Data><Data Name='PolicyName'>C:\Users\bob\policy</Data></EventData>");
        // The device path still matches the core, the policy name is redacted and the age comes
        // out as 60 s.
        Assert.Equal("core.execution-event; source=code-integrity; event=3077; age-s=60; status=0xc0000428; policyname=redacted; target=core-executable",
            CoreExecutionEvidence.Summarize(integrity, core, now));
        var applocker = Event("Microsoft-Windows-AppLocker", 8004, now.AddSeconds(-5),
            @"<UserData><RuleAndFileData xmlns='http://schemas.microsoft.com/schemas/event/Microsoft.Windows/1.0.0.0'><PolicyName>EXE</PolicyName><FilePath>%PROGRAMFILES%\CYMETO VPN\CORE\XRAY.EXE</FilePath></RuleAndFileData></UserData>");
        // An environment-variable path in upper case still matches the core.
        Assert.StartsWith("core.execution-event; source=app-locker; event=8004; age-s=5; policyname=EXE", CoreExecutionEvidence.Summarize(applocker, core, now));
        // Five minutes later the event is too old; another file or malformed XML also yields null.
        Assert.Null(CoreExecutionEvidence.Summarize(integrity, core, now.AddMinutes(5)));
        Assert.Null(CoreExecutionEvidence.Summarize(integrity.Replace("xray.exe", "other.exe"), core, now));
        Assert.Null(CoreExecutionEvidence.Summarize("<Event", core, now));
    }

    [Fact]
    public void SuspendCleanupNeverThrowsAndMonitorTakesBothGatesOrNone()
    {
        var logged = new List<string>();
        SuspendCleanup.Run(() => Task.FromException(new IOException("core.stop-timeout")), logged.Add);
        Assert.Equal(["power.suspend-cleanup-failed; IOException: core.stop-timeout"], logged);
        // Even a logger that throws must not escape Run.
        SuspendCleanup.Run(() => throw new InvalidOperationException(), _ => throw new InvalidOperationException());
        using var operation = new SemaphoreSlim(1, 1);
        using var runtime = new SemaphoreSlim(1, 1);
        var runs = 0;
        Assert.True(TunnelMonitor.TryRun(operation, runtime, () => runs++));
        runtime.Wait();
        // With runtime held, TryRun gives operation back and returns false, so it takes both gates
        // or neither.
        Assert.False(TunnelMonitor.TryRun(operation, runtime, () => runs++));
        Assert.Equal((1, 1, 0), (runs, operation.CurrentCount, runtime.CurrentCount));
        runtime.Release();
        operation.Wait();
        Assert.False(TunnelMonitor.TryRun(operation, runtime, () => runs++));
        Assert.Equal((1, 1), (runs, runtime.CurrentCount));
        // The action's exception propagates, yet runtime is released, as the next line checks.
        Assert.Throws<InvalidOperationException>(() => TunnelMonitor.TryRun(new SemaphoreSlim(1, 1), runtime, () => throw new InvalidOperationException()));
        Assert.Equal(1, runtime.CurrentCount);
    }

    [Fact]
    public void CoreThatTheEmbeddedPinsDoNotNameIsRefused()
    {
        // An ordinary build's pins name no file: even a complete Core folder is refused before it runs.
        var core = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (var name in new[] { "xray.exe", "geoip.dat", "geosite.dat", "wintun.dll" }) File.WriteAllText(Path.Combine(core, name), name);
            // Built without its constructor, so only coreDirectory is set; VerifyCore refuses
            // before it uses anything else.
            var tunnel = RuntimeHelpers.GetUninitializedObject(typeof(Tunnel));
            typeof(Tunnel).GetField("coreDirectory", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(tunnel, core);
            // Reflection wraps the refusal, so the real exception is the inner one.
            var refusal = Assert.Throws<TargetInvocationException>(() => typeof(Tunnel).GetMethod("VerifyCore", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tunnel, null));
            Assert.Equal("core.pins-incomplete", Assert.IsType<InvalidDataException>(refusal.InnerException).Message);
        }
        finally { Directory.Delete(core, true); }
    }
}
