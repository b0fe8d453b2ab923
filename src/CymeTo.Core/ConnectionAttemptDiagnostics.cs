/*
 * Turns one connection attempt's GUI fields, routing settings and native intent into three
 * fixed-format diagnostic lines. Every value in those lines comes from a closed vocabulary or
 * passes an anchored pattern. Normalize validates the attempt record first. Describe then labels
 * the mode, transport and network, taking the network from a string that NetworkType can produce.
 * A value that fails validation becomes a fixed marker, or a fresh random value in the case of the
 * id.
 */
using System.Text.RegularExpressions;

namespace CymeTo.Core;

/// <summary>A short approved-value summary of one named local connection attempt.</summary>
public static class ConnectionAttemptDiagnostics
{
    /// <summary>
    /// Two-letter region codes of every specific culture, compared ordinally, so a lowercase "us"
    /// is not found and Country gives "unknown".
    /// </summary>
    private static readonly HashSet<string> Countries = System.Globalization.CultureInfo
        .GetCultures(System.Globalization.CultureTypes.SpecificCultures)
        .Select(c => new System.Globalization.RegionInfo(c.Name).TwoLetterISORegionName)
        .Where(c => c.Length == 2).ToHashSet(StringComparer.Ordinal);

    /// <summary>Return a canonical ISO country code or a fixed unknown marker.</summary>
    public static string Country(string? value) =>
        value is not null && Countries.Contains(value) ? value : "unknown";

    /// <summary>
    /// A 32-digit lowercase hex GUID cut to 16 characters, exactly the shape the id pattern in
    /// Normalize accepts.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..16];
    /// <summary>
    /// Keeps only the part before the first colon, then requires a known family, a dot and a
    /// lowercase hyphenated name. For example, "native.revoked: detail" yields "native.revoked",
    /// while "Native.revoked" yields "connection.failed".
    /// </summary>
    public static string ErrorCode(string? value) => Match(ConnectionErrors.Code(value),
        @"\A(?:native|core|network|connection|subscription)\.[a-z][a-z-]{0,48}\z", "connection.failed");
    /// <summary>
    /// Null or over 80 characters gives the fallback without running the regex. Because \A and \z
    /// anchor the whole string, a trailing newline also fails.
    /// </summary>
    private static string Match(string? text, string pattern, string fallback = "unknown") =>
        text is not null && text.Length <= 80 && Regex.IsMatch(
            text, pattern, RegexOptions.CultureInvariant) ? text : fallback;
    /// <summary>Normalize an operating-system architecture token.</summary>
    public static string Architecture(string? text)
    {
        // Lowercasing maps runtime enum names such as X64 and Arm64 onto the accepted tokens;
        // other names and null become "unknown".
        var value = text?.ToLowerInvariant();
        return value is "x64" or "x86" or "arm64" or "arm"
            ? value : "unknown";
    }

    /// <summary>Convert untrusted GUI fields to validated canonical vocabulary.</summary>
    public static ConnectionAttemptDiagnostic Normalize(ConnectionAttemptDiagnostic? value) =>
        new(Match(value?.Id, @"\A[0-9a-f]{16}\z", NewId()), Country(value?.Country),
            Match(
                value?.GuiVersion,
                @"\A[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,5}(?:\.[0-9]{1,5})?(?:-[A-Za-z0-9.]{1,40})?\z"),
            Architecture(value?.GuiArchitecture),
            value?.RequestedBypass ?? false, value?.RequestedFragmentation ?? false);

    public static string[] Describe(
        ConnectionAttemptDiagnostic? value, NativeConnectionIntent? intent,
        UserRouting? routing, string side, string? serviceVersion, string network)
    {
        // Normalizing once keeps one id across all three lines; a missing or malformed id becomes
        // a single new random id.
        var attempt = Normalize(value);
        var mode = routing?.ApplicationMode ?? ApplicationRoutingMode.BypassSelected;
        var routingMode = mode switch
        {
            ApplicationRoutingMode.BypassSelected => "bypass-selected",
            ApplicationRoutingMode.OnlySelected => "only-selected",
            ApplicationRoutingMode.All => "all",
            _ => "unknown",
        };
        // A private carrier wins over the bypass flag, and no intent at all means an ordinary
        // direct connection.
        var transport = intent is null ? "ordinary-direct" :
            intent.PrivateCarrier ? "private-carrier" : intent.Bypass ?
            "legacy-bypass" : "ordinary-native";
        // Under automatic selection the country field reports "auto" instead of the GUI label.
        var selection = intent?.Automatic == true ? "auto" : "manual";
        // Rule counts are clamped to 128 sites and 64 applications. The service version reuses the
        // GUI version pattern, so null gives "unknown". The network value needs one base token
        // plus up to five "+" categories, otherwise "unavailable".
        return new[]
        {
            $"attempt.context; id={attempt.Id}; side={(side == "service" ? "service" : "gui")}; selection={selection}; country={(selection == "auto" ? "auto" : attempt.Country)}; country-source=gui-label; requested-bypass={attempt.RequestedBypass}; effective-bypass={intent?.Bypass ?? false}; transport={transport}",
            $"attempt.options; id={attempt.Id}; requested-fragmentation={attempt.RequestedFragmentation}; effective-fragmentation={intent?.Fragmentation ?? attempt.RequestedFragmentation}; routing={routingMode}; site-rules={Math.Clamp(routing?.Sites?.Length ?? 0, 0, 128)}; application-rules={Math.Clamp(routing?.Applications?.Length ?? 0, 0, 64)}",
            $"attempt.environment; id={attempt.Id}; gui={attempt.GuiVersion}; gui-arch={attempt.GuiArchitecture}; service={Normalize(attempt with { GuiVersion = serviceVersion ?? "" }).GuiVersion}; os={Environment.OSVersion.Version}; os-arch={Architecture(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString())}; process-arch={Architecture(System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString())}; network={Match(network, @"\A(?:wifi|ethernet|cellular|ppp|tunnel|other|none|unavailable)(?:\+(?:wifi|ethernet|cellular|ppp|tunnel|other)){0,5}\z", "unavailable")}; network-scope=active-default-gateway-types",
        };
    }

    /// <summary>Return only safe link-type categories for active default-gateway networks.</summary>
    public static string NetworkType()
    {
        try
        {
            var found = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus ==
                    System.Net.NetworkInformation.OperationalStatus.Up &&
                    n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(
                        System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any)))
                .Select(n => n.NetworkInterfaceType switch
                {
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "wifi",
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or
                        System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or
                        System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx or
                        System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet => "ethernet",
                    System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp or
                        System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp2 => "cellular",
                    System.Net.NetworkInformation.NetworkInterfaceType.Ppp => "ppp",
                    System.Net.NetworkInformation.NetworkInterfaceType.Tunnel => "tunnel",
                    _ => "other",
                })
                .Distinct().Order()
                .ToArray();
            // Distinct categories are sorted and joined with '+'. For example, Wi-Fi plus a wired
            // adapter gives "ethernet+wifi", which fits the Describe pattern.
            return found.Length == 0 ? "none" : string.Join('+', found);
        }
        catch (Exception ex) when (
            ex is System.Net.NetworkInformation.NetworkInformationException or
                System.Net.Sockets.SocketException or PlatformNotSupportedException)
        {
            // Only these three exception types are absorbed; any other propagates.
            return "unavailable";
        }
    }
}
