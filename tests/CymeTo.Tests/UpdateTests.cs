using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Tests;

public class UpdateTests
{
    sealed class Feed(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// rid[4..] drops "win-", so "win-arm64" gives "arm64" in the file name.
    /// </summary>
    static string Url(string rid) => $"https://github.com/example-owner/cymeto-vpn/releases/download/windows-v1.4.0/CymeTo-VPN-1.4.0-Windows-{rid[4..]}-Setup.exe";
    static JsonObject Asset(string rid) => new() { ["rid"] = rid, ["url"] = Url(rid), ["size"] = 52428800, ["sha256"] = Sha };
    static JsonObject Document() => new()
    {
        ["version"] = "1.4.0", ["notes"] = new JsonObject { ["ru"] = "Исправления", ["en"] = "Fixes\n- tray" },
        ["assets"] = new JsonArray(Asset("win-x64"), Asset("win-arm64")),
    };
    /// <summary>
    /// The default is arm64, so removing asset index 1 leaves no asset for this machine.
    /// </summary>
    static Task<UpdateOffer> Check(string body, string rid = "win-arm64") => new AppUpdates(new Feed(body)).CheckAsync(rid, CancellationToken.None);

    [Fact]
    public async Task FeedYieldsTheOfferForThisArchitecture()
    {
        var offer = await Check(Document().ToJsonString());
        Assert.Equal(new UpdateAsset("win-arm64", Url("win-arm64"), 52428800, Sha), offer.Asset);
        Assert.Equal(("1.4.0", "Исправления", "Fixes\n- tray"), (offer.Version, offer.Notes("ru"), offer.Notes("en")));
    }

    /// <summary>
    /// Each feed is broken one way: no arm64 asset, a two-part version, a control character in the
    /// notes, a non-numeric size, or truncated JSON.
    /// </summary>
    public static TheoryData<string> BadFeeds()
    {
        var noAsset = Document(); noAsset["assets"]!.AsArray().RemoveAt(1);
        var version = Document(); version["version"] = "1.4";
        var notes = Document(); notes["notes"]!["en"] = "bell\u0007";
        var size = Document(); size["assets"]![1]!["size"] = "big";
        return new() { noAsset.ToJsonString(), version.ToJsonString(), notes.ToJsonString(), size.ToJsonString(), "{\"version\":" };
    }

    [Theory, MemberData(nameof(BadFeeds))]
    public async Task MalformedFeedIsAFormatError(string body) => await Assert.ThrowsAsync<FormatException>(() => Check(body));

    [Fact]
    public void AssetWithoutAValidPublisherSignatureIsRefused()
    {
        // 70 random bytes that cannot verify as a publisher signature.
        var forged = Convert.ToBase64String(RandomNumberGenerator.GetBytes(70));
        Assert.Equal("update.signature", Assert.Throws<FormatException>(() => AppUpdates.ValidateAsset(new("win-x64", Url("win-x64"), 52428800, Sha), "1.4.0")).Message);
        Assert.Equal("update.signature", Assert.Throws<FormatException>(() => AppUpdates.ValidateAsset(new("win-x64", Url("win-x64"), 52428800, Sha, forged), "1.4.0")).Message);
        // The URL is built for arm64 but the rid is x64. That mismatch is reported as update.url
        // even though the signature is forged too.
        Assert.Equal("update.url", Assert.Throws<FormatException>(() => AppUpdates.ValidateAsset(new("win-x64", Url("win-arm64"), 52428800, Sha, forged), "1.4.0")).Message);
    }
}
