using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Tests;

public class NativeRoutingTests
{
    const string Revision = "rev1", Url = "https://sub.provider.example/abcdefgh12345678", Device = "device-0123456789abcdef";
    static readonly string Base = new('a', 64);

    /// <summary>
    /// A wall time of 1000 falls inside every fixture's window from 1000 to 1060.
    /// </summary>
    sealed class Clock : INativeClock { public double Wall => 1000; public double Monotonic => 500; }

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(respond(Seen = request));
    }

    /// <summary>
    /// With $$$$ the JSON braces stay literal and only {{{{…}}}} interpolates.
    /// </summary>
    static JsonObject Config(string serverName, string ip) => JsonNode.Parse($$$$"""
        {"outbounds":[{"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"{{{{ip}}}}","port":443,"users":[{"id":"0b6f7c2e-3d4a-4c5b-9e8f-1a2b3c4d5e6f","encryption":"none","flow":"xtls-rprx-vision"}]}]},
          "streamSettings":{"network":"tcp","security":"reality","realitySettings":{"serverName":"{{{{serverName}}}}","publicKey":"Z84J2IelR9ch3k8VtlVhhs5ycBUlXA7wHBWcBrjqnAw","shortId":"6ba85179e30d4fc2","fingerprint":"chrome"}}},
          {"tag":"direct","protocol":"freedom"}],"routing":{"rules":[]}}
        """)!.AsObject();

    static JsonObject Route(string id, string location, string serverName, string ip) => new()
    {
        ["id"] = id, ["locationID"] = location, ["role"] = "ordinary", ["configuration"] = Config(serverName, ip),
        ["baseRevision"] = Base, ["expectedIPs"] = new JsonArray(ip),
    };

    static JsonObject Catalog(long generated = 1000, long valid = 1060) => new()
    {
        ["format"] = "cymeto-native-catalog", ["schemaVersion"] = 1, ["revision"] = Revision, ["generatedAt"] = generated, ["validUntil"] = valid,
        ["locations"] = new JsonArray(new JsonObject { ["id"] = "nl", ["name"] = "Amsterdam", ["countryCode"] = "NL" },
            new JsonObject { ["id"] = "de", ["name"] = "Frankfurt", ["countryCode"] = "DE" }),
        ["routes"] = new JsonArray(Route("nl-1", "nl", "nl.example", "192.0.2.10"), Route("de-1", "de", "de.example", "192.0.2.20")),
    };

    static JsonObject Capacity(params (string Id, int Weight)[] routes) => new()
    {
        ["format"] = "cymeto-capacity", ["schemaVersion"] = 1, ["catalogRevision"] = Revision, ["revision"] = "cap1", ["generatedAt"] = 1000, ["validUntil"] = 1060,
        ["routes"] = new JsonArray(routes.Select(r => (JsonNode)new JsonObject { ["routeID"] = r.Id, ["weight"] = r.Weight, ["admit"] = r.Weight > 0 }).ToArray()),
    };

    static JsonObject Proof(string route, string ip, string challenge, long at = 1001) => new()
    {
        ["format"] = "cymeto-route-proof", ["schemaVersion"] = 1, ["catalogRevision"] = Revision, ["routeID"] = route, ["challenge"] = challenge,
        ["observedIP"] = ip, ["observedAt"] = at, ["padding"] = new string('x', 1024),
    };

    /// <summary>
    /// The reply carries a server time of 1000 seconds.
    /// </summary>
    static NativeApiReply Reply(JsonNode body) => new(Encoding.UTF8.GetBytes(body.ToJsonString()), 1000);

    [Fact]
    public void CatalogIsAcceptedOnlyWhenFreshAndComplete()
    {
        var catalog = NativeRoutingPolicy.Catalog(Catalog(), 1001);
        Assert.Equal(["nl-1", "de-1"], catalog.Paths.Select(p => p.Id));
        // Matching goes by the REALITY server name, so de.example finds "de" although its address
        // is in no route.
        Assert.Equal("de", catalog.Match(Config("de.example", "198.51.100.1")));
        // The window ends before validUntil: at 1060 the catalog is already expired.
        Assert.Equal("native.expired", Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Catalog(Catalog(), 1060)).Message);
        // A catalog generated at 1000 and valid until 1301 (a 301-second window) is refused.
        Assert.Equal("expired", Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Catalog(Catalog(1000, 1301), 1001)).Code);
        // The first catalog leaves location "de" without a route, the second adds an unknown
        // property, and the third puts a host name where an IP literal is required.
        var orphan = Catalog(); orphan["routes"]!.AsArray().RemoveAt(1);
        var extra = Catalog(); extra["comment"] = "x";
        var literal = Catalog(); literal["routes"]![0]!["configuration"]!["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"] = "nl.example";
        foreach (var bad in new[] { orphan, extra, literal })
            Assert.Equal("format", Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Catalog(bad, 1001)).Code);
    }

    [Fact]
    public void CapacityAndProofAreCheckedAgainstTheCatalog()
    {
        var catalog = NativeRoutingPolicy.Catalog(Catalog(), 1001);
        Assert.Equal(7, NativeRoutingPolicy.Capacity(Capacity(("de-1", 7)), catalog, 1001, false).Weights["de-1"]);
        var admitted = Capacity(("de-1", 0)); admitted["routes"]![0]!["admit"] = true;
        // Refused in order: an admitted route with weight 0, a route not in the catalog, and the
        // same route twice.
        foreach (var bad in new[] { admitted, Capacity(("xx-1", 1)), Capacity(("de-1", 1), ("de-1", 2)) })
            Assert.Equal("format", Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Capacity(bad, catalog, 1001, false)).Code);
        // At 999 the capacity document has not been generated yet.
        Assert.Equal("expired", Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Capacity(Capacity(("de-1", 1)), catalog, 999, false)).Code);

        var path = catalog.Paths[1]; var challenge = new string('c', 32);
        // A proof that matches route, IP, challenge and time returns without throwing.
        NativeRoutingPolicy.Proof(Proof("de-1", "192.0.2.20", challenge), path, Revision, challenge, 1001);
        // Refused in order: a wrong egress IP, a wrong challenge, a wrong route, and observedAt
        // 1020, which is later than the current time of 1001.
        foreach (var bad in new[] { Proof("de-1", "192.0.2.10", challenge), Proof("de-1", "192.0.2.20", new string('d', 32)), Proof("nl-1", "192.0.2.20", challenge), Proof("de-1", "192.0.2.20", challenge, 1020) })
            Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Proof(bad, path, Revision, challenge, 1001));
    }

    [Theory]
    [InlineData("{\"a\":1,\"A\":2}")]
    [InlineData("{\"a\":1,}")]
    [InlineData("[1]")]
    public void StrictParserRefusesAmbiguousOrLooseJson(string json) =>
        Assert.Equal("format", Assert.Throws<NativeRoutingException>(() => NativeRoutingPolicy.Parse(Encoding.UTF8.GetBytes(json))).Code);

    static Func<NativeApiRequest, CancellationToken, Task<NativeApiReply>> Server(List<NativeApiRequest> seen, Func<NativeApiRequest, JsonNode> probe) => (request, _) =>
    {
        seen.Add(request);
        // Session and capacity get fixed replies; every other path is a probe and is answered by
        // the test's probe function.
        return Task.FromResult(Reply(request.Path switch
        {
            "session" => new JsonObject { ["format"] = "cymeto-native-session", ["schemaVersion"] = 1, ["accessToken"] = new string('t', 43), ["expiresAt"] = 1060, ["catalog"] = Catalog() },
            "capacity" => Capacity(("nl-1", 0), ("de-1", 5)),
            _ => probe(request),
        }));
    };

    [Fact]
    public async Task PrepareStartsTheAdmittedRouteAfterItsProof()
    {
        var seen = new List<NativeApiRequest>(); var applied = new List<JsonObject>(); var reports = new List<(NativeConnectionInfo? Info, string Message)>();
        var api = new NativeRoutingApi(Server(seen, r => Proof(r.Headers["X-Native-Route-ID"], "192.0.2.20", r.Headers["X-Native-Challenge"])), new Clock());
        var coordinator = new NativeRoutingCoordinator(api, new Clock(), new NativeConnectionIntent(Url, Device, Automatic: true), Config("nl.example", "192.0.2.10"),
            () => "epoch", () => { }, (config, _, _) => { applied.Add(config); return Task.FromResult(new ProtectedHealth(20000, new string('p', 64))); },
            (info, message) => reports.Add((info, message)));
        await coordinator.Prepare(CancellationToken.None);
        // nl-1 has weight 0, so only de-1 is probed: first through its configuration, then through
        // the proxy.
        Assert.Equal(["session", "capacity", "probe", "probe"], seen.Select(r => r.Path));
        Assert.NotNull(seen[2].Via.Configuration);
        Assert.NotNull(seen[3].Via.Proxy);
        // The de route is applied although the intent's configuration pointed at nl.
        Assert.Equal("de.example", (string)NativeRoutingPolicy.Primary(Assert.Single(applied))["streamSettings"]!["realitySettings"]!["serverName"]!);
        var (connected, message) = Assert.Single(reports);
        Assert.Equal(("native.connected", "de", false), (message, connected!.LocationId, connected.Restricted));
        Assert.False(coordinator.NeedsStop);
    }

    [Fact]
    public async Task PrepareStartsNothingWhenTheOnlyRouteFailsItsProof()
    {
        var seen = new List<NativeApiRequest>(); var applied = 0;
        var api = new NativeRoutingApi(Server(seen, _ => throw new NativeRoutingException("wrong-egress")), new Clock());
        var coordinator = new NativeRoutingCoordinator(api, new Clock(), new NativeConnectionIntent(Url, Device, Automatic: false), Config("nl.example", "192.0.2.10"),
            () => "epoch", () => { }, (_, _, _) => { applied++; return Task.FromResult(new ProtectedHealth(20000, new string('p', 64))); }, (_, _) => { });
        Assert.Equal("no-route", (await Assert.ThrowsAsync<NativeRoutingException>(() => coordinator.Prepare(CancellationToken.None))).Code);
        // Without Automatic, no capacity is fetched and only the route matching the
        // configuration's location is probed; its failed proof ends in no-route.
        Assert.Equal(["session", "probe"], seen.Select(r => r.Path));
        Assert.Equal(0, applied);
    }

    /// <summary>
    /// The default Date header is 16 × 60 + 40 = 1000 seconds after the epoch, matching the fixed
    /// clock.
    /// </summary>
    static HttpResponseMessage Json(HttpStatusCode status, string body = "{}", string? date = "Thu, 01 Jan 1970 00:16:40 GMT")
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (date is not null) response.Headers.TryAddWithoutValidation("Date", date);
        return response;
    }

    static NativeApiRequest Status(int maximum = 4096) => new("status", null!, new Dictionary<string, string>(), maximum, null!, NativeTransportMode.Legacy);

    [Fact]
    public async Task HttpSendsToThePolicyHostAndReadsServerTime()
    {
        var handler = new Handler(_ => { var r = Json(HttpStatusCode.OK, "{\"ok\":true}"); r.Headers.Add("X-CymeTo-Bypass-State", "available"); return r; });
        var reply = await NativeRoutingHttp.Send(Status(), handler, CancellationToken.None);
        // The request goes to the policy host, and the Legacy transport is sent as "cdn-1".
        Assert.Equal($"https://{NativeRoutingPolicy.Host}/native/v1/status", handler.Seen!.RequestUri!.ToString());
        Assert.Equal("cdn-1", handler.Seen.Headers.GetValues("X-Native-Transport").Single());
        // A bypass state of "available" reads as no maintenance.
        Assert.Equal((1000d, (bool?)false, "{\"ok\":true}"), (reply.ServerSeconds, reply.BypassMaintenance, Encoding.UTF8.GetString(reply.Body)));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, null, "unauthorized")]
    [InlineData(HttpStatusCode.UpgradeRequired, null, "update-required")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "maintenance", "bypass-maintenance")]
    [InlineData(HttpStatusCode.ServiceUnavailable, null, "unavailable")]
    [InlineData(HttpStatusCode.Conflict, null, "wrong-egress")]
    [InlineData(HttpStatusCode.OK, "unknown", "format")]
    public async Task HttpMapsRefusalsToCodes(HttpStatusCode status, string? bypass, string code)
    {
        var handler = new Handler(_ =>
        {
            var r = Json(status);
            if (bypass is not null) { r.Headers.Add("X-CymeTo-Bypass-State", bypass); r.Headers.Add("X-CymeTo-Error", "bypass-maintenance"); }
            return r;
        });
        Assert.Equal(code, (await Assert.ThrowsAsync<NativeRoutingException>(() => NativeRoutingHttp.Send(Status(), handler, CancellationToken.None))).Code);
    }

    [Fact]
    public async Task HttpRefusesOversizedOrCachedReplies()
    {
        var oversized = new Handler(_ => Json(HttpStatusCode.OK, new string(' ', 64) + "{}"));
        // A 66-byte body is over the 32-byte limit.
        Assert.Equal("format", (await Assert.ThrowsAsync<NativeRoutingException>(() => NativeRoutingHttp.Send(Status(32), oversized, CancellationToken.None))).Code);
        var cached = new Handler(_ => { var r = Json(HttpStatusCode.OK); r.Headers.Age = TimeSpan.FromSeconds(5); return r; });
        // An Age header marks a cached reply, so its Date cannot be taken as the current server
        // time.
        Assert.Equal("server-time-invalid", (await Assert.ThrowsAsync<NativeRoutingException>(() => NativeRoutingHttp.Send(Status(), cached, CancellationToken.None))).Code);
    }
}
