/*
 * Normalizes free-form user input into a site exception and renders it as a prefixed match string.
 * Parse yields wildcard masks, IP addresses or networks, domains that also cover subdomains, or
 * exact hosts, and rejects anything else with a FormatException whose message is "site." plus a
 * code. Names become lowercase punycode and addresses become canonical text. XrayDomain maps each
 * kind to a prefixed pattern and returns an empty string for IP entries.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

public sealed record SiteException(string Kind, string Value, bool Enabled = true)
{
    public string Comment { get; init; } = "";
    /// <summary>
    /// The "=" prefix is the exact marker Parse reads, so a host's Editable text parses back as a
    /// host.
    /// </summary>
    public string Editable => Kind == "host" ? "=" + Value : Value;
    public string Id => Kind + ":" + Value;
    private static void Require(bool ok, string code = "address")
    {
        if (!ok) throw new FormatException("site." + code);
    }
    private static string Ascii(string value)
    {
        // Std3 rules refuse any ASCII other than letters, digits and hyphens, and any mapping
        // failure surfaces as site.address, even on the mask path.
        try { return new IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant(); }
        catch (ArgumentException) { throw new FormatException("site.address"); }
    }

    private static bool Literal(string value, out IPAddress? ip)
    {
        ip = null;
        if (value.Contains(':'))
            return !value.Contains('%') && Regex.IsMatch(value, @"\A[0-9a-fA-F:.]+\z") &&
                IPAddress.TryParse(value, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
        return Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]{0,2})(?:\.(?:0|[1-9][0-9]{0,2})){3}\z") &&
            IPAddress.TryParse(value, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;
    }

    public static SiteException Parse(string input, bool subdomains = true)
    {
        var value = input?.Trim() ?? "";
        Require(value.Length > 0 && Encoding.UTF8.GetByteCount(value) <= 2048 &&
            !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\'));
        var exact = value.StartsWith('=');
        if (exact) value = value[1..];
        if (value.Contains('*'))
        {
            Require(!exact && !value.Contains("**") && value.Length <= 253, "mask");
            var masked = value.ToLowerInvariant().Split('.');
            // A mask needs at least three labels with the last two fixed: "*.example.com" passes
            // and "*.com" fails.
            Require(masked.Length >= 3 && !masked[^1].Contains('*') && !masked[^2].Contains('*'), "mask");
            for (var i = 0; i < masked.Length; i++)
            {
                if (!masked[i].Contains('*')) masked[i] = Ascii(masked[i]);
                Require(Regex.IsMatch(masked[i], @"\A[a-z0-9*](?:[a-z0-9*-]{0,61}[a-z0-9*])?\z"), "mask");
            }
            value = string.Join('.', masked);
            Require(value.Length <= 253, "mask");
            return new("wildcard", value);
        }
        if (value.Contains("://"))
        {
            var valid = Uri.TryCreate(value, UriKind.Absolute, out var parsed);
            valid = valid && parsed.Scheme is "https" or "http" && parsed.UserInfo.Length == 0 && parsed.Port is > 0 and <= 65535;
            Require(valid);
            var authority = value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..].Split('/', '?', '#')[0];
            Require(!authority.Contains('@') && !authority.Contains('%'));
            var host = authority.StartsWith('[') ? authority[1..authority.IndexOf(']')] : authority.Split(':')[0];
            if (Regex.IsMatch(host, @"\A[0-9.]+\z")) Require(Literal(host, out _));
            Require(!host.StartsWith("0x", StringComparison.OrdinalIgnoreCase));
            // The punycode host, or the IPv6 address without brackets, then falls through to the
            // literal and hostname checks below.
            value = parsed!.IdnHost.Trim('[', ']');
        }
        else if (value.Contains('/'))
        {
            var parts = value.Split('/');
            Require(parts.Length == 2 && Regex.IsMatch(parts[1], @"\A[0-9]{1,3}\z"), "network");
            Require(Literal(parts[0], out var network), "network");
            var bytes = network!.GetAddressBytes();
            var prefix = int.Parse(parts[1], CultureInfo.InvariantCulture);
            Require(prefix > 0 && prefix <= bytes.Length * 8, "network");
            for (var i = 0; i < bytes.Length; i++)
            {
                var mask = (0xff << (8 - Math.Clamp(prefix - i * 8, 0, 8))) & 0xff;
                Require((bytes[i] & ~mask) == 0, "network");
            }
            return new("ip", network + "/" + prefix);
        }
        if (value.StartsWith('[') && value.EndsWith(']')) value = value[1..^1];
        if (Literal(value, out var ip)) return new("ip", ip!.ToString());
        Require(!Regex.IsMatch(value, @"\A[0-9.]+\z") && !value.Any(c => "/:@?#%*[]".Contains(c)));
        if (value.EndsWith('.')) value = value[..^1];
        value = Ascii(value);
        Require(value.Length is > 0 and <= 253);
        var labels = value.Split('.');
        foreach (var label in labels)
            Require(Regex.IsMatch(label, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z"));
        // A single label such as "localhost" stays host even when subdomains is true.
        return new(!exact && subdomains && labels.Length > 1 ? "domain" : "host", value);
    }

    public string XrayDomain()
    {
        if (Kind == "domain") return "domain:" + Value;
        if (Kind == "host") return "full:" + Value;
        if (Kind == "ip") return "";
        var labels = Value.Split('.');
        var leadingWildcard = labels[0] == "*";
        // For "*.cdn.example.com" this gives "regexp:^(?i:(?:[a-z0-9-]+\.)+cdn\.example\.com)$",
        // where a leading star demands one or more labels, while a label "img*" becomes
        // "img[a-z0-9-]*".
        return "regexp:^(?i:" + (leadingWildcard ? @"(?:[a-z0-9-]+\.)+" : "") + string.Join(@"\.", labels.Skip(leadingWildcard ? 1 : 0)
            .Select(s => s == "*" ? "[a-z0-9-]+" : s.Replace("*", "[a-z0-9-]*"))) + ")$";
    }
}
