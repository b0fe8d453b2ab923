/*
 * Turns raw startup log text into short diagnostic lines of a fixed shape. Summarize reports which
 * known error codes and phase keywords appear anywhere in the text, Errors scans the newest lines
 * and writes one record for each line that shows a failure, and Failure maps a subscription
 * exception to a kind label. Both text scanners reject input longer than MaximumCharacters before
 * any regex runs. Every regex call has a 100 ms timeout, so a slow match throws
 * RegexMatchTimeoutException instead of stalling. The output lines hold labels, codes, counts and
 * timestamps rather than the log lines themselves.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CymeTo.Core;
public static class DiscordStartupSummary
{
    /// <summary>
    /// Upper bound on input length in chars, which is 256 × 1024; longer text makes both scanners
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    public const int MaximumCharacters = 262144;
    /// <summary>
    /// Symbolic error codes, matched as whole words; Summarize matches them case-sensitively, while
    /// Errors ignores case.
    /// </summary>
    private static readonly string[] Codes = ["ECONNRESET", "ECONNREFUSED", "ETIMEDOUT", "ENOTFOUND", "EAI_AGAIN", "EACCES", "EPERM", "ENOSPC", "ERR_CONNECTION_RESET", "ERR_CONNECTION_REFUSED", "ERR_CONNECTION_TIMED_OUT", "ERR_NAME_NOT_RESOLVED", "ERR_PROXY_CONNECTION_FAILED", "ERR_TUNNEL_CONNECTION_FAILED", "ERR_NETWORK_CHANGED", "ERR_INTERNET_DISCONNECTED", "ERR_CERT_AUTHORITY_INVALID", "ERR_CERT_DATE_INVALID", "ERR_CERT_COMMON_NAME_INVALID", "ERR_SSL_PROTOCOL_ERROR", "ERR_HTTP2_PROTOCOL_ERROR", "ERR_QUIC_PROTOCOL_ERROR"];
    /// <summary>
    /// Keyword patterns for each log phase; Summarize counts every match of each pattern across the
    /// whole text, ignoring case.
    /// </summary>
    private static readonly (string Kind, string Pattern)[] Hints = [("update-check", @"checking (?:for )?updates|checkForUpdates|update.?check"), ("download", @"download(?:ing|ed)?"), ("install", @"install(?:ing|ed)?"), ("launch", @"launch(?:ing|ed)?|starting|start.?up"), ("ready", @"app.?ready|up.?to.?date|no updates|update not available"), ("exception", @"exception|fatal|unhandled|panic"), ("permission-denied", @"access (?:is )?denied|permission denied"), ("certificate", "certificate|CERT_")];
    /// <summary>
    /// Returns non-ip when neither index is positive. Otherwise it keys on the IPv4 index when that
    /// is present and on the IPv6 index if not, then adds the key to the caller's set, so the first
    /// sighting gives include and any repeat gives duplicate. Example: calling twice with (3, 7)
    /// adds key (4, 3), then yields include and then duplicate.
    /// </summary>
    public static string InterfaceDisposition(int ipv4, int ipv6, ISet<(int Family, int Index)> seen) { if (ipv4 <= 0 && ipv6 <= 0) return "non-ip"; return seen.Add(ipv4 > 0 ? (4, ipv4) : (6, ipv6)) ? "include" : "duplicate"; }
    public static string[] Summarize(string text)
    {
        if (text.Length > MaximumCharacters) throw new ArgumentOutOfRangeException(nameof(text));
        // The codes= line always comes first, even when no code matched, and the codes keep the
        // order of the Codes array.
        var options = RegexOptions.CultureInvariant; var codes = Codes.Where(code => Regex.IsMatch(text, "\\b" + code + "\\b", options, TimeSpan.FromMilliseconds(100))); var output = new List<string> { "codes=" + string.Join(',', codes) };
        // A hint is added only if it has at least one match, and its count is capped, so 12000
        // matches report count=9999.
        foreach (var (kind, pattern) in Hints) { var count = Regex.Matches(text, pattern, options | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)).Count; if (count > 0) output.Add($"hint={kind} count={Math.Min(count, 9999)}"); }
        return output.ToArray();
    }
    public static string[] Errors(string text)
    {
        // Walks at most the last 1500 lines, newest first. A line qualifies if it has a symbolic
        // code, a listed numeric code after a keyword such as errno or winsock (with 1 to 8 space,
        // colon or equals chars between), a kind pattern, or a 4xx/5xx status after http, http/1.1
        // or status_code. Example: "status: 503" gives http-status=503.
        if (text.Length > MaximumCharacters) throw new ArgumentOutOfRangeException(nameof(text)); var output = new List<string>(); foreach (var line in text.Split('\n').TakeLast(1500).Reverse()) { var codes = Codes.Where(code => Regex.IsMatch(line, @"\b" + code + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))).ToList(); foreach (var code in new[] { "10013", "10048", "10049", "10050", "10051", "10052", "10053", "10054", "10055", "10060", "10061", "10065", "11001" }) if (Regex.IsMatch(line, @"\b(?:code|errno|os error|winsock|socketerror)[\s:=]{1,8}" + code + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) codes.Add(code); var kinds = new List<string>(); foreach (var (kind, pattern) in new[] { ("connection-reset", @"\bConnectionReset\b|connection (?:was )?(?:forcibly )?reset"), ("timeout", @"\bTimedOut\b|timed out|\btimeout\b"), ("tls-error", @"(?:TLS|SSL|certificate).{0,60}(?:error|fail|invalid)|InvalidCertificate|HandshakeFailure|UnknownIssuer"), ("native-panic", @"panicked at|\bpanic\b"), ("updater-failure", @"update[-_ ]failure|failed to.{0,50}(?:update|manifest)|reqwest::Error") }) if (Regex.IsMatch(line, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) kinds.Add(kind); var status = Regex.Match(line, @"\b(?:http(?:/[12](?:\.[01])?)?|status(?:[_ ]code)?)[\s:=]{1,8}([45][0-9]{2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); if (codes.Count != 0 || kinds.Count != 0 || status.Success)
            {
                // The stage is the first match in the order manifest, download, install, gateway,
                // so a line that names both a manifest fetch and a download is tagged manifest. A
                // timestamp needs a 20xx year and either Z or a ±hh:mm offset; a line without one
                // is tagged not-parsed.
                var stage = Matches(line, @"/manifests/|app_manifest|fetch.{0,30}manifest") ? "manifest" : Matches(line, "download") ? "download" : Matches(line, "install") ? "install" : Matches(line, "gateway|websocket") ? "gateway" : "unknown"; var timestamp = Regex.Match(line, @"\b(20[0-9]{2}-[01][0-9]-[0-3][0-9][T ][0-2][0-9]:[0-5][0-9]:[0-5][0-9](?:\.[0-9]{1,7})?(?:Z|[+-][0-2][0-9]:[0-5][0-9]))\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); string parsedTimestamp;
                if (timestamp.Success && DateTimeOffset.TryParse(timestamp.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)) {
                    // Converts to UTC round-trip form, so stamps with different offsets can be
                    // compared directly.
                    parsedTimestamp = value.ToUniversalTime().ToString("O");
                } else parsedTimestamp = "not-parsed";
                // Stops after 24 records; because of the reverse walk, these are the newest
                // qualifying lines.
                output.Add($"error-record time={parsedTimestamp} stage={stage} codes={string.Join(',', codes)} kinds={string.Join(',', kinds)} http-status={(status.Success ? status.Groups[1].Value : "none")}; historical-unless-correlated"); if (output.Count == 24) break;
            }
        }
        return output.ToArray();
    }
    /// <summary>
    /// The order of the tests matters: an HttpRequestException with no response status reports
    /// status=0, and cancellations, including HttpClient timeouts, fall under cancelled-or-timeout.
    /// </summary>
    public static string Failure(Exception error) => error is HttpRequestException http ? $"subscription.failure; kind=http; status={(int?)http.StatusCode ?? 0}; transport={http.HttpRequestError}" : error is OperationCanceledException ? "subscription.failure; kind=cancelled-or-timeout" : error is IOException ? "subscription.failure; kind=io" : error is FormatException or JsonException or DecoderFallbackException ? "subscription.failure; kind=format" : "subscription.failure; kind=other";
    /// <summary>
    /// Case-insensitive matcher used for the stage patterns, with the same 100 ms timeout.
    /// </summary>
    private static bool Matches(string line, string pattern) => Regex.IsMatch(line, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
}
