using System.Net;
using System.Reflection;
using System.Text;

namespace CymeTo.Core;

/// <summary>Downloads the user's subscription with this device's id, and reads the provider's usage and access headers.</summary>
public sealed class SubscriptionClient : IDisposable
{
    /// <summary>The informational version of this build, which the service, Setup and the GUI share.</summary>
    public static readonly string AppVersion = typeof(SubscriptionClient).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
    public const int MaximumSize = 4 * 1024 * 1024;
    private readonly HttpClient http;

    public SubscriptionClient(HttpMessageHandler? handler = null) =>
        http = new(handler ?? new HttpClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The native route's account codes that stop the tunnel (NativeRoutingHttp maps "subscription." to "account-").</summary>
    public static bool Restricted(string? code) => code is "account-expired" or "account-limited" or "account-disabled";

    /// <summary>The X-CymeTo-Access header as a stable code; null for a missing or unknown value.</summary>
    public static string? AccessState(string? header) => header?.Trim().ToLowerInvariant() switch
    {
        "expired" => "subscription.expired",
        "limited" => "subscription.limited",
        "disabled" => "subscription.disabled",
        _ => null,
    };

    /// <summary>
    /// A refusal the provider marks with X-CymeTo-Access throws HttpRequestException whose message
    /// is the code; other failed statuses, oversize or non-UTF-8 bodies throw too. Thirty seconds
    /// bound the headers and the body alike.
    /// </summary>
    public async Task<SubscriptionDownload> DownloadAsync(string url, string hwid, CancellationToken token)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("subscription.url");
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.UserAgent.ParseAdd("CymeToVPN/" + AppVersion);
        request.Headers.Add("X-HWID", hwid);
        request.Headers.Add("X-Device-OS", "Windows");
        request.Headers.Add("X-App-Version", AppVersion);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        if (!response.IsSuccessStatusCode && response.Headers.TryGetValues("X-CymeTo-Access", out var access) &&
            AccessState(access.SingleOrDefault()) is { } state)
            throw new HttpRequestException(state, null, response.StatusCode);
        response.EnsureSuccessStatusCode();
        var body = await ReadAsync(response.Content, MaximumSize, limit.Token);
        string text;
        try { text = new UTF8Encoding(false, true).GetString(body); }
        catch (DecoderFallbackException) { throw new InvalidDataException("subscription.encoding"); }
        return new(text, response.Headers.TryGetValues("subscription-userinfo", out var info) ? Usage(info.First()) : null);
    }

    /// <summary>
    /// "upload=1; download=2; total=3; expire=1700000000" in bytes and Unix seconds; an expire of 0
    /// or none means no expiry, and unknown or unreadable parts are skipped.
    /// </summary>
    internal static SubscriptionUsage Usage(string header)
    {
        var values = header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(pair => pair.Length == 2 && long.TryParse(pair[1], out var n) && n >= 0)
            .GroupBy(pair => pair[0].ToLowerInvariant()).ToDictionary(g => g.Key, g => long.Parse(g.First()[1]));
        var expire = values.GetValueOrDefault("expire");
        return new(values.GetValueOrDefault("upload"), values.GetValueOrDefault("download"), values.GetValueOrDefault("total"),
            expire is > 0 and <= 253402300799 ? DateTimeOffset.FromUnixTimeSeconds(expire) : null);
    }

    /// <summary>Reads a body of at most maximum bytes; a longer one throws IOException.</summary>
    internal static async Task<byte[]> ReadAsync(HttpContent content, int maximum, CancellationToken token)
    {
        if (content.Headers.ContentLength > maximum) throw new IOException("download.size");
        await using var stream = await content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        for (int count; (count = await stream.ReadAsync(buffer, token)) > 0;)
        {
            if (output.Length + count > maximum) throw new IOException("download.size");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    public void Dispose() => http.Dispose();
}
