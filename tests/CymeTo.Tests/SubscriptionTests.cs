using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Tests;

public class SubscriptionTests
{
    /// <summary>
    /// A complete, runnable VLESS Reality outbound that several sample profiles reuse.
    /// </summary>
    const string Reality = """{"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"198.51.100.7","port":443,"users":[{"id":"6f1c2b7e-6a57-4c3e-9b0a-5d2f1f0e9a11","encryption":"none","flow":"xtls-rprx-vision"}]}]},"streamSettings":{"network":"tcp","security":"reality","realitySettings":{"serverName":"www.example.com","publicKey":"k3y","shortId":"01","fingerprint":"chrome"}}}""";
    const string Rest = """{"tag":"direct","protocol":"freedom"},{"tag":"block","protocol":"blackhole"}""";
    /// <summary>
    /// Five entries. The vmess-only one is dropped, the balancer entry is automatic, and the fourth
    /// repeats the first entry's remarks.
    /// </summary>
    internal static readonly string Sample = $$$"""
        [{"remarks":"🇩🇪 Германия, Франкфурт","inbounds":[{"tag":"socks","protocol":"socks","port":10808,"sniffing":{"enabled":true,"destOverride":["http","tls"]}}],
          "outbounds":[{{{Reality}}},{{{Rest}}}],"routing":{"rules":[{"type":"field","inboundTag":["socks"],"protocol":["bittorrent"],"outboundTag":"direct"}]}},
         {"remarks":"🌐 Авто","outbounds":[{{{Reality}}},{{{Rest}}}],"routing":{"balancers":[{"tag":"Super_Balancer","selector":["proxy"]}],"rules":[]}},
         {"remarks":"📱 Обход белых списков","outbounds":[{{{Reality}}}]},
         {"remarks":"🇩🇪 Германия, Франкфурт","outbounds":[{{{Reality}}}]},
         {"remarks":"vmess only","outbounds":[{"tag":"proxy","protocol":"vmess"}]}]
        """;

    [Fact]
    public void SubscriptionBecomesProfilesAndNativeDisplay()
    {
        var raw = Subscription.Profiles(Sample);
        // Four profiles remain because the vmess-only entry has no supported outbound.
        Assert.Equal(4, raw.Count);
        var germany = raw[0];
        Assert.Equal(("Германия", "DE", "Франкфурт", false), (germany.Name, germany.Country, germany.Description, germany.Automatic));
        // Parsing the same text again must give the same Id.
        Assert.Equal(germany.Id, Subscription.Profiles(Sample)[0].Id);
        // A repeated remarks value gets "-2" added to its Id instead of colliding.
        Assert.Equal(germany.Id + "-2", raw[3].Id);
        Assert.True(raw[1].Automatic);
        Assert.True(LocationLatency.IsMobileBypass(raw[2]));
        Assert.Equal(new LocationLatency.Endpoint("198.51.100.7", 443), LocationLatency.Target(germany));
        // An automatic profile has no single endpoint to measure.
        Assert.Null(LocationLatency.Target(raw[1]));
        Assert.Equal("📱", LocationPresentation.Icon(raw[2]));
        // Only two of the four profiles count as destinations.
        Assert.Equal(2, LocationPresentation.DestinationCount(raw));
        var shown = NativeLocations.Display(raw, "https://sub.provider.example/abcdEFGH1234");
        // The native auto entry comes first, then the two Germany profiles. The automatic and
        // mobile-bypass profiles are not listed.
        Assert.Equal(["cymeto-native-auto", germany.Id, raw[3].Id], shown.Select(p => p.Id));
        // A native report without a server name is shown as its own placeholder.
        Assert.Equal("native-7", NativeLocations.Actual(raw, new("native-7", "Германия", "DE", false, null)).Id);
        // Text that is not JSON at all fails as JSON.
        Assert.ThrowsAny<JsonException>(() => Subscription.Profiles("<html>"));
        // Valid JSON with no supported outbound fails as a format error instead.
        Assert.Throws<FormatException>(() => Subscription.Profiles("""[{"remarks":"x","outbounds":[{"protocol":"vmess"}]}]"""));
    }

