/*
 * Turns a configuration into log lines: a fixed trace line, hashes of the routing and dns
 * sections, and one line per outbound for at most 32 outbounds. Hosts, tags and mux settings are
 * replaced by fingerprints.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace CymeTo.Core;
public static class RuntimeDiagnostics {
    // Proxy hosts and subscription material are required for routing but must not
    // enter logs. The fingerprint identifies duplicate material without exposing it.
    public static string Fingerprint(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0,12).ToLowerInvariant();
    /// <summary>
    /// Non-string values, such as numbers, and missing nodes read as empty.
    /// </summary>
    static string Text(JsonNode? value)=>value is JsonValue json && json.TryGetValue<string>(out var text)?text:"";
    /// <summary>
    /// Missing or unlisted values are logged as other.
    /// </summary>
    static string Allowed(JsonNode? value,params string[] allowed)=>allowed.Contains(Text(value))?Text(value):"other";
    // The summary allowlists protocol/network/security and replaces host names,
    // tags and the mux policy with their fingerprints.
    public static IEnumerable<string> Describe(JsonObject config) {
        yield return "runtime.trace=udp-boundaries-v1; payloads=none; dns-port53=excluded; limits=64-active/512-flows; counters=dispatcher-and-TUN-not-wire";
        yield return $"runtime.routing-hash={Fingerprint(config["routing"]?.ToJsonString()??"")}; dns-hash={Fingerprint(config["dns"]?.ToJsonString()??"")}; fake-dns={config["fakedns"]!=null}";
        foreach(var outbound in ((config["outbounds"] as JsonArray)??new JsonArray()).OfType<JsonObject>().Take(32)) {
            var protocol=Allowed(outbound["protocol"],"vless","freedom","blackhole","dns","loopback");
            // Only the first vnext endpoint is described.
            var host=Text(outbound["settings"]?["vnext"]?[0]?["address"]);
            // IP literals appear in normalized form; any other text, including an empty address,
            // is logged as a hash.
            var safeHost=System.Net.IPAddress.TryParse(host,out var ip)?ip.ToString():"host-hash:"+Fingerprint(host);
            // Missing, non-integer or out-of-range ports, such as 70000, are logged as 0.
            var port=outbound["settings"]?["vnext"]?[0]?["port"] is JsonValue p && p.TryGetValue<int>(out var value) && value is > 0 and < 65_536 ? value : 0;
            // Mux counts as enabled only when enabled holds a JSON true.
            var mux=outbound["mux"] as JsonObject;bool muxEnabled=mux?["enabled"] is JsonValue m && m.TryGetValue<bool>(out var enabled) && enabled;
            yield return $"runtime.outbound tag-hash={Fingerprint(Text(outbound["tag"]))}; protocol={protocol}; peer={safeHost}:{port}; network={Allowed(outbound["streamSettings"]?["network"],"xhttp","tcp","raw","ws","grpc")}; security={Allowed(outbound["streamSettings"]?["security"],"reality","tls","none")}; mux={muxEnabled}; mux-policy-hash={Fingerprint(mux?.ToJsonString()??"")}";
        }
    }
}
