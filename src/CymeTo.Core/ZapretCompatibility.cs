/*
 * Collects the VLESS server hosts from built configurations, resolves them to IP addresses within
 * fixed limits, and rewrites a batch preset's single winws command so it binds to one interface
 * and excludes those addresses. EndpointHosts yields host names that suit ResolveAsync, and the
 * resulting addresses feed Create. AddressList validates and formats addresses for both of those
 * steps. Every rejection is a FormatException or IOException carrying a short key.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CymeTo.Core;

/// <summary>Builds the Zapret preset that should accompany an installed Xray subscription without taking part in proxying.</summary>
public static class ZapretCompatibility
{
    /// <summary>
    /// Builds each configuration through WindowsRuntime.Build and reads only outbounds whose
    /// protocol is "vless". Hosts are deduplicated case-insensitively, so the casing kept is
    /// whichever was seen first.
    /// </summary>
    public static string[] EndpointHosts(IEnumerable<JsonObject> configurations)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var configuration in configurations)
        {
            foreach (var outbound in WindowsRuntime.Build(configuration)["outbounds"]!.AsArray().OfType<JsonObject>().Where(static o => Subscription.Text(o, "protocol", "") == "vless"))
            {
                // A VLESS outbound without a non-empty vnext array fails the whole call rather
                // than being skipped.
                if (outbound["settings"]?["vnext"] is not JsonArray servers || servers.Count == 0) throw new FormatException("compatibility.endpoints");
                foreach (var server in servers.OfType<JsonObject>()) Add(Subscription.Text(server, "address", ""));
                CollectDownloads(outbound["streamSettings"]);
            }
        }
        // No VLESS outbound at all, across all configurations, is also an error.
        if (hosts.Count == 0) throw new FormatException("compatibility.endpoints");
        return hosts.Order(StringComparer.Ordinal).ToArray();

        void Add(string host)
        {
            // Stripping brackets turns "[2001:db8::1]" into a literal that CheckHostName accepts.
            // Rejecting '%' refuses zone-scoped forms like "fe80::1%3".
            host = host.Trim().Trim('[', ']');
            if (host.Length == 0 || host.Length > 253 || host.Contains('%') || Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new FormatException("compatibility.endpoints");
            hosts.Add(host);
            // The check runs after adding, so 256 hosts pass and the 257th throws.
            if (hosts.Count > 256) throw new FormatException("compatibility.limit");
        }
        // Walks streamSettings to any depth. Every "downloadSettings" object with a non-empty
        // address contributes that address, while an empty address is ignored.
        void CollectDownloads(JsonNode? node)
        {
            switch (node)
            {
                case JsonObject values:
                    foreach (var (name, child) in values)
                    {
                        if (name == "downloadSettings" && child is JsonObject download && Subscription.Text(download, "address", "") is { Length: > 0 } address) Add(address);
                        CollectDownloads(child);
                    }
                    break;
                case JsonArray values:
                    foreach (var child in values) CollectDownloads(child);
                    break;
            }
        }
    }

    /// <summary>Resolves proxy hosts through the supplied resolver with bounded concurrency and a time budget.</summary>
    public static async Task<IPAddress[]> ResolveAsync(string[] hosts, Func<string, CancellationToken, Task<IPAddress[]>> resolve, CancellationToken token)
    {
        // Uses the same 256-host cap as EndpointHosts.
        if (hosts.Length is 0 or > 256) throw new FormatException("compatibility.limit");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 12-second budget covers all lookups together, not each one separately.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        // At most four lookups run at once.
        using var gate = new SemaphoreSlim(4);
        var addresses = (await Task.WhenAll(hosts.Select(async host =>
        {
            await gate.WaitAsync(deadline.Token);
            try
            {
                // IP literals skip the resolver. An empty answer for any host throws, which faults
                // the whole WhenAll.
                var parsed = IPAddress.TryParse(host, out var address) ? [address] : await resolve(host, deadline.Token);
                return parsed.Length == 0 ? throw new IOException("compatibility.dns") : parsed;
            }
            finally { gate.Release(); }
        }))).SelectMany(static result => result).Distinct().ToArray();
        // Called only for its checks; the formatted text is discarded here.
        AddressList(addresses);
        return addresses;
    }

    static string AddressList(IPAddress[] addresses)
    {
        // Rejects an empty list, more than 512 entries, loopback, unspecified, or scoped IPv6
        // addresses.
        if (addresses.Length is 0 or > 512 || addresses.Any(static ip => ip is null || IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0))) throw new FormatException("compatibility.endpoints");
        // Sorted by text form, one address per line, with CRLF after every line including the
        // last.
        return string.Join("\r\n", addresses.Select(static ip => ip.ToString()).Distinct().Order(StringComparer.Ordinal)) + "\r\n";
    }

    public sealed record Export(byte[] Strategy, string Addresses, int Profiles);

    /// <summary>Rewrites the preset's single winws invocation so it binds to one interface and excludes the listed addresses in every profile.</summary>
    public static Export Create(byte[] source, int interfaceIndex, IPAddress[] addresses, string listName, string folder)
    {
        // Checks the size, absence of NUL bytes, a 24-bit interface index, the list file name
        // pattern, and a drive-rooted folder path.
        if (source.Length is 0 or > 32 * 1024 || source.Contains((byte)0) || interfaceIndex is <= 0 or > 0xffffff || !Regex.IsMatch(listName, "\\Acymeto-[a-f0-9]{16}\\.txt\\z") || folder.Length > 160 || !Regex.IsMatch(folder, @"\A[A-Za-z]:\\[A-Za-z0-9 _\.\\-]+\z")) throw new FormatException("compatibility.preset");
        var addressText = AddressList(addresses);
        // Latin1 maps each byte to one char, so the bytes are kept when the text is encoded again
        // on return.
        var text = Encoding.Latin1.GetString(source);
        // A preset that already contains --wf-raw, --wf-iface, or a cymeto list name is refused,
        // so a rewritten output cannot be rewritten again.
        if (!text.Contains("set \"BIN=%~dp0bin\\\"", StringComparison.OrdinalIgnoreCase) || !text.Contains("set \"LISTS=%~dp0lists\\\"", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(text, @"--wf-(?:raw|iface)|cymeto-[a-f0-9]{16}\.txt", RegexOptions.IgnoreCase)) throw new FormatException("compatibility.preset");
        var starts = Regex.Matches(text, "(?im)^start[^\\r\\n]*?\"%BIN%winws\\.exe\"[ \\t]+");
        // Exactly one start line and exactly one winws.exe or winws2.exe mention are required
        // anywhere in the file.
        if (starts.Count != 1 || Regex.Matches(text, "winws(?:2)?\\.exe", RegexOptions.IgnoreCase).Count != 1) throw new FormatException("compatibility.preset");
        var index = starts[0].Index + starts[0].Length;
        var tail = text[index..].TrimEnd('\r', '\n', ' ', '\t');
        // Caret continuations are joined only for these checks. Any remaining line break or &, |,
        // <, > means the tail holds more than one command.
        var withoutParserContinuations = Regex.Replace(tail, @"\^\r?\n", "");
        if (withoutParserContinuations.Contains('\n') || withoutParserContinuations.Contains('\r') || withoutParserContinuations.Contains('&') || withoutParserContinuations.Contains('|') || withoutParserContinuations.Contains('>') || withoutParserContinuations.Contains('<') || !Regex.IsMatch(withoutParserContinuations, @"\A--wf-(tcp|udp)=") || !withoutParserContinuations.Contains("--filter-", StringComparison.Ordinal)) throw new FormatException("compatibility.preset");
        var exclusion = " --ipset-exclude=\"%LISTS%" + listName + "\" ";
        // For example, "--wf-tcp=80 --filter-tcp=80 A --new --filter-udp=443 B" counts as 2
        // profiles.
        var profiles = Regex.Matches(tail, "(?<!\\S)--new(?!\\S)").Count + 1;
        if (profiles > 32) throw new FormatException("compatibility.preset");
        // The exclusion goes before each standalone --new and once at the end, so every profile
        // ends with it.
        var generated = "--wf-iface=" + interfaceIndex.ToString(CultureInfo.InvariantCulture) + " " + Regex.Replace(tail, "(?<!\\S)--new(?!\\S)", exclusion + "--new") + exclusion;
        // Estimates the expanded command length by joining continuations and substituting the
        // folders and game filter ranges, then adding fixed margins.
        if (Regex.Replace(generated, "\\^\\r?\\n", "").Replace("%BIN%", folder + "\\bin\\", StringComparison.Ordinal).Replace("%LISTS%", folder + "\\lists\\", StringComparison.Ordinal).Replace("%GameFilterTCP%", "1024-65535", StringComparison.Ordinal).Replace("%GameFilterUDP%", "1024-65535", StringComparison.Ordinal).Length + folder.Length + 128 + 22 > 7900) throw new FormatException("compatibility.command-limit");
        // Keeps CRLF line endings if the source has any.
        return new Export(Encoding.Latin1.GetBytes(text[..index] + generated + (text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n")), addressText, profiles);
    }
}
