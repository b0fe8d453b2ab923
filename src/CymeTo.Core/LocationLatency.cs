using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace CymeTo.Core;

/// <summary>Marks the mobile allowlist bypass profiles and measures the TCP connect time to a profile's server.</summary>
public static class LocationLatency
{
    public readonly record struct Endpoint(string Host, int Port);

    /// <summary>True when the profile's remarks begin with 📱.</summary>
    public static bool IsMobileBypass(Profile p) =>
        LocationPresentation.LeadingEmoji(Subscription.Text(p.Config, "remarks")).TrimEnd('\ufe0f') == "📱";

    /// <summary>
    /// The first peer of the first supported outbound; automatic and bypass profiles have none,
    /// since their server is not the one the user picks.
    /// </summary>
    public static Endpoint? Target(Profile p)
    {
        if (p.Automatic || IsMobileBypass(p) || p.Config["outbounds"] is not JsonArray outbounds ||
            outbounds.OfType<JsonObject>().FirstOrDefault(Subscription.Supported) is not { } outbound) return null;
        var peer = outbound["settings"]!["vnext"]![0]!.AsObject();
        return new(Subscription.Text(peer, "address"), peer["port"]!.GetValue<int>());
    }

    /// <summary>
    /// Milliseconds to open a TCP connection, bound to source when given (IPv4 preferred when not);
    /// null when the host does not resolve, refuses, or takes over five seconds.
    /// </summary>
    public static async Task<int?> MeasureAsync(Endpoint target, IPAddress? source, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            var addresses = IPAddress.TryParse(target.Host, out var literal) ? [literal] : await Dns.GetHostAddressesAsync(target.Host, limit.Token);
            var address = addresses.Where(a => source is null ? a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 : a.AddressFamily == source.AddressFamily)
                .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).FirstOrDefault();
            if (address is null) return null;
            using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (source is not null) socket.Bind(new IPEndPoint(source, 0));
            var started = Stopwatch.GetTimestamp();
            await socket.ConnectAsync(new IPEndPoint(address, target.Port), limit.Token);
            return (int)Math.Max(1, Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds));
        }
        catch (SocketException) { return null; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
    }
}
