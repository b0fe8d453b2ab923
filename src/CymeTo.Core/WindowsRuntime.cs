/*
 * Turns an imported JSON proxy configuration into a runtime configuration for a Windows TUN
 * adapter. Build copies a fixed set of top-level sections and checks them with Validate. It then
 * checks and tags the outbounds and strips socket binding options through CleanSocketOptions. Next
 * it adds DNS servers, routing rules, a dns outbound and a single tun inbound, and passes the
 * result to CdnTransportPolicy.Pin. Routing rules that named imported client inbounds are pointed
 * at the new tun inbound. Every rejection throws FormatException with a "configuration.*" message.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public static class WindowsRuntime {
    public const string Adapter = "BraleLio";
    public const string Address = "172.29.255.1";
    public const string DnsAddress = "172.29.255.2";

    public static JsonObject Build(JsonObject source) {
        JsonObject result = new();
        // Only these sections are deep-cloned into the result, so edits never reach the source.
        // Imported inbounds and log are not copied; inbounds are read from source later only for
        // tags and sniffing.
        string[] names = ["outbounds", "dns", "routing", "policy", "observatory", "burstObservatory"];
        foreach (string name in names)
            if (source[name] is { } value) result[name] = value.DeepClone();
        // Validation runs once on the copied sections, before any of them is read.
        Validate(result, 0);
        if (result["outbounds"] is not JsonArray outbounds || outbounds.Count is < 1 or > 128 ||
            !outbounds.OfType<JsonObject>().Any(Subscription.Supported))
            throw new FormatException("configuration.unsupported");
        var tags = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? node in outbounds) {
            if (node is not JsonObject item ||
                Subscription.Text(item, "protocol", "") is not ("vless" or "freedom" or "blackhole" or "dns" or "loopback"))
                throw new FormatException("configuration.protocol");
            // An untagged outbound is named from the count of tags seen so far. For example, after
            // two tagged outbounds an untagged third one becomes "out-2", and a later explicit
            // "out-2" then fails the duplicate check.
            string tag = Subscription.Text(item, "tag", "out-" + tags.Count);
            // The "cymeto-" prefix is reserved for tags added here, such as "cymeto-dns" and
            // "cymeto-tun", so imported tags cannot shadow them.
            if (tag.StartsWith("cymeto-", StringComparison.Ordinal) || !tags.Add(tag)) throw new FormatException("configuration.tags");
            item["tag"] = tag;
            if (Subscription.Text(item, "protocol", "") == "vless" && !Subscription.Supported(item))
                throw new FormatException("configuration.transport");
            CleanSocketOptions(item);
        }
        string outboundTag = outbounds.OfType<JsonObject>().First(Subscription.Supported)["tag"]!.GetValue<string>();
        var clientTags = new System.Collections.Generic.HashSet<string>(["socks", "http", "mixed", "tun", "socks-in", "http-in", "mixed-in", "tun-in"]);
        if (source["inbounds"] is JsonArray importedInbounds)
            foreach (JsonObject item in importedInbounds.OfType<JsonObject>().Where(item => Subscription.Text(item, "protocol", "") is "tun" or "socks" or "http" or "mixed")) {
                string tag = Subscription.Text(item, "tag", "");
                if (tag.Length > 0) clientTags.Add(tag);
            }
        if (result["dns"] is null) result["dns"] = new JsonObject { ["servers"] = new JsonArray("https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query"), ["queryStrategy"] = "UseIPv4" };
        if (result["dns"] is not JsonObject dns) throw new FormatException("configuration.dns");
        if (dns["servers"] is null) dns["servers"] = new JsonArray();
        if (dns["servers"] is not JsonArray dnsServers) throw new FormatException("configuration.dns");
        // The two backup servers are always appended under the tag "cymeto-dns-backup", which
        // dnsBackupRule routes.
        foreach (string address in new[] { "https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query" })
            dnsServers.Add(new JsonObject { ["address"] = address, ["tag"] = "cymeto-dns-backup", ["timeoutMs"] = 4500 });
        dns["disableFallback"] = false;
        dns["disableFallbackIfMatch"] = false;
        dns["enableParallelQuery"] = true;
        if (dns["tag"] is null) dns["tag"] = "cymeto-dns-query";
        // DNS and loopback tags are removed from the set, so rules matching DNS queries or
        // loopback traffic keep their own inbound tag.
        clientTags.Remove(Subscription.Text(dns, "tag", ""));
        if (dns["servers"] is JsonArray runtimeDnsServers) foreach (JsonObject item in runtimeDnsServers.OfType<JsonObject>()) clientTags.Remove(Subscription.Text(item, "tag", ""));
        foreach (JsonObject item in outbounds.OfType<JsonObject>().Where(item => Subscription.Text(item, "protocol", "") == "loopback"))
            if (item["settings"] is JsonObject settings) clientTags.Remove(Subscription.Text(settings, "inboundTag", ""));
        if (result["routing"] is null) result["routing"] = new JsonObject();
        if (result["routing"] is not JsonObject routing) throw new FormatException("configuration.routing");
        if (routing["rules"] is null) routing["rules"] = new JsonArray();
        if (routing["rules"] is not JsonArray rules) throw new FormatException("configuration.rules");
        foreach (JsonObject rule in rules.OfType<JsonObject>()) {
            if (rule["inboundTag"] is JsonArray references)
                rule["inboundTag"] = new JsonArray(references.Select(t => t?.GetValue<string>() ?? "").Distinct(StringComparer.Ordinal)
                    .Select(t => clientTags.Contains(t) ? "cymeto-tun" : t).Select(t => System.Text.Json.Nodes.JsonValue.Create(t)).ToArray());
        }
        JsonObject dnsRule = new() { ["type"] = "field", ["inboundTag"] = new JsonArray("cymeto-tun"), ["ip"] = new JsonArray(DnsAddress), ["port"] = "53", ["outboundTag"] = "cymeto-dns" };
        rules.Insert(0, dnsRule);
        // Queries made by the DNS module itself, matched by its tag, go to the first supported
        // outbound.
        JsonObject internalRule = new() { ["type"] = "field", ["inboundTag"] = new JsonArray(dns["tag"]!.DeepClone()), ["outboundTag"] = outboundTag };
        // If a balancer tagged "location" exists it is used; otherwise "Super_Balancer" is used if
        // present. The chosen balancer replaces the fixed outbound.
        if (routing["balancers"] is JsonArray balancers && new[] { "location", "Super_Balancer" }.FirstOrDefault(tag => balancers.OfType<JsonObject>().Any(b => Subscription.Text(b, "tag", "") == tag)) is { } balancerTag) {
            internalRule.Remove("outboundTag");
            internalRule["balancerTag"] = balancerTag;
        }
        rules.Add(internalRule);
        // The clone is taken after the balancer choice, so backup DNS traffic follows the same
        // target. The final rule order is dnsRule, dnsBackupRule, the imported rules, then
        // internalRule.
        JsonObject dnsBackupRule = internalRule.DeepClone().AsObject();
        dnsBackupRule["inboundTag"] = new JsonArray("cymeto-dns-backup");
        rules.Insert(1, dnsBackupRule);
        outbounds.Add(new JsonObject { ["tag"] = "cymeto-dns", ["protocol"] = "dns", ["settings"] = new JsonObject() });
        JsonNode? sniffing = ((source["inbounds"] as JsonArray)?.OfType<JsonObject>().Where(i => Subscription.Text(i, "protocol", "") is "socks" or "http" or "mixed" or "tun").Select(i => i["sniffing"]).OfType<JsonObject>().FirstOrDefault())?.DeepClone();
        sniffing ??= new JsonObject { ["enabled"] = true, ["routeOnly"] = true, ["destOverride"] = new JsonArray("http", "tls", "quic") };
        Validate(sniffing, 0);
        // This replaces all imported inbounds. The routing table covers all of IPv4 and IPv6, each
        // split into two halves.
        result["inbounds"] = new JsonArray(new JsonObject { ["tag"] = "cymeto-tun", ["protocol"] = "tun", ["settings"] = new JsonObject {
            ["name"] = Adapter, ["mtu"] = 1400, ["gateway"] = new JsonArray($"{Address}/30", "fd71:7376:6f73::1/126"), ["dns"] = new JsonArray(DnsAddress),
            ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1"), ["autoOutboundsInterface"] = "auto" },
            ["sniffing"] = sniffing });
        result["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" };
        CdnTransportPolicy.Pin(result);
        return result;
    }
    /// <summary>
    /// Walks the whole tree and removes interface, mark and bind settings from every sockopt object
    /// at any depth.
    /// </summary>
    private static void CleanSocketOptions(JsonNode? node) {
        if (node is JsonObject item) {
            if (item["sockopt"] is JsonObject options)
                foreach (string name in new[] { "interface", "mark", "bindAddress", "bindPort" }) options.Remove(name);
            foreach (var pair in item.ToArray()) CleanSocketOptions(pair.Value);
        } else if (node is JsonArray array) {
            foreach (JsonNode? child in array) CleanSocketOptions(child);
        }
    }
    private static readonly string[] ForbiddenPrefixes = ["ext:", "ext-ip:", "file:", "unix:"];
    private static void Validate(JsonNode? node, int depth) {
        // Nesting deeper than 32 levels is rejected.
        if (depth > 32) throw new FormatException("configuration.depth");
        if (node is JsonObject item)
            foreach (var pair in item) {
                string key = CoreFieldName(pair.Key);
                if (key is "certificatefile" or "keyfile" or "masterkeylog" or "browserforwarder" or "unixsocket") throw new FormatException("configuration.file");
                // A non-null finalmask must be an object whose only key is "tcp". That key holds
                // an array of objects, each with type "fragment" and exactly one key that folds to
                // "type"; an empty object fails because "tcp" is missing.
                if (key == "finalmask" && pair.Value is not null && !(pair.Value is JsonObject mask && !mask.Any(p => p.Key != "tcp") && mask["tcp"] is JsonArray tcp && tcp.All(m => m is JsonObject p && Subscription.Text(p, "type", "") == "fragment" && p.Count(q => CoreFieldName(q.Key) == "type") == 1)))
                    throw new FormatException("configuration.mask");
                Validate(pair.Value, depth + 1);
            }
        else if (node is JsonArray array)
            foreach (JsonNode? child in array) Validate(child, depth + 1);
        else if (node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out string? text) && (text.Length > 8192 || text.IndexOf('\0') >= 0 || ForbiddenPrefixes.Any(p => text.StartsWith(p, StringComparison.OrdinalIgnoreCase))))
            throw new FormatException("configuration.file");
    }
    /// <summary>
    /// Lowercases ASCII letters and maps the long s to 's' and the Kelvin sign to 'k'; the output
    /// has the same length as the key.
    /// </summary>
    private static string CoreFieldName(string key) => string.Create(key.Length, key, static (result, source) => {
        for (int i = 0; i < source.Length; i++) result[i] = source[i] switch { >= 'A' and <= 'Z' => (char)(source[i] + 32), '\u017F' => 's', '\u212A' => 'k', _ => source[i] };
    });
}
