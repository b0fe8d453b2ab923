/*
 * Checks subscription addresses and strict JSON documents for a native routing feature, and holds
 * the timing gates that decide when to leave a route, return to it or rebalance. ParseValue and
 * Parse turn bytes into JsonNode trees. Small accessors such as Keys, Text, Id, Number, Integer
 * and LiteralIP reject anything out of shape with a NativeRoutingException("format"). Catalog,
 * Capacity and Proof build on these accessors, and Capacity and Proof take the NativeCatalog or
 * NativePath that Catalog produced. NativeRecoveryGate and NativeRebalanceGate keep per-instance
 * state and get their timestamps from the caller. NativeStartupRecovery wraps a candidate's start
 * so that eligible network failures are cleaned up and rethrown as
 * NativeCandidateStartupException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CymeTo.Core;

/// <summary>Validation of subscription addresses, native route catalogs, capacity reports and route proofs.</summary>
public static partial class NativeRoutingPolicy
{
    public const string Host = "sub.provider.example";
    public const string AutoId = "cymeto-native-auto";
    /// <summary>
    /// Most validation failures here throw this, so callers see the "format" code; the freshness
    /// windows in Catalog and Capacity throw "expired" instead.
    /// </summary>
    private static NativeRoutingException Invalid() => new("format");
    public static string SubscriptionToken(string address)
    {
        Match m = Regex.Match(address, @"\Ahttps://(?:sub\.provider\.example|" + Regex.Escape("cdn.provider.example") + @")(?::443)?/([A-Za-z0-9_-]{8,512})\z", RegexOptions.CultureInvariant);
        if (!m.Success) { throw Invalid(); }
        return m.Groups[1].Value;
    }
    public static bool Supports(string address)
    {
        // Turns the throwing check into a yes/no answer; only NativeRoutingException is caught.
        try { SubscriptionToken(address); return true; } catch (NativeRoutingException) { return false; }
    }
    public static JsonObject Parse(byte[] bytes) => ParseValue(bytes) as JsonObject ?? throw Invalid();
    /// <summary>Strict UTF-8 JSON: no comments or trailing commas, and InspectElement's limits on names and sizes.</summary>
    public static JsonNode? ParseValue(byte[] bytes)
    {
        try
        {
            // The first pass uses JsonDocument with default options, which reject comments and
            // trailing commas, caps nesting at 64 and lets InspectElement apply its limits. The
            // document is disposed before the second pass builds the mutable JsonNode tree that
            // callers use.
            using (JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 })) { InspectElement(document.RootElement); }
            return JsonNode.Parse(bytes);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { throw Invalid(); }
    }
    public static void Keys(JsonObject value, params string[] names)
    {
        // The object's property names must equal the given set exactly, compared ordinally: a
        // missing or an extra property fails, and order does not matter.
        if (!value.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(names)) { throw Invalid(); }
    }
    /// <summary>
    /// Only a JSON string passes; numbers, booleans, null and containers are rejected rather than
    /// converted.
    /// </summary>
    public static string Text(JsonNode? value) => value is JsonValue v && v.TryGetValue(out string? text) ? text : throw Invalid();
    public static string Id(JsonNode? value)
    {
        string text = Text(value);
        // Ids are 1 to 64 characters of letters, digits, underscore, dot or hyphen.
        if (!Regex.IsMatch(text, @"\A[A-Za-z0-9_.-]{1,64}\z")) { throw Invalid(); }
        return text;
    }
    public static double Number(JsonNode? value)
    {
        // Reads the raw token text with the invariant culture so the machine locale cannot change
        // the result, and rejects values that overflow to infinity, such as 1e400.
        if (value is not JsonValue v || v.GetValueKind() != JsonValueKind.Number || !double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number)) { throw Invalid(); }
        return number;
    }
    public static long Integer(JsonNode? value)
    {
        double number = Number(value);
        // Accepts whole, non-negative numbers up to 253402300799, so 2.0 becomes 2 while 1.5 or -1
        // fail.
        if (number < 0 || number > 253402300799 || number != Math.Truncate(number)) { throw Invalid(); }
        return (long)number;
    }
    public static bool Boolean(JsonNode? value) => value is JsonValue v && v.TryGetValue(out bool a) ? a : throw Invalid();
    public static JsonObject Object(JsonNode? value) => value as JsonObject ?? throw Invalid();
    public static JsonArray Array(JsonNode? value) => value as JsonArray ?? throw Invalid();
    public static string LiteralIP(string value)
    {
        if (!Regex.IsMatch(value, @"\A[0-9A-Fa-f:.]+\z") || !IPAddress.TryParse(value, out IPAddress? address) || (!value.Contains(':') && value != address.ToString())) { throw Invalid(); }
        // The canonical form is returned, so different spellings of one address compare equal in
        // ExpectedIPs sets and in Proof.
        return address.ToString();
    }
    public static JsonObject Primary(JsonObject configuration)
    {
        // Only object entries tagged proxy that Subscription.Supported accepts count, and exactly
        // one must exist.
        JsonObject[] entries = Array(configuration["outbounds"]).OfType<JsonObject>().Where(o => Subscription.Text(o, "tag", "") == "proxy" && Subscription.Supported(o)).ToArray();
        if (entries.Length != 1) { throw Invalid(); }
        return entries[0];
    }
    public static void ValidateConfiguration(JsonObject config, string role)
    {
        // Top-level keys outside this list fail; stats may appear only as an empty object.
        string[] allowed = { "remarks", "inbounds", "outbounds", "dns", "routing", "policy", "log", "burstObservatory", "observatory", "meta", "stats" };
        if (config.Any(p => !allowed.Contains(p.Key)) || (config["stats"] is { } stats && Object(stats).Count > 0)) { throw Invalid(); }
        JsonArray outbounds = Array(config["outbounds"]);
        JsonObject routing = Object(config["routing"]);
        // Between 1 and 128 outbounds are allowed, and balancers, if present, must be an empty
        // array.
        if (outbounds.Count is < 1 or > 128 || (routing["balancers"] is { } b && Array(b).Count > 0)) { throw Invalid(); }
        var tags = new HashSet<string>(StringComparer.Ordinal);
        int active = 0;
        foreach (JsonNode? node in outbounds)
        {
            JsonObject o = Object(node);
            string protocol = Text(o["protocol"]);
            // Each outbound needs a string tag unique among the outbounds and one of four
            // protocols, and may carry neither proxySettings nor sendThrough.
            if (!tags.Add(Text(o["tag"])) || protocol is not ("vless" or "freedom" or "blackhole" or "dns") || o.ContainsKey("proxySettings") || o.ContainsKey("sendThrough")) { throw Invalid(); }
            // Socket options naming a dialer proxy, interface, mark or bind address or port are
            // refused.
            if (o["streamSettings"] is JsonObject streams && streams["sockopt"] is JsonObject sockopt && new[] { "dialerProxy", "interface", "mark", "bindAddress", "bindPort" }.Any(sockopt.ContainsKey)) { throw Invalid(); }
            if (protocol == "vless")
            {
                // active counts the vless outbounds that the checks after the loop limit.
                active++;
                if (!Subscription.Supported(o)) { throw Invalid(); }
                JsonArray addresses = Array(o["settings"]?["vnext"]);
                if (addresses.Count != 1 || Array(addresses[0]?["users"]).Count != 1) { throw Invalid(); }
                // A vless server that CdnTransportPolicy does not accept must be a literal IP
                // address; one it accepts is allowed only on a restricted route.
                if (!CdnTransportPolicy.Accepts(o)) { LiteralIP(Text(addresses[0]?["address"])); }
                else if (role != "restricted") { throw Invalid(); }
            }
        }
        // Ordinary routes need at least one vless outbound; restricted routes need exactly one.
        if (active < 1 || (role == "restricted" && active != 1)) { throw Invalid(); }
        foreach (JsonNode? rule in Array(routing["rules"]))
        {
            JsonObject value = Object(rule);
            // Each routing rule must target an existing outbound tag directly, and rules itself
            // must be an array.
            if (value.ContainsKey("balancerTag") || !tags.Contains(Text(value["outboundTag"]))) { throw Invalid(); }
        }
        // Both calls run only for their checks: Primary must find exactly one proxy entry and
        // WindowsRuntime.Build must accept the configuration. Their results are discarded.
        _ = Primary(config);
        _ = WindowsRuntime.Build(config);
    }
    public static NativeCatalog Catalog(JsonObject root, double now)
    {
        Keys(root, "format", "schemaVersion", "revision", "generatedAt", "validUntil", "locations", "routes");
        if (Text(root["format"]) != "cymeto-native-catalog" || Integer(root["schemaVersion"]) != 1) { throw Invalid(); }
        string revision = Id(root["revision"]);
        long generated = Integer(root["generatedAt"]), valid = Integer(root["validUntil"]);
        // now must lie in [generatedAt, validUntil), and the window may span at most 300 seconds.
        // Any failure here, including a window that is too long, is reported as expired. With
        // generatedAt 1000, validUntil 1300 is usable until just before 1300, while validUntil
        // 1301 is refused outright.
        if (!double.IsFinite(now) || now < generated || now >= valid || valid > generated + 300) { throw new NativeRoutingException("expired"); }
        JsonArray placesJSON = Array(root["locations"]), pathsJSON = Array(root["routes"]);
        // The catalog must have 1 to 32 locations and 1 to 64 routes.
        if (placesJSON.Count is < 1 or > 32 || pathsJSON.Count is < 1 or > 64) { throw Invalid(); }
        var places = new List<NativePlace>();
        var paths = new List<NativePath>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var pathIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? value in placesJSON)
        {
            JsonObject o = Object(value);
            Keys(o, "id", "name", "countryCode");
            string id = Id(o["id"]), name = Text(o["name"]), code = Text(o["countryCode"]);
            // Location ids must be unique. Names must be non-empty, at most 256 UTF-8 bytes and
            // free of control characters, and country codes must be two uppercase letters.
            if (!ids.Add(id) || name.Length == 0 || Encoding.UTF8.GetByteCount(name) > 256 || name.Any(char.IsControl) || !Regex.IsMatch(code, @"\A[A-Z]{2}\z")) { throw Invalid(); }
            places.Add(new(id, name, code));
        }
        foreach (JsonNode? value in pathsJSON)
        {
            JsonObject o = Object(value);
            Keys(o, "id", "locationID", "role", "configuration", "baseRevision", "expectedIPs");
            string id = Id(o["id"]), location = Id(o["locationID"]), role = Text(o["role"]), baseRevision = Text(o["baseRevision"]);
            // All locations are read before this loop, so locationID must name one of them.
            // baseRevision must be 64 lowercase hex characters.
            if (!pathIds.Add(id) || !ids.Contains(location) || role is not ("ordinary" or "restricted") || !Regex.IsMatch(baseRevision, @"\A[a-f0-9]{64}\z")) { throw Invalid(); }
            JsonArray addresses = Array(o["expectedIPs"]);
            if (addresses.Count is < 1 or > 8) { throw Invalid(); }
            // Addresses are canonicalized before entering the set, so two spellings of one address
            // collapse into one entry.
            HashSet<string> expected = addresses.Select(a => LiteralIP(Text(a))).ToHashSet(StringComparer.Ordinal);
            JsonObject configuration = Object(o["configuration"]);
            ValidateConfiguration(configuration, role);
            // The configuration is validated for this route's role and then stored as its
            // serialized JSON text.
            paths.Add(new(id, location, role, configuration.ToJsonString(), baseRevision, expected));
        }
        foreach (NativePlace place in places)
        {
            NativePath[] matches = paths.Where(p => p.Location == place.Id).ToArray();
            // Each location needs exactly one route whose Ordinary is true and at most one other
            // route. All of its routes must agree on baseRevision and on the expected address set.
            if (matches.Count(p => p.Ordinary) != 1 || matches.Count(p => !p.Ordinary) > 1 || matches.Any(p => p.BaseRevision != matches[0].BaseRevision || !p.ExpectedIPs.SetEquals(matches[0].ExpectedIPs))) { throw Invalid(); }
        }
        return new(revision, generated, valid, places.AsReadOnly(), paths.AsReadOnly());
    }
    public static NativeCapacity Capacity(JsonObject input, NativeCatalog catalog, double now, bool rebalance)
    {
        // Works on a deep copy, so removing rebalance below leaves the caller's object unchanged.
        JsonObject value = input.DeepClone().AsObject();
        JsonNode? metrics = rebalance ? value["rebalance"] : null;
        // When rebalance is requested, the rebalance member is optional and is taken out before
        // the exact key check; when it is not requested, a rebalance member makes Keys fail.
        if (rebalance) { _ = value.Remove("rebalance"); }
        Keys(value, "format", "schemaVersion", "catalogRevision", "revision", "generatedAt", "validUntil", "routes");
        if (Text(value["format"]) != "cymeto-capacity" || Integer(value["schemaVersion"]) != 1 || Text(value["catalogRevision"]) != catalog.Revision) { throw Invalid(); }
        _ = Id(value["revision"]);
        long generated = Integer(value["generatedAt"]), valid = Integer(value["validUntil"]);
        // catalog.Fresh is consulted before the report's own window, which may span at most 60
        // seconds.
        catalog.Fresh(now);
        if (now < generated || now >= valid || valid > generated + 60) { throw new NativeRoutingException("expired"); }
        JsonArray routes = Array(value["routes"]);
        // Up to 128 routes are allowed, and an empty list is accepted.
        if (routes.Count > 128) { throw Invalid(); }
        var weights = new Dictionary<string, int>(StringComparer.Ordinal);
        var resources = new Dictionary<string, NativeResource>(StringComparer.Ordinal);
        foreach (JsonNode? node in routes)
        {
            JsonObject o = Object(node);
            Keys(o, "routeID", "weight", "admit");
            string id = Id(o["routeID"]);
            long weight = Integer(o["weight"]);
            // Route ids must be unique and known to the catalog, and weights at most 1,000,000,
            // which keeps the int cast lossless. admit must equal weight > 0: weight 0 with admit
            // false passes, weight 5 with admit false fails.
            if (weights.ContainsKey(id) || !catalog.Paths.Any(p => p.Id == id) || weight > 1000000 || Boolean(o["admit"]) != weight > 0) { throw Invalid(); }
            weights.Add(id, (int)weight);
        }
        if (metrics is not null)
        {
            JsonObject m = Object(metrics);
            Keys(m, "generatedAt", "validUntil", "routes");
            // The metrics block must carry the same generatedAt and validUntil as the report that
            // contains it.
            if (Integer(m["generatedAt"]) != generated || Integer(m["validUntil"]) != valid) { throw Invalid(); }
            JsonObject all = Object(m["routes"]);
            if (all.Count > 128) { throw Invalid(); }
            foreach (KeyValuePair<string, JsonNode?> item in all)
            {
                JsonObject entry = Object(item.Value);
                Keys(entry, "headroom", "eligible");
                double headroom = Number(entry["headroom"]);
                // Metrics are accepted only for ordinary catalog routes, with headroom in [0, 1].
                if (!catalog.Paths.Any(p => p.Id == item.Key && p.Ordinary) || headroom < 0 || headroom > 1) { throw Invalid(); }
                resources.Add(item.Key, new(headroom, Boolean(entry["eligible"])));
            }
        }
        // Routes absent from the report are simply missing from weights and resources.
        return new(weights, resources, valid);
    }
    public static void Proof(JsonObject root, NativePath path, string revision, string challenge, double now)
    {
        Keys(root, "format", "schemaVersion", "catalogRevision", "routeID", "challenge", "observedIP", "observedAt", "padding");
        // Each field is checked against the caller's values: a 32-character lowercase hex
        // challenge echoed back, the matching catalog revision and route id, and an observed IP in
        // the route's expected set after canonicalization. padding must be exactly 1024 x
        // characters, and observedAt must be strictly within 15 seconds of now, so with now 1000,
        // 1014 passes and 1015 fails.
        if (!double.IsFinite(now) || !Regex.IsMatch(challenge, @"\A[a-f0-9]{32}\z") || Text(root["format"]) != "cymeto-route-proof" || Integer(root["schemaVersion"]) != 1 || Text(root["catalogRevision"]) != revision || Text(root["routeID"]) != path.Id || Text(root["challenge"]) != challenge || !path.ExpectedIPs.Contains(LiteralIP(Text(root["observedIP"]))) || Text(root["padding"]) != new string('x', 1024) || Math.Abs(Integer(root["observedAt"]) - now) >= 15) { throw Invalid(); }
    }

    /// <summary>Rejects duplicate property names and oversized objects, arrays and strings.</summary>
    internal static void InspectElement(JsonElement item)
    {
        if (item.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ignoring case, so {"a":1,"A":2} is rejected just like an exact
            // repeat. More than 4096 properties also fails.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty p in item.EnumerateObject()) { if (!names.Add(p.Name) || names.Count > 4096) { throw Invalid(); } InspectElement(p.Value); }
        }
        else if (item.ValueKind == JsonValueKind.Array)
        {
            // Arrays over 4096 items fail; when called from ParseValue, recursion depth is already
            // bounded by MaxDepth 64.
            if (item.GetArrayLength() > 4096) { throw Invalid(); }
            foreach (JsonElement child in item.EnumerateArray()) { InspectElement(child); }
        }
        else if (item.ValueKind == JsonValueKind.String && item.GetString()!.Length > 1000000) { throw Invalid(); }
    }
}

/// <summary>Conservative sustained-ordinary-failure state machine.</summary>
public sealed class NativeRecoveryGate
{
    /// <summary>
    /// failures and successes count the current run of ordinary results; after any observation at
    /// most one of them is nonzero.
    /// </summary>
    int failures, successes;
    /// <summary>
    /// first is when the current success run began, previous is the last accepted timestamp, and
    /// next is the earliest time Observe may return true; -1 marks unset. A new instance has next
    /// 0, so it can fire at once.
    /// </summary>
    double first = -1, previous = -1, next;
    /// <summary>
    /// A switch imposes a 60-second hold-off; otherwise the gate may fire as soon as its counts
    /// qualify.
    /// </summary>
    public void Reset(double now, bool switched) { failures = successes = 0; first = previous = -1; next = now + (switched ? 60 : 0); }
    public bool Observe(bool ordinary, bool ordinaryOK, bool alternateOK, double now)
    {
        // Bad timestamps are ignored and leave the state untouched.
        if (!double.IsFinite(now) || now < 0) { return false; }
        // A step back in time or a gap over 45 seconds starts over, which also clears any hold-off
        // from a switch.
        if (previous >= 0 && (now < previous || now - previous > 45)) { Reset(now, false); }
        previous = now;
        // A success extends the run and keeps the time it began; a failure clears the success run
        // and its start time.
        if (ordinaryOK) { failures = 0; first = first < 0 ? now : first; successes++; }
        else { failures++; successes = 0; first = -1; }
        // When ordinary is true, it fires after two consecutive ordinary failures, provided the
        // alternate is up. Otherwise it needs at least three consecutive ordinary successes
        // spanning 30 seconds. After Reset(0, true), successes at 10, 25 and 40 qualify at 40 but
        // must wait for next at 60; a further success at 61 returns true.
        return now >= next && (ordinary ? failures >= 2 && alternateOK : successes >= 3 && now - first >= 30);
    }
}

/// <summary>Rate-limited gate for rebalancing under sustained capacity pressure.</summary>
public sealed class NativeRebalanceGate
{
    /// <summary>
    /// Infinite next and earliest keep Sample and Observe false until Reset is called. pressure is
    /// when the current low-headroom spell began and last is the previous Observe time; -1 means
    /// unset.
    /// </summary>
    double next = double.PositiveInfinity, earliest = double.PositiveInfinity, pressure = -1, last = -1;
    public void Invalidate() { pressure = last = -1; }
    /// <summary>
    /// Rebalancing is held off for 1200 to 1500 seconds after a reset, depending on jitter, and the
    /// remembered wall-clock slot is cleared.
    /// </summary>
    public void Reset(double now, double jitter) { Invalidate(); window = -1; next = earliest = now + 1200 + Math.Clamp(jitter, 0, 300); }
    /// <summary>
    /// Allows a sample at most once every 60 to 90 seconds; each accepted sample schedules the
    /// next.
    /// </summary>
    public bool Sample(double now, double jitter) { if (now < next) { return false; } next = now + 60 + Math.Clamp(jitter, 0, 30); return true; }
    /// <param name="cohort">Deterministic test cohort in [0,1).</param>
    public bool Observe(NativeResource? resource, double now, double wall, double? cohort = null)
    {
        // Missing or malformed input clears the pressure spell and returns false.
        if (resource is null || !double.IsFinite(now) || !double.IsFinite(wall) || now < 0 || wall < 0 || !double.IsFinite(resource.Headroom) || resource.Headroom < 0 || resource.Headroom > 1) { Invalidate(); return false; }
        // A gap over 180 seconds or a backward step restarts the pressure spell.
        if (last >= 0 && (now < last || now - last > 180)) { pressure = -1; }
        last = now;
        // Only an eligible resource with more than 0.2 headroom ends pressure; anything else
        // counts as pressure.
        if (resource.Eligible && resource.Headroom > 0.2) { pressure = -1; return false; }
        pressure = pressure < 0 ? now : pressure;
        // Pressure must have lasted 300 seconds, and the post-reset hold-off must have passed.
        if (now < earliest || now - pressure < 300) { return false; }
        // Wall time is cut into 300-second slots, for example wall 1,234,567 is slot 4115. Each
        // slot gets at most one draw, even a losing one, because window is recorded before
        // drawing.
        long slot = (long)Math.Floor(wall / 300);
        if (slot == window) { return false; }
        window = slot;
        // Hashing the instance's random seed with the slot number makes the draw repeatable within
        // one instance but different between instances.
        byte[] hash = SHA256.HashData(seed.Concat(Encoding.UTF8.GetBytes(slot.ToString(CultureInfo.InvariantCulture))).ToArray());
        // The first four hash bytes are scaled into [0, 1], and a supplied cohort replaces the
        // draw; values below 0.1 pass.
        double value = cohort ?? BinaryPrimitives.ReadUInt32BigEndian(hash) / 4294967295.0;
        return value >= 0 && value < 0.1;
    }
    /// <summary>
    /// The last slot that consumed a draw, or -1 before any.
    /// </summary>
    long window = -1;
    /// <summary>
    /// A candidate is better only if it is eligible, has at least 0.4 headroom and 0.25 more than
    /// the current one, and has a positive weight at least twice the current weight unless that
    /// weight is zero. Current 0.1 at weight 10 against candidate 0.45 at weight 20 passes; at
    /// weight 19 it fails.
    /// </summary>
    public static bool Better(NativeResource current, NativeResource candidate, int currentWeight, int targetWeight) => candidate.Eligible && candidate.Headroom >= 0.4 && candidate.Headroom - current.Headroom >= 0.25 && targetWeight > 0 && (currentWeight == 0 || targetWeight >= 2.0 * currentWeight);
    /// <summary>
    /// Sixteen random bytes are drawn per instance to seed the slot hash.
    /// </summary>
    readonly byte[] seed = RandomNumberGenerator.GetBytes(16);
}

/// <summary>Failure that occurred before a replacement candidate entered service.</summary>
public sealed class NativeCandidateStartupException : IOException
{
    /// <summary>
    /// Keeps the original message and carries the failure as the inner exception.
    /// </summary>
    internal NativeCandidateStartupException(IOException failure) : base(failure.Message, failure) { }
}

/// <summary>Cleans up after an eligible network failure during candidate startup and reports it as a pre-service failure.</summary>
public static class NativeStartupRecovery
{
    /// <summary>
    /// Only IOExceptions whose message is one of these two codes qualify.
    /// </summary>
    public static bool Eligible(Exception error) => error is IOException && error.Message is "network.https-failed" or "network.tun-https-failed";
    public static async Task<T> Apply<T>(Func<Task<T>> start, Func<Task> cleanup, Action check)
    {
        // Other exceptions, and IOExceptions with other messages, pass through unchanged.
        try { return await start(); }
        catch (IOException failure) when (Eligible(failure))
        {
            // Cleanup runs and check is called before the failure is wrapped and rethrown; an
            // exception from either replaces the wrapped one.
            await cleanup();
            check();
            throw new NativeCandidateStartupException(failure);
        }
    }
}
