/*
 * Produces a text diagnostic comparing the operating system's resolver with three DNS-over-HTTPS
 * endpoints, and adds an authenticated loopback SOCKS health inbound to a JSON proxy
 * configuration. CollectAsync runs SystemDns and one Doh call per entry in Paths concurrently, and
 * each returns one "key=value; …" row, with ParseDoh turning a DoH body into the same terms
 * SystemDns uses. ProtectedHealth picks a port and password, builds the matching WebProxy, and
 * rewrites a cloned config so that traffic from its inbound is routed first. HealthQuorum reports
 * healthy only when both transports pass against at least one of two hosts.
 * ProtectedRevisionProvisioning keeps a checksummed, append-ordered revision journal plus an
 * initialization marker through an injected store.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace CymeTo.Core;

/// <summary>Diagnoses network resolution independently of the relay path.</summary>
public static partial class NetworkPathDiagnostics
{
    /// <summary>
    /// Caps the accepted DoH response body at 16 KiB, both from the declared Content-Length and
    /// while streaming.
    /// </summary>
    public const int BodyLimit = 16 * 1024;
    /// <summary>
    /// Each entry becomes one "path=" row. Rows appear in this order, after the system row, because
    /// Task.WhenAll keeps input order.
    /// </summary>
    private static readonly (string Code, string Url)[] Paths = [
        ("cloudflare-host", "https://cloudflare-dns.com/dns-query?name=example.com&type=A"),
        ("cloudflare-ip", "https://1.1.1.1/dns-query?name=example.com&type=A"),
        ("google-host", "https://dns.google/resolve?name=example.com&type=A"),
    ];

    /// <summary>Collect as one causal snapshot and never change authored settings.</summary>
    public static async Task<string> CollectAsync(CancellationToken token = default)
    {
        // A zero timeout makes this a non-blocking try: a second concurrent call returns at once
        // instead of queueing.
        if (!await CollectGate.WaitAsync(0, token)) return "dns.compare; result=already-running";
        try
        {
            // Redirects, cookies and any system proxy are disabled, so each probe measures a
            // single direct request to the listed URL.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false,UseCookies=false,UseProxy=false };
            // The client has no timeout of its own because each Doh call applies its own 5 second
            // linked deadline.
            using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            var probes = new List<Task<string>> { SystemDns(token) };
            probes.AddRange(Paths.Select(path => Doh(path.Code, path.Url, http, token)));
            // All four probes run concurrently. None of them throws for timeouts or transport
            // failures, so this wait yields one row per probe.
            var rows = await Task.WhenAll(probes);
            return "dns.compare; query=fixed-public-name; route=current-os; settings-changed=false\n" + string.Join('\n', rows);
        }
        finally{CollectGate.Release();}
    }

    private static readonly object DnsGate = new();
    private static readonly SemaphoreSlim CollectGate = new(1,1);
    /// <summary>
    /// The shared resolver task, guarded by DnsGate. It outlives a single snapshot, so a lookup
    /// that outlasts its 5 second wait is still being awaited by the next snapshot.
    /// </summary>
    private static Task<IPAddress[]>? resolver;

    private static async Task<string> SystemDns(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        try {
            Task<IPAddress[]> task;
            lock (DnsGate)
            {
                // OS-owned names can make a resolver call uninterruptible. At most
                // one call runs; repeated snapshots view the existing operation.
                if (resolver is{ IsCompleted: false })
                    task = resolver;
                else resolver = Task.Run(() => Dns.GetHostAddresses(
                        "example.com", AddressFamily.InterNetwork));
                task = resolver;
            }
            // WaitAsync stops only this wait, not the underlying lookup. After 5 seconds it throws
            // TimeoutException, which produces the "timeout" row while the resolver task keeps
            // running.
            var addresses = await task.WaitAsync(TimeSpan.FromSeconds(5),
                token);
            // Answers are serialised as a JSON string array so the row matches ParseDoh's "ok;
            // ipv4=N; answers=[…]" form.
            var data = JsonSerializer.Serialize(addresses.Select(a => a.ToString()));
            return $"dns.system; result=ok; ipv4={addresses.Length}; answers={data}; ms={clock.ElapsedMilliseconds}";
        } catch (TimeoutException) { return $"dns.system; result=timeout; ms={clock.ElapsedMilliseconds}"; }
        catch (Exception exception) when (exception is SocketException or ArgumentException or InvalidOperationException)
        { return $"dns.system; result=error; ms={clock.ElapsedMilliseconds}"; }
    }

    private static async Task<string> Doh(string code, string url, HttpClient http,
        CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // Linking to the caller's token means either the 5 second deadline or caller
            // cancellation ends the request. Both land in the OperationCanceledException handler
            // and are reported as "timeout".
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("application/dns-json");
            // ResponseHeadersRead returns before the body is read, so the status and length checks
            // below run without buffering the body.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // Any status other than 200 is reported by number, for example 404 gives
            // "result=http-404".
            if (response.StatusCode != HttpStatusCode.OK)
                return $"dns.doh; path={code}; result=http-{(int)response.StatusCode}; ms={clock.ElapsedMilliseconds}";
            // When Content-Length is absent the lifted comparison is false, so chunked bodies fall
            // through to the streaming check.
            if (response.Content.Headers.ContentLength > BodyLimit)
                return $"dns.doh; path={code}; result=body-limit; ms={clock.ElapsedMilliseconds}";
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var buffer = new MemoryStream();
            var bytes = new byte[4096];
            int read;
            while ((read = await input.ReadAsync(bytes, deadline.Token)) > 0)
            {
                // The check runs before writing, so a body of exactly 16384 bytes passes. With
                // 14336 bytes buffered, another 4096-byte read gives 18432 and returns
                // "body-limit".
                if (buffer.Length + read > BodyLimit)
                    return $"dns.doh; path={code}; result=body-limit; ms={clock.ElapsedMilliseconds}";
                buffer.Write(bytes, 0, read);
            }
            // ParseDoh's summary is embedded as the result, giving for example "result=ok; ipv4=1;
            // answers=[…]" or "result=rcode-3".
            return $"dns.doh; path={code}; result={ParseDoh(buffer.ToArray())}; ms={clock.ElapsedMilliseconds}";
        }
        catch (OperationCanceledException) { return $"dns.doh; path={code}; result=timeout; ms={clock.ElapsedMilliseconds}"; }
        catch (HttpRequestException exception)
        { return $"dns.doh; path={code}; result=transport-{exception.HttpRequestError.ToString().ToLowerInvariant()}; ms={clock.ElapsedMilliseconds}"; }
        catch (Exception)
        { return $"dns.doh; path={code}; result=transport-error; ms={clock.ElapsedMilliseconds}"; }
    }

    /// <summary>
    /// Summarises an application/dns-json answer in SystemDns's terms: "ok; ipv4=N; answers=[…]"
    /// for A records, "rcode-N" for a DNS error, "no-answer", or "malformed".
    /// </summary>
    internal static string ParseDoh(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A missing, non-object or non-integer "Status" means the body is not a usable DNS
            // JSON answer.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Status", out var status) || !status.TryGetInt32(out int rcode)) return "malformed";
            // A non-zero DNS response code is reported as-is, for example NXDOMAIN's 3 becomes
            // "rcode-3".
            if (rcode != 0) return $"rcode-{rcode}";
            var addresses = new List<string>();
            // Only type 1 (A) entries whose "data" parses as IPv4 are counted. CNAME or other
            // record types in the chain are skipped silently.
            if (root.TryGetProperty("Answer", out var answers) && answers.ValueKind == JsonValueKind.Array)
                foreach (var answer in answers.EnumerateArray())
                    if (answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("type", out var type) && type.TryGetInt32(out int kind) && kind == 1 &&
                        answer.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String &&
                        IPAddress.TryParse(data.GetString(), out var address) && address.AddressFamily == AddressFamily.InterNetwork)
                        addresses.Add(address.ToString());
            // A zero Status with no qualifying A records, including a missing "Answer", is
            // "no-answer" rather than malformed.
            return addresses.Count == 0 ? "no-answer" : $"ok; ipv4={addresses.Count}; answers={JsonSerializer.Serialize(addresses)}";
        }
        catch (JsonException) { return "malformed"; }
    }
}

/// <summary>Binds local health probes to a generated authenticated lane.</summary>
public sealed class ProtectedHealth(int port,string password)
{
    public const string Tag = "cymeto-health";
    /// <summary>
    /// The initializer validates the primary-constructor arguments: port 1024–65535 and a password
    /// of 32–128 characters drawn from ASCII letters, digits and '-'. Anything else throws
    /// FormatException, so an instance always holds valid values.
    /// </summary>
    public int Port {get;} = port is < 1024 or > 65535 || password.Length is < 32 or > 128 ||
        password.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-') ?
        throw new FormatException("network.health-configuration") : port;

    public static ProtectedHealth Create()
    {
        using var listener=new System.Net.Sockets.Socket(
            AddressFamily.InterNetwork,System.Net.Sockets.SocketType.Stream,System.Net.Sockets.ProtocolType.Tcp);
        // Binding loopback to port 0 lets the OS choose a free port. The socket is disposed on
        // return, so the port is only read here, not held.
        listener.Bind(new IPEndPoint(IPAddress.Loopback,0));
        var port=((IPEndPoint)listener.LocalEndPoint!).Port;
        // 32 random bytes as hex give a 64-character password of digits and uppercase letters,
        // which passes the constructor's length and character rules.
        return new(port,Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
    }

    /// <summary>
    /// BypassProxyOnLocal=false keeps local destinations going through this SOCKS proxy, so health
    /// probes actually use the authenticated inbound.
    /// </summary>
    public WebProxy Proxy() => new(new Uri($"socks5://127.0.0.1:{Port}")){Credentials=new NetworkCredential(Tag,password),BypassProxyOnLocal=false};

    /// <summary>Adds the authenticated health inbound and routes it ahead of existing rules.</summary>
    public JsonObject Apply(JsonObject config, string? captureProcessPath=null)
    {
        // Work on a deep clone so the caller's config is untouched if validation throws partway.
        var result=config.DeepClone().AsObject();
        // Rejects configs that already use the health tag anywhere, and requires "inbounds" and
        // "outbounds" to be arrays containing only objects.
        if(Reserved(result)||(result["inbounds"] as JsonArray)is not{}inbounds||
            inbounds.Any(i=>i is not JsonObject)||
            (result["outbounds"] as JsonArray)is not{}outbounds||
            outbounds.Any(i=>i is not JsonObject)) throw new FormatException("network.health-configuration");
        // The first outbound whose protocol is "vless" and has a non-empty tag becomes the default
        // target of the health rule.
        var forward=outbounds.OfType<JsonObject>().FirstOrDefault(o=>Subscription.Text(o,"protocol","")=="vless");
        if(forward is not{}primary||Subscription.Text(primary,"tag","") is not{Length:>0}origin)
            throw new FormatException("network.health-proxy");
        if(result["routing"] is null)result["routing"]=new JsonObject();
        if(result["routing"] is not JsonObject routing)throw new FormatException("network.health-routing");
        if(routing["rules"] is null)routing["rules"]=new JsonArray();
        if(routing["rules"] is not JsonArray rules||rules.Any(r=>r is not JsonObject)||
            routing["balancers"]is not null&&((routing["balancers"] as JsonArray)is not{}declared||declared.Any(x=>x is not JsonObject)))
            throw new FormatException("network.health-routing");
        var healthRule=new JsonObject{["type"]="field",["inboundTag"]=new JsonArray(Tag),
            ["outboundTag"]=origin};
        // If a balancer tagged "location" exists it wins, otherwise "Super_Balancer". The rule
        // then targets that balancer instead of the outbound tag.
        if(routing["balancers"] is JsonArray balancers&&
            new[]{"location","Super_Balancer"}.FirstOrDefault(t=>
                balancers.OfType<JsonObject>().Any(b=>Subscription.Text(b,"tag","")==t))is{}balancerTag)
        {
            healthRule.Remove("outboundTag");healthRule["balancerTag"]=balancerTag;
        }
        // Index 0 makes the health rule match before every existing rule. For rules [A, B] the
        // result is [health, A, B], or [health, capture, A, B] with a capture path.
        rules.Insert(0,healthRule);
        if(captureProcessPath is not null)
        {
            // Insert this capture rule ahead of the ordinary destination rules, but after the health rule.
            var captureRule=healthRule.DeepClone().AsObject();
            captureRule["inboundTag"]=new JsonArray("cymeto-tun");
            // The cloned capture rule keeps the health rule's outbound or balancer target and
            // narrows it to TCP 443 from a single /32 source address on the "cymeto-tun" inbound.
            captureRule["source"]=new JsonArray(WindowsRuntime.Address + "/32");captureRule["network"]="tcp";captureRule["port"]="443";
            captureRule["process"]=new JsonArray(UserRouting.ApplicationPath(captureProcessPath));
            rules.Insert(1,captureRule);
        }
        // The inbound listens only on loopback, disables UDP and requires the same user and
        // password that Proxy() sends.
        inbounds.Add(new JsonObject{["tag"]=Tag,["protocol"]="socks",["listen"]="127.0.0.1",["port"]=Port,
            ["settings"]=new JsonObject{["udp"]=false,["auth"]="password",["accounts"]=
                new JsonArray(new JsonObject{["user"]=Tag,["pass"]=password})}});
        return result;
    }
    /// <summary>
    /// Walks every object and array recursively and matches a "tag" or "inboundTag" equal to Tag,
    /// whether given as a string or inside an array of strings.
    /// </summary>
    private static bool Reserved(JsonNode? node) => node is JsonObject o ? o.Any(p=>
        (p.Key is "tag" or "inboundTag"&&(p.Value is JsonValue v&&
        v.TryGetValue<string>(out var tag)&&tag==Tag||p.Value is JsonArray tags&&
        tags.Any(t=>t is JsonValue text&&text.TryGetValue<string>(out var value)&&value==Tag)))||
        Reserved(p.Value)) : node is JsonArray a && a.Any(Reserved);
}

/// <summary>Two independent probe endpoints that protect against measuring one edge only.</summary>
public static class HealthQuorum
{
    /// <summary>
    /// The probe receives (host, transport, token). Four probes run: two hosts for each of the two
    /// transport values.
    /// </summary>
    public static async Task<bool> CheckAsync(TimeSpan budget, Func<string, bool, CancellationToken, Task<bool>> probe,
        CancellationToken cancellation)
    {
        using var round = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        round.CancelAfter(budget);
        var pending = new[] { false, true }.SelectMany(transport =>
            new[] { "cp.cloudflare.com", "www.gstatic.com" }.Select(host => (transport, host)))
            .Select(async item => (item.transport, ok: await probe(item.host, item.transport, round.Token)))
            .ToList();
        // Holds the transport values that have had at least one successful probe, so one success
        // per transport is enough.
        var healthy = new HashSet<bool>();
        try
        {
            while (pending.Count > 0)
            {
                // Results are taken in completion order. Once both transports are in the set, the
                // round is cancelled to stop the probes still running.
                var complete = await Task.WhenAny(pending);
                pending.Remove(complete);
                // A probe cancelled by this round (both transports passed, or the budget ran out)
                // ends the wait; the result below is decided from what has passed so far.
                if (complete.IsCanceled && round.IsCancellationRequested) break;
                var evidence = await complete;
                if (evidence.ok) healthy.Add(evidence.transport);
                if (healthy.Count == 2) round.Cancel();
            }
        }
        finally
        {
            // The remaining probes are always cancelled and awaited, with their exceptions
            // ignored, so none keeps running after the method returns.
            round.Cancel();
            try { await Task.WhenAll(pending); } catch (Exception) { }
        }
        // Caller cancellation takes precedence over any result gathered so far.
        cancellation.ThrowIfCancellationRequested();
        // For example, a gstatic pass on transport false and a cloudflare pass on true gives true.
        // If only false passes before the budget ends, the result is false.
        return healthy.Count == 2;
    }
}

/// <summary>Compiled protected-revision provisioning.</summary>
public static class ProtectedRevisionProvisioning
{
    public const long CompiledMinimumRevision = 2026101001;
    /// <summary>
    /// A record is an 8-byte magic, sequence at offset 8, revision at offset 16 and a 32-byte
    /// SHA-256 of the first 24 bytes, making 56 bytes. The marker has the same shape without a
    /// sequence, making 48 bytes.
    /// </summary>
    public const int RecordSize = 56, MaximumBytes = 1024 * 1024, MarkerSize = 48;
    public const string FloorName = "protected-revision.bin";
    public const string MarkerName = "protected-revision.initialized";

    public interface IStore : IDisposable
    {
        bool Exists(string name);
        Stream OpenExisting(string name);
        Stream CreateNew(string name);
        void FlushDurable(Stream stream);
    }

    private static IOException Invalid() => new("protected.floor-invalid");

    public static byte[] Record(long sequence, long revision)
    {
        if (sequence < 1 || revision < 0) throw Invalid();
        byte[] record = new byte[RecordSize];
        "SVFLOOR1"u8.CopyTo(record);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(8), sequence);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(16), revision);
        // The hash covers only the magic, sequence and revision. A change to any of those bytes
        // makes ReadJournal or ReadMarker throw.
        System.Security.Cryptography.SHA256.HashData(record.AsSpan(0, 24)).CopyTo(record, 24);
        return record;
    }

    public static long ReadJournal(Stream stream)
    {
        // The journal must hold whole records and lie between 56 bytes and 1 MiB, which allows at
        // most 18724 records.
        if (!stream.CanSeek || stream.Length is < RecordSize or > MaximumBytes || stream.Length % RecordSize != 0) throw Invalid();
        stream.Position = 0; byte[] record = new byte[RecordSize];
        long previous = 0, last = -1;
        while (stream.Position < stream.Length)
        {
            stream.ReadExactly(record);
            long sequence = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(8));
            long revision = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(16));
            // Sequences must run 1, 2, 3… with no gaps, and revisions must strictly increase after
            // the first. For example, (1,5),(2,7) returns 7, while (1,5),(2,5) throws.
            if (!record.AsSpan(0, 8).SequenceEqual("SVFLOOR1"u8) || sequence != previous + 1 || revision < 0 || (previous != 0 && revision <= last) ||
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(record.AsSpan(0,24)), record.AsSpan(24))) throw Invalid();
            previous = sequence; last = revision;
        }
        return last;
    }

    public static byte[] Marker(long initialRevision)
    {
        // An initial revision below 1 throws, so only a positive revision can ever be written to
        // the marker.
        if (initialRevision < 1) throw Invalid();
        byte[] marker = new byte[MarkerSize];
        "SVINIT01"u8.CopyTo(marker);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(marker.AsSpan(8), initialRevision);
        System.Security.Cryptography.SHA256.HashData(marker.AsSpan(0,16)).CopyTo(marker, 16);
        return marker;
    }
    private static long ReadMarker(Stream stream)
    {
        // Only an exact 48-byte marker with a matching magic, positive revision and hash is
        // accepted.
        if (!stream.CanSeek || stream.Length != MarkerSize) throw Invalid();
        stream.Position = 0; byte[] marker = new byte[MarkerSize]; stream.ReadExactly(marker);
        long revision = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(marker.AsSpan(8));
        if (!marker.AsSpan(0, 8).SequenceEqual("SVINIT01"u8) || revision < 1 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(marker.AsSpan(0,16)), marker.AsSpan(16))) throw Invalid();
        return revision;
    }

    public static bool Ensure(IStore store)
    {
        // The marker and the floor must both exist or both be missing. A mismatch means an earlier
        // initialization stopped partway, and the method refuses to continue.
        bool markerExists = store.Exists(MarkerName), floorExists = store.Exists(FloorName);
        // A normal first start creates the durable marker before the floor.
        if (markerExists != floorExists) throw new IOException("protected.floor-initialization-incomplete");
        if (markerExists)
        {
            using var marker = store.OpenExisting(MarkerName); using var floor = store.OpenExisting(FloorName);
            long revision = ReadJournal(floor);
            // An existing journal's latest revision must not fall below either the marker's
            // initial revision or the compiled minimum, so the floor cannot go backwards.
            if (revision < ReadMarker(marker) || revision < CompiledMinimumRevision) throw Invalid();
            return false;
        }
        try
        {
            using Stream marker = store.CreateNew(MarkerName);
            // The marker is flushed durably before the floor is created. An interruption in
            // between leaves marker-only state, which the existence check above reports as
            // incomplete.
            marker.Write(Marker(CompiledMinimumRevision));
            store.FlushDurable(marker);
            using Stream floor = store.CreateNew(FloorName);
            // A fresh journal starts at sequence 1 with the compiled minimum, so a later
            // ReadJournal returns exactly that revision.
            floor.Write(Record(1, CompiledMinimumRevision));
            store.FlushDurable(floor);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { throw new IOException("protected.floor-initialization-incomplete", exception); }
    }
}
