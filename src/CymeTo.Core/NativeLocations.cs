/*
 * Adapts profile lists for URLs that native routing supports. Display puts an auto-select entry
 * ahead of the real destinations, and Intent turns the chosen profile into a connection intent.
 * Actual maps the server-reported connection back to a known profile. For unsupported URLs, the
 * source list is returned unchanged and no intent is produced.
 */
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public static class NativeLocations
{
    public static IReadOnlyList<Profile> Display(IReadOnlyList<Profile> source, string url)
    {
        if (!NativeRoutingPolicy.Supports(url))
            return source;
        var destinations = source.Where(p => !p.Automatic && !LocationLatency.IsMobileBypass(p)).ToArray();
        if (destinations.Length == 0)
            return [];
        // The auto entry carries a deep copy of the first destination's config and has Automatic
        // set to true.
        return
        [
            new(NativeRoutingPolicy.AutoId, "Авто-выбор", "", "По доступным ресурсам", true, destinations[0].Config.DeepClone().AsObject()),
            .. destinations,
        ];
    }

    public static NativeConnectionIntent? Intent(IReadOnlyList<Profile> raw, string url, string device, Profile selected, bool fragmentation, bool bypass = false)
    {
        if (!NativeRoutingPolicy.Supports(url))
            return null;
        if (selected.Id != NativeRoutingPolicy.AutoId && (selected.Automatic || LocationLatency.IsMobileBypass(selected)))
            throw new NativeRoutingException("format");
        var bypassApplied = bypass && NativeCarrierBuild.Enabled;
        // Bypass takes effect only in builds with the carrier enabled, and then it cannot be
        // combined with fragmentation.
        if (bypassApplied && fragmentation)
            throw new NativeRoutingException("format");
        return new(
            url,
            device,
            selected.Id == NativeRoutingPolicy.AutoId,
            bypassApplied ? null : raw.FirstOrDefault(p => LocationLatency.IsMobileBypass(p) && !CdnTransportPolicy.Retired(p.Config))?.Config.DeepClone().AsObject(),
            fragmentation,
            bypass,
            bypassApplied);
    }

    public static Profile Actual(IReadOnlyList<Profile> profiles, NativeConnectionInfo actual)
    {
        var matches = profiles.Where(p => !p.Automatic && !LocationLatency.IsMobileBypass(p) && p.Country == actual.Country && Matches(p, actual.ServerName)).ToArray();
        // A known profile is returned only when exactly one matches both country and reality
        // serverName. Zero or several matches produce a synthetic profile built from the reported
        // data.
        return matches.Length == 1 ? matches[0] : new(actual.LocationId, actual.Name, actual.Country, "", false, new JsonObject());
    }

    private static bool Matches(Profile profile, string? name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        try
        {
            return Subscription.Text(NativeRoutingPolicy.Primary(profile.Config)["streamSettings"]!["realitySettings"]!.AsObject(), "serverName") == name;
        }
        catch (Exception exception) when (exception is NativeRoutingException or InvalidOperationException or NullReferenceException)
        {
            return false;
        }
    }
}
