/*
 * Supplies the clock, request and reply records, and proxy route descriptors for native API calls.
 * Requests and routes override ToString so their contents stay out of logs. A reply checks the
 * server time before turning it into a proof timestamp. NativeVia is built only through factories,
 * and one of them strictly checks a local control endpoint JSON before creating a SOCKS5 proxy.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

public sealed class NativeClock : INativeClock
{
    public double Wall => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public double Monotonic => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}

public sealed record NativeApiRequest(string Path, byte[] Body, IReadOnlyDictionary<string, string> Headers, int Maximum, NativeVia Via,
    NativeTransportMode Transport = NativeTransportMode.Legacy)
{
    public override string ToString() => "NativeApiRequest(redacted)";
}
public sealed record NativeApiReply(byte[] Body, double ServerSeconds, bool? BypassMaintenance = null, double ResponseSeconds = 0)
{
    public double ProofNow()
        => double.IsFinite(ServerSeconds) && ServerSeconds is >= 0 and <= 253_402_300_799 && double.IsFinite(ResponseSeconds) && ResponseSeconds >= 0
            ? ServerSeconds + 1 + ResponseSeconds
            : throw new NativeRoutingException("server-time-invalid");
}

public sealed class NativeVia
{
    public string? Configuration { get; }
    public WebProxy? Proxy { get; }
    public bool PrivateControl { get; }
    private NativeVia(string? configuration, WebProxy? proxy, bool privateControl = false)
    {
        Configuration = configuration;
        Proxy = proxy;
        PrivateControl = privateControl;
    }

    public static NativeVia Candidate(NativePath path) => new(path.Configuration, null);
    public static NativeVia Bootstrap(JsonObject configuration) => new(configuration.ToJsonString(), null);
    public static NativeVia Active(ProtectedHealth health) => new(null, health.Proxy());
    public static NativeVia PaidControl(string endpoint)
    {
        if (Encoding.UTF8.GetByteCount(endpoint) > 128)
            throw new NativeRoutingException("format");
        var json = NativeRoutingPolicy.Parse(Encoding.UTF8.GetBytes(endpoint));
        NativeRoutingPolicy.Keys(json, "port", "password");
        var port = NativeRoutingPolicy.Integer(json["port"]);
        var password = NativeRoutingPolicy.Text(json["password"]);
        // The password must be exactly 43 URL-safe base64 characters, which is the unpadded length
        // for 32 bytes.
        if (port is < 1025 or > 65535 || !Regex.IsMatch(password, "\\A[A-Za-z0-9_-]{43}\\z"))
            throw new NativeRoutingException("format");
        byte[] secret;
        try
        {
            // Maps the URL-safe alphabet back to the standard one and restores the single padding
            // character that 43 characters need.
            secret = Convert.FromBase64String(password.Replace('-', '+').Replace('_', '/') + "=");
        }
        catch (FormatException)
        {
            throw new NativeRoutingException("format");
        }
        // Re-encoding and comparing rejects strings whose last character carries non-zero unused
        // bits, so each secret has only one accepted spelling.
        if (secret.Length != 32 || Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_') != password)
            throw new NativeRoutingException("format");
        var proxy = new WebProxy(new Uri($"socks5://127.0.0.1:{port}"))
        {
            Credentials = new NetworkCredential("native", password),
            BypassProxyOnLocal = false,
        };
        return new(null, proxy, true);
    }

    public override string ToString() => "NativeVia(redacted)";
}
