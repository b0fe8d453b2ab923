using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Tests;

public class CoreProtocolTests
{
    [Fact]
    public async Task ControlMessagesRoundTripOnOneStream()
    {
        var request = new ControlRequest(1, "connect", "s-1", JsonNode.Parse("""{"outbounds":[{"tag":"proxy"}]}""")!.AsObject(),
            new UserRouting { ApplicationMode = ApplicationRoutingMode.OnlySelected, Sites = [SiteException.Parse("example.org")] },
            new NativeConnectionIntent("https://sub.provider.example/abcdEFGH1234", "dev", true));
        // The positional arguments follow ControlReply's record order; Logs is the sixth.
        var reply = new ControlReply(1, true, "Connected", "s-1", null, ["a"], SubscriptionClient.AppVersion, null, true, null, true, false,
            NativeTransportMode.PrivateCarrier, null, null);
        using var pipe = new MemoryStream();
        await ControlProtocol.WriteAsync(pipe, request, CancellationToken.None);
        await ControlProtocol.WriteAsync(pipe, reply, CancellationToken.None);
        pipe.Position = 0;
        var read = await ControlProtocol.ReadAsync<ControlRequest>(pipe, CancellationToken.None);
        Assert.Equal(("connect", "s-1", "proxy"), (read.Command, read.ProfileId, read.Config!["outbounds"]![0]!["tag"]!.GetValue<string>()));
        Assert.Equal(request.Routing!.Sites, read.Routing!.Sites);
        Assert.Equal(ApplicationRoutingMode.OnlySelected, read.Routing.ApplicationMode);
        Assert.Equal(request.Native, read.Native);
        var back = await ControlProtocol.ReadAsync<ControlReply>(pipe, CancellationToken.None);
        // Record equality compares the Logs array by reference, so the read array is swapped in
        // here and its content is checked on the next line.
        Assert.Equal(reply with { Logs = back.Logs }, back);
        Assert.Equal(["a"], back.Logs!);
        // Both messages have been read, so a third read hits the end of the stream and throws.
        await Assert.ThrowsAnyAsync<IOException>(() => ControlProtocol.ReadAsync<ControlReply>(pipe, CancellationToken.None));
    }

    [Fact]
    public async Task ControlProtocolRefusesOversizeAndMalformedInput()
    {
        // A frame is a 4-byte little-endian length followed by the UTF-8 body; the length is
        // written on its own so the tests can give a false one.
        static MemoryStream Frame(int length, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body); var frame = new byte[4 + bytes.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length); bytes.CopyTo(frame, 4);
            return new MemoryStream(frame);
        }
        // One byte over MaximumMessage is refused before the body is read.
        await Assert.ThrowsAsync<IOException>(() => ControlProtocol.ReadAsync<ControlRequest>(Frame(ControlProtocol.MaximumMessage + 1, "{}"), default));
        await Assert.ThrowsAsync<IOException>(() => ControlProtocol.ReadAsync<ControlRequest>(Frame(-1, "{}"), default));
        // The frame claims 10 bytes but carries 2, so the read runs out of data.
        await Assert.ThrowsAnyAsync<IOException>(() => ControlProtocol.ReadAsync<ControlRequest>(Frame(10, "{}"), default));
        await Assert.ThrowsAnyAsync<JsonException>(() => ControlProtocol.ReadAsync<ControlRequest>(Frame(4, "{\"Ve"), default));
        // The body "null" deserializes to no object and is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => ControlProtocol.ReadAsync<ControlRequest>(Frame(4, "null"), default));
        // A string of MaximumMessage characters serializes to MaximumMessage + 2 bytes with its
        // quotes, so the writer refuses it.
        await Assert.ThrowsAsync<IOException>(() => ControlProtocol.WriteAsync(new MemoryStream(), new string('x', ControlProtocol.MaximumMessage), default));
    }

    [Fact]
    public void ConnectTimeoutOutlastsTheServiceStartupBudget()
    {
        // The service's startup window is the timeout less five seconds; the slowest ordinary start
        // (a balanced configuration with an observatory) must fit inside it.
        var balanced = JsonNode.Parse("""{"routing":{"balancers":[{"tag":"b","fallbackTag":"proxy"}]},"observatory":{}}""")!.AsObject();
        // Both sides are in seconds; the 5 is the margin the service keeps back from the connect
        // timeout.
        Assert.True(ControlProtocol.ConnectTimeout(null) - 5 > (StartupHealth.Budget(balanced) + StartupHealth.PreparationBudget).TotalSeconds);
    }

    [Fact]
    public async Task LatencyIsTheConnectTimeOnLoopback()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port, read back here.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.InRange((await LocationLatency.MeasureAsync(new("127.0.0.1", port), IPAddress.Loopback, default))!.Value, 1, 5000);
        listener.Stop();
        // By now the listener is stopped and no address is given, and the measurement is null.
        Assert.Null(await LocationLatency.MeasureAsync(new("127.0.0.1", port), null, default));
    }

    [Fact]
    public void CatalogPlacesAndNamesProfiles()
    {
        var catalog = new LocationCatalog(Encoding.UTF8.GetBytes("""
            {"countries":{"DE":{"en":"Germany","ru":"Германия"}},
             "locations":[{"country":"DE","city":{"en":"Frankfurt","ru":"Франкфурт"},"aliases":["FRA"],"latitude":50.11,"longitude":8.68,"precision":"city"},
                          {"country":"DE","city":{"en":"Berlin"},"latitude":52.5,"longitude":13.4,"precision":"region"}]}
            """));
        var profile = Subscription.Profiles(SubscriptionTests.Sample)[0];
        Assert.Equal("Frankfurt", catalog.For(profile)!.Detail("en", profile.Description));
        // The lookup is case-insensitive and uses aliases: the description "fra" finds the
        // location with alias FRA.
        Assert.Equal("Франкфурт", catalog.For(profile with { Description = "fra" })!.Detail("ru", ""));
        Assert.Null(catalog.For(profile with { Country = "NL" }));
        Assert.Equal("Germany", catalog.CountryName("DE", profile.Name, "en"));
        Assert.Null(catalog.CountryName("DE", "Германия 2", "en"));
        // Normalize lowercases, turns hyphens into spaces and drops punctuation, but keeps
        // diacritics.
        Assert.Equal("são paulo", LocationCatalog.Normalize("São-Paulo!"));
        // A city without an English name is refused.
        Assert.Throws<FormatException>(() => new LocationCatalog(Encoding.UTF8.GetBytes("""{"locations":[{"country":"DE","city":{"ru":"Б"},"latitude":1,"longitude":1,"precision":"city"}]}""")));
        // Latitude 91 is outside −90..90 and is refused.
        Assert.Throws<FormatException>(() => new LocationCatalog(Encoding.UTF8.GetBytes("""{"locations":[{"country":"DE","city":{"en":"B"},"latitude":91,"longitude":1,"precision":"city"}]}""")));
    }
}
