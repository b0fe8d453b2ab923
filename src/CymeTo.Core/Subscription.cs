using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CymeTo.Core;

/// <summary>
/// A subscription body is a JSON array of Xray client configurations (one object is taken as a
/// list of one). Each configuration's "remarks" reads "&lt;flag&gt; &lt;name&gt;, &lt;description&gt;", e.g.
/// "🇩🇪 Германия, Франкфурт"; a configuration with routing balancers is an automatic choice, and
/// one whose remarks begin with 📱 is the mobile allowlist bypass.
/// </summary>
public static class Subscription
{
    /// <summary>A string property, or the fallback when it is missing or not a string.</summary>
    public static string Text(JsonObject o, string key, string fallback = "") =>
        o[key] is JsonValue value && value.TryGetValue(out string? text) ? text : fallback;

    /// <summary>
    /// A vless outbound the client can run: every peer has an address, a port and users with ids,
    /// and the stream uses a transport Xray dials with Reality (serverName and publicKey) or TLS.
    /// </summary>
    public static bool Supported(JsonObject outbound) =>
        Text(outbound, "protocol") == "vless" && outbound["settings"] is JsonObject settings &&
        settings["vnext"] is JsonArray { Count: > 0 } peers && peers.All(node => node is JsonObject peer &&
            Text(peer, "address").Length > 0 && peer["port"] is JsonValue port && port.TryGetValue(out int number) && number is >= 1 and <= 65535 &&
            peer["users"] is JsonArray { Count: > 0 } users && users.All(user => user is JsonObject u && Text(u, "id").Length > 0)) &&
        outbound["streamSettings"] is JsonObject stream &&
        Text(stream, "network", "tcp") is "tcp" or "raw" or "xhttp" or "splithttp" or "grpc" or "ws" or "httpupgrade" &&
        Text(stream, "security") switch
        {
            "reality" => stream["realitySettings"] is JsonObject reality && Text(reality, "serverName").Length > 0 && Text(reality, "publicKey").Length > 0,
            "tls" => stream["tlsSettings"] is null or JsonObject,
            _ => false,
        };

    /// <summary>
    /// The raw profiles of a subscription body, in its order. Configurations with no supported
    /// outbound are left out; a body that is not JSON, or holds none, throws.
    /// </summary>
    public static IReadOnlyList<Profile> Profiles(string text)
    {
        var root = JsonNode.Parse(text, documentOptions: new() { AllowDuplicateProperties = false });
        IEnumerable<JsonNode?> configs = root switch { JsonArray array => array, JsonObject single => [single], _ => throw new FormatException("subscription.format") };
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var profiles = new List<Profile>();
        foreach (var config in configs.OfType<JsonObject>().Select(CdnTransportPolicy.SubscriptionConfig))
        {
            if (config["outbounds"] is not JsonArray outbounds || !outbounds.OfType<JsonObject>().Any(Supported)) continue;
            var remarks = Text(config, "remarks").Trim();
            var parts = LocationPresentation.WithoutLeadingEmoji(remarks).Split(',', 2, StringSplitOptions.TrimEntries);
            // The id is stable across refreshes while the remarks stay; repeated remarks get "-2", "-3"…
            var id = "s-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remarks)))[..16].ToLowerInvariant();
            var unique = id;
            for (int n = 2; !ids.Add(unique); n++) unique = id + "-" + n;
            profiles.Add(new(unique, parts[0], Country(LocationPresentation.LeadingEmoji(remarks)), parts.Length > 1 ? parts[1] : "",
                config["routing"] is JsonObject routing && routing["balancers"] is JsonArray { Count: > 0 }, config));
        }
        return profiles.Count > 0 ? profiles : throw new FormatException("subscription.empty");
    }

    /// <summary>A flag emoji's two regional indicators as a country code, e.g. 🇩🇪 gives "DE"; else "".</summary>
    private static string Country(string flag)
    {
        var runes = flag.EnumerateRunes().ToArray();
        return runes.Length == 2 && runes.All(r => r.Value is >= 0x1F1E6 and <= 0x1F1FF)
            ? string.Concat(runes.Select(r => (char)('A' + r.Value - 0x1F1E6))) : "";
    }
}

public sealed record SubscriptionUsage(long Upload, long Download, long Total, DateTimeOffset? Expires);

public sealed record SubscriptionDownload(string Text, SubscriptionUsage? Usage);

public static class SubscriptionPresentation
{
    /// <summary>
    /// The expiry line under the traffic bar, in local time; null when the subscription has no
    /// expiry. Any language other than "en" gets Russian.
    /// </summary>
    public static string? Expiry(SubscriptionUsage usage, string language)
    {
        if (usage.Expires is not { } expires) return null;
        var en = language == "en";
        var date = expires.ToLocalTime().ToString(en ? "MMM d, yyyy" : "dd.MM.yyyy", CultureInfo.InvariantCulture);
        return expires <= DateTimeOffset.UtcNow
            ? (en ? "Subscription expired on " : "Подписка истекла ") + date
            : (en ? "Valid until " : "Действует до ") + date;
    }
}
