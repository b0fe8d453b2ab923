/*
 * Builds a minimal probe configuration holding only the source's primary outbound, with no
 * inbounds and logging off. Fragmentation, health settings and CDN pinning are then applied to it.
 * Every outbound with stream settings is bound to the given physical interface, and a blackhole
 * outbound denies health-inbound traffic that the first rule does not match.
 */
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public static class NativeProbeConfiguration
{
    public static JsonObject Build(JsonObject source, ProtectedHealth health, string physicalInterface, bool fragmentation = false)
    {
        // The interface must be non-blank, at most 256 characters and free of control characters.
        // It also cannot be "auto" or the app's own adapter name.
        if (string.IsNullOrWhiteSpace(physicalInterface) || physicalInterface.Length > 256 || physicalInterface.Any(char.IsControl)
            || physicalInterface.Equals("auto", StringComparison.OrdinalIgnoreCase) || physicalInterface.Equals(WindowsRuntime.Adapter, StringComparison.OrdinalIgnoreCase))
            throw new NativeRoutingException("format");
        var primary = NativeRoutingPolicy.Primary(WindowsRuntime.Build(source)).DeepClone().AsObject();
        JsonObject configuration = new()
        {
            ["inbounds"] = new JsonArray(),
            ["outbounds"] = new JsonArray(primary),
            ["routing"] = new JsonObject { ["rules"] = new JsonArray() },
            ["log"] = new JsonObject { ["loglevel"] = "none", ["access"] = "none" },
        };
        configuration = health.Apply(FragmentationPolicy.Apply(configuration, fragmentation));
        CdnTransportPolicy.Pin(configuration);
        foreach (var outbound in configuration["outbounds"]!.AsArray().OfType<JsonObject>())
            if (outbound["streamSettings"] is JsonObject stream)
            {
                stream["sockopt"] ??= new JsonObject();
                stream["sockopt"]!["interface"] = physicalInterface;
            }
        var rules = configuration["routing"]!["rules"]!.AsArray();
        // The rules list starts empty, so rules[0] exists only if the applied policies added a
        // rule. That rule is narrowed to TCP port 443 on the native host.
        rules[0]!["domain"] = new JsonArray("full:" + NativeRoutingPolicy.Host);
        rules[0]!["port"] = "443";
        rules[0]!["network"] = "tcp";
        configuration["outbounds"]!.AsArray().Add(new JsonObject { ["tag"] = "cymeto-native-deny", ["protocol"] = "blackhole" });
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["inboundTag"] = new JsonArray(ProtectedHealth.Tag),
            ["outboundTag"] = "cymeto-native-deny",
        });
        return configuration;
    }
}