    [Fact]
    public void SupportedNeedsARunnableVlessStream()
    {
        // Each call parses a fresh copy, so one change cannot leak into the next assertion.
        JsonObject Outbound(Action<JsonObject> change) { var o = JsonNode.Parse(Reality)!.AsObject(); change(o); return o; }
        Assert.True(Subscription.Supported(Outbound(_ => { })));
        Assert.False(Subscription.Supported(Outbound(o => o["streamSettings"]!["realitySettings"]!.AsObject().Remove("publicKey"))));
        Assert.False(Subscription.Supported(Outbound(o => o["streamSettings"]!["security"] = "none")));
        // 70000 is above the largest TCP port, 65535.
        Assert.False(Subscription.Supported(Outbound(o => o["settings"]!["vnext"]![0]!["port"] = 70000)));
        Assert.False(Subscription.Supported(Outbound(o => o["streamSettings"]!["network"] = "kcp")));
        // The CDN shape that NativeRoutingPolicy.ValidateConfiguration admits must count as supported.
        var cdn = JsonNode.Parse($$$"""
            {"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"{{{CdnTransportPolicy.Domain}}}","port":443,"users":[{"id":"6f1c2b7e-6a57-4c3e-9b0a-5d2f1f0e9a11","encryption":"none"}]}]},
            "streamSettings":{"network":"xhttp","security":"tls","tlsSettings":{"serverName":"{{{CdnTransportPolicy.Domain}}}","fingerprint":"firefox","alpn":["h2"]},
            "xhttpSettings":{"host":"{{{CdnTransportPolicy.Domain}}}","path":"{{{CdnTransportPolicy.Path}}}","mode":"packet-up","extra":{"uplinkHTTPMethod":"HEAD","uplinkDataPlacement":"body","seqPlacement":"query","seqKey":"id","sessionIDPlacement":"path"} } } }
            """)!.AsObject();
        Assert.True(CdnTransportPolicy.Accepts(cdn) && Subscription.Supported(cdn));
        // A missing key reads as the empty string.
        Assert.Equal("", Subscription.Text(cdn, "missing"));
        // A key whose value is an object, not a string, yields the given fallback.
        Assert.Equal("x", Subscription.Text(cdn, "settings", "x"));
    }

    [Fact]
    public void ProfileConfigBuildsTheServiceRuntime()
    {
        var profile = Subscription.Profiles(Sample)[0];
        var routing = new UserRouting { Sites = [SiteException.Parse("example.org")] };
        // The GUI applies fragmentation to the profile; the service then builds, routes and adds its health inbound.
        var fragmented = FragmentationPolicy.Apply(profile.Config, true);
        // The order matters: runtime build, then user routing, then the health inbound.
        var config = ProtectedHealth.Create().Apply(routing.Apply(WindowsRuntime.Build(fragmented)), "C:/Program Files/CymeTo VPN/BraleLio.Service.exe");
        var outbounds = config["outbounds"]!.AsArray().OfType<JsonObject>().ToArray();
        // After fragmentation the proxy outbound dials through the first fragment outbound.
        Assert.Equal("client-fragment-0", outbounds[0]["streamSettings"]!["sockopt"]!["dialerProxy"]!.GetValue<string>());
        Assert.Contains(outbounds, o => Subscription.Text(o, "tag") == "cymeto-user-direct");
        Assert.Equal(WindowsRuntime.Adapter, config["inbounds"]![0]!["settings"]!["name"]!.GetValue<string>());
        var rules = config["routing"]!["rules"]!.AsArray().OfType<JsonObject>().ToArray();
        Assert.Contains(rules, r => r["domain"] is JsonArray d && r["outboundTag"]!.GetValue<string>() == "cymeto-user-direct");
        Assert.Contains(rules, r => r["protocol"] is not null && r["inboundTag"]![0]!.GetValue<string>() == "cymeto-tun");
        // The profile's own config must stay free of fragment outbounds.
        Assert.DoesNotContain(profile.Config["outbounds"]!.AsArray(), o => Subscription.Text(o!.AsObject(), "tag").StartsWith("client-fragment"));
    }

