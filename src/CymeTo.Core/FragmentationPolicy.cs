/*
 * Returns a copy of a proxy configuration. When fragmentation is enabled, each eligible vless
 * outbound is chained through a new freedom helper outbound that fragments the TLS hello. The
 * source object is left untouched, and with enabled false the clone is returned without calling
 * WindowsRuntime.Build. Any outbound that cannot be given a helper makes the whole call throw
 * FormatException.
 */
using System.Text.Json.Nodes;
namespace CymeTo.Core;

public static class FragmentationPolicy
{
    public static JsonObject Apply(JsonObject source, bool enabled)
    {
        var output = source.DeepClone().AsObject(); if (!enabled) return output; var outbounds = output["outbounds"] as JsonArray ?? throw new FormatException("configuration.fragmentation");
        // reserved holds every existing tag, so a helper tag that would collide is rejected and
        // the outbound falls through to the throw.
        var added = new List<JsonObject>(); var reserved = outbounds.OfType<JsonObject>().Select(o => Subscription.Text(o, "tag")).ToHashSet(StringComparer.Ordinal);
        foreach (var (node, index) in outbounds.Select((value, index) => (value, index)))
        {
            // Skips non-vless outbounds and those with a CDN transport; any other vless outbound
            // must be supported and must have streamSettings.
            if (node is not JsonObject outbound || Subscription.Text(outbound, "protocol") != "vless" || CdnTransportPolicy.Accepts(outbound)) continue; if (!Subscription.Supported(outbound) || outbound["streamSettings"] is not JsonObject stream) throw new FormatException("configuration.fragmentation");
            // An outbound that already has a TCP fragment mask is left as it is.
            if (stream["finalmask"] is JsonObject mask && mask["tcp"] is JsonArray tcp && tcp.OfType<JsonObject>().Any(m => Subscription.Text(m, "type") == "fragment")) continue;
            if (stream["sockopt"] is not null and not JsonObject) throw new FormatException("configuration.fragmentation"); var sockopt = stream["sockopt"] as JsonObject ?? new JsonObject();
            var split = stream["xhttpSettings"] ?? stream["splithttpSettings"]; var helperTag = "client-fragment-" + index;
            // A helper is attached only when there is no existing dialer proxy, proxy chain or
            // xhttp download setting; for example, the outbound at index 2 gets helper
            // client-fragment-2.
            if (!sockopt.ContainsKey("dialerProxy") && !outbound.ContainsKey("proxySettings") && !(split is JsonObject splitObject && splitObject["extra"] is JsonObject extra && extra.ContainsKey("downloadSettings")) && reserved.Add(helperTag))
            {
                added.Add(new() { ["tag"] = helperTag, ["protocol"] = "freedom", ["settings"] = new JsonObject { ["fragment"] = new JsonObject { ["packets"] = "tlshello", ["length"] = "100-200", ["interval"] = "10-20" } }, ["streamSettings"] = new JsonObject { ["sockopt"] = sockopt.DeepClone() } });
                // The helper receives a clone of sockopt taken before dialerProxy is set, so the
                // helper does not dial through itself.
                if (stream["sockopt"] is null) stream["sockopt"] = sockopt; sockopt["dialerProxy"] = helperTag; continue;
            }
            throw new FormatException("configuration.fragmentation");
        }
        // Helpers are appended after the loop, because adding to outbounds while enumerating it
        // would throw.
        foreach (var helper in added) outbounds.Add(helper);
        WindowsRuntime.Build(output);
        return output;
    }
}
