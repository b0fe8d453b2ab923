using System.Net;
using System.Text.Json;

namespace CymeTo.Core;

/// <summary>
/// The provider's catalog of server places: {"countries": {"DE": {"en": "Germany", "ru": "Германия"}},
/// "locations": [{"country": "DE", "city": {"en": "Frankfurt", "ru": "Франкфурт"}, "aliases": ["FRA"],
/// "latitude": 50.11, "longitude": 8.68, "precision": "city"}]}. Precision is "city", "region" or
/// "country" and becomes the map place's kind.
/// </summary>
public sealed class LocationCatalog
{
    public const string Address = "https://" + NativeRoutingPolicy.Host + "/locations/v1/catalog.json";
    public const int MaximumSize = 2 * 1024 * 1024;
    private static string? etag;
    private readonly Dictionary<string, Dictionary<string, string>> countries = new(StringComparer.Ordinal);

    public sealed record Entry(string CountryCode, IReadOnlyDictionary<string, string> City, IReadOnlyList<string> Aliases,
        double Latitude, double Longitude, string Precision)
    {
        /// <summary>The city in that language, else the fallback (the subscription's own text).</summary>
        public string Detail(string language, string fallback) => City.GetValueOrDefault(language) ?? fallback;
    }

    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>Parses a catalog body; a malformed one throws JsonException, FormatException or InvalidOperationException.</summary>
    public LocationCatalog(byte[] body)
    {
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { AllowDuplicateProperties = false });
        var root = document.RootElement;
        if (root.TryGetProperty("countries", out var names))
            foreach (var country in names.EnumerateObject())
                countries[Code(country.Name)] = Names(country.Value);
        Entries = Get(root, "locations").EnumerateArray().Select(e => new Entry(Code(Get(e, "country").GetString()),
            Names(Get(e, "city")) is { } city && city.GetValueOrDefault("en") is { Length: > 0 } ? city : throw Invalid(),
            e.TryGetProperty("aliases", out var aliases) ? aliases.EnumerateArray().Select(a => a.GetString() ?? throw Invalid()).ToArray() : [],
            Get(e, "latitude").GetDouble() is var latitude and >= -90 and <= 90 ? latitude : throw Invalid(),
            Get(e, "longitude").GetDouble() is var longitude and >= -180 and <= 180 ? longitude : throw Invalid(),
            Get(e, "precision").GetString() is var precision && precision is "city" or "region" or "country" ? precision : throw Invalid())).ToArray();
    }

    public static string Normalize(string value) => Geography.Normalize(value);

    /// <summary>The single entry of the profile's country whose city or alias is its description; none or several give null.</summary>
    public Entry? For(Profile profile)
    {
        var key = Normalize(profile.Description);
        if (key.Length == 0) return null;
        var matches = Entries.Where(e => e.CountryCode == profile.Country &&
            e.City.Values.Concat(e.Aliases).Any(name => Normalize(name) == key)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// The country's name in that language, when the profile's name is that country's name in any
    /// language; a name of its own (e.g. "Germany 2") stays, as null.
    /// </summary>
    public string? CountryName(string country, string name, string language) =>
        countries.TryGetValue(country, out var names) && names.Values.Any(n => Normalize(n) == Normalize(name))
            ? names.GetValueOrDefault(language) : null;

    /// <summary>
    /// The catalog body, or null when it has not changed since this process last fetched it; a
    /// network failure or a timeout throws IOException.
    /// </summary>
    public static async Task<byte[]?> DownloadAsync(CancellationToken token)
    {
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, Address);
        if (Volatile.Read(ref etag) is { } tag) request.Headers.TryAddWithoutValidation("If-None-Match", tag);
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            if (response.StatusCode == HttpStatusCode.NotModified) return null;
            response.EnsureSuccessStatusCode();
            var body = await SubscriptionClient.ReadAsync(response.Content, MaximumSize, limit.Token);
            Volatile.Write(ref etag, response.Headers.ETag?.ToString());
            return body;
        }
        catch (HttpRequestException error) { throw new IOException("location-catalog.download", error); }
        catch (OperationCanceledException error) when (!token.IsCancellationRequested) { throw new IOException("location-catalog.timeout", error); }
    }

    private static JsonElement Get(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value : throw Invalid();
    private static string Code(string? value) => value is { Length: 2 } && value.All(char.IsAsciiLetterUpper) ? value : throw Invalid();
    private static Dictionary<string, string> Names(JsonElement value) =>
        value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? throw Invalid(), StringComparer.Ordinal);
    private static FormatException Invalid() => new("location-catalog.format");
}