    /// <summary>
    /// Answers every request with the given function, which can also record the request.
    /// </summary>
    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    [Fact]
    public async Task ClientDownloadsWithDeviceIdAndUsage()
    {
        HttpRequestMessage? seen = null;
        using var client = new SubscriptionClient(new Handler(request =>
        {
            seen = request;
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Sample, Encoding.UTF8, "application/json") };
            // These numbers must come back as the SubscriptionUsage values, with expire read as
            // Unix seconds.
            response.Headers.TryAddWithoutValidation("subscription-userinfo", "upload=100; download=200; total=1000; expire=4102444800");
            return response;
        }));
        var download = await client.DownloadAsync("https://sub.provider.example/abcdEFGH1234", "00ff", CancellationToken.None);
        Assert.Equal("00ff", seen!.Headers.GetValues("X-HWID").Single());
        Assert.Equal(SubscriptionClient.AppVersion, seen.Headers.GetValues("X-App-Version").Single());
        Assert.Equal(4, Subscription.Profiles(download.Text).Count);
        Assert.Equal(new SubscriptionUsage(100, 200, 1000, DateTimeOffset.FromUnixTimeSeconds(4102444800)), download.Usage);
        Assert.StartsWith("Valid until ", SubscriptionPresentation.Expiry(download.Usage!, "en"));
        // An expiry one day after the Unix epoch is in the past, so the Russian expired text is
        // shown.
        Assert.StartsWith("Подписка истекла", SubscriptionPresentation.Expiry(download.Usage! with { Expires = DateTimeOffset.UnixEpoch.AddDays(1) }, "ru"));
        // Without an expiry there is no line to show.
        Assert.Null(SubscriptionPresentation.Expiry(download.Usage! with { Expires = null }, "en"));
        Assert.Matches(@"\A\d{1,3}\.\d{1,3}\.\d{1,5}", SubscriptionClient.AppVersion);
    }

    [Fact]
    public async Task ClientRefusalsCarryTheProviderCode()
    {
        // A 403 whose access header carries the provider's reason.
        HttpResponseMessage Refused(string access) { var r = new HttpResponseMessage(HttpStatusCode.Forbidden); r.Headers.Add("X-CymeTo-Access", access); return r; }
        using var expired = new SubscriptionClient(new Handler(_ => Refused("expired")));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => expired.DownloadAsync("https://sub.provider.example/abcdEFGH1234", "00ff", CancellationToken.None));
        // A known reason becomes a message key that has its own text, not the generic failure
        // text.
        Assert.Equal("subscription.expired", error.Message);
        Assert.NotEqual(ConnectionErrors.Message("connection.failed", "en"), ConnectionErrors.Message(error.Message, "en"));
        using var unknown = new SubscriptionClient(new Handler(_ => Refused("strange")));
        // An unknown reason still keeps the HTTP status code.
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<HttpRequestException>(() => unknown.DownloadAsync("https://sub.provider.example/abcdEFGH1234", "00ff", CancellationToken.None))).StatusCode);
        // The body is one byte over MaximumSize.
        using var huge = new SubscriptionClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[SubscriptionClient.MaximumSize + 1]) }));
        await Assert.ThrowsAsync<IOException>(() => huge.DownloadAsync("https://sub.provider.example/abcdEFGH1234", "00ff", CancellationToken.None));
        // The same handler would answer, but a plain http URL is refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => huge.DownloadAsync("http://sub.provider.example/abcdEFGH1234", "00ff", CancellationToken.None));
    }

    [Fact]
    public async Task NativeAccessRefusalStopsTheTunnel()
    {
        var handler = new Handler(_ => { var r = new HttpResponseMessage(HttpStatusCode.Unauthorized); r.Headers.Add("X-CymeTo-Access", "limited"); return r; });
        var error = await Assert.ThrowsAsync<NativeRoutingException>(() => NativeRoutingHttp.Send(
            new NativeApiRequest("status", null!, new Dictionary<string, string>(), 4096, null!), handler, CancellationToken.None));
        Assert.Equal("account-limited", error.Code);
        Assert.True(SubscriptionClient.Restricted(error.Code));
        // A restricted account stops the tunnel, while an "unavailable" failure keeps the previous
        // connection.
        Assert.Equal(FailedConnectionAction.Stop, ConnectionContinuity.AfterFailure(error, false, true, true));
        Assert.Equal(FailedConnectionAction.PreservePrevious, ConnectionContinuity.AfterFailure(new NativeRoutingException("unavailable"), false, true, true));
    }
}
