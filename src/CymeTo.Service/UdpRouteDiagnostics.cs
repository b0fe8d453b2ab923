/*
 * Builds text lines describing the route Windows would choose toward targets taken from a trace
 * history, comparing automatic selection with routes pinned to the tunnel address, the physical
 * source and the physical interface. Snapshot results are cached under a lock for ten seconds
 * unless forced. CaptureProbeRoutes reuses the same per-target query for probe addresses and
 * relabels the lines.
 */
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CymeTo.Core;

namespace CymeTo.Service;

internal static class UdpRouteDiagnostics
{
    static readonly object Sync = new();
    /// <summary>
    /// Last result and the earliest time a new query may run; next starts at default, so the first
    /// call always queries.
    /// </summary>
    static string[] cached = [];
    static DateTime next;

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    static extern uint GetBestRoute2(nint luid, uint index, [In] byte[]? source, [In] byte[] destination, uint options, [Out] byte[] route, [Out] byte[] bestSource);

    public static string[] Snapshot(string[] history, bool force = false)
    {
        lock (Sync)
        {
            if (!force && DateTime.UtcNow < next) return cached;
            // A forced call also refreshes the cache and pushes the ten-second window forward.
            next = DateTime.UtcNow.AddSeconds(10);
            var lines = new List<string> { $"udp.route snapshot={DateTimeOffset.UtcNow:O}; ipv4-only; prediction-not-capture; targets-from-trace; limit=16" };
            try
            {
                var tun = NativeInterfaces.GetAll().FirstOrDefault(n => n.Name == WindowsRuntime.Adapter);
                lines.Add($"udp.route tun-present={tun is not null}; tun-index={tun?.GetIPProperties().GetIPv4Properties()?.Index ?? 0}");
                var physical = WindowsLatencyRoute.Find();
                lines.Add($"udp.route physical-interface={physical.Index}; physical-source={physical.Source}; tun-source={WindowsRuntime.Address}");
                foreach (var target in UdpRouteEvidence.Targets(history))
                {
                    Query("automatic", 0, null, target, lines);
                    Query("tun-source", 0, IPAddress.Parse(WindowsRuntime.Address), target, lines);
                    Query("physical-source", 0, physical.Source, target, lines);
                    Query("physical-interface", (uint)physical.Index, physical.Source, target, lines);
                }
            }
            catch (Exception exception) when (exception is IOException or NetworkInformationException or SocketException) { lines.Add("udp.route unavailable type=" + exception.GetType().Name); }
            return cached = lines.ToArray();
        }
    }

    static void Query(string mode, uint index, IPAddress? source, IPAddress target, List<string> lines)
    {
        var route = new byte[104]; var best = new byte[28];
        // Zero from GetBestRoute2 means success and the route buffer is decoded; any other status
        // is written as its win32 code.
        var win32 = GetBestRoute2(0, index, source is null ? null : UdpRouteEvidence.Sockaddr(source), UdpRouteEvidence.Sockaddr(target), 0, route, best);
        lines.Add($"udp.route target={target}; mode={mode}; " + (win32 == 0 ? UdpRouteEvidence.Route(route) : $"win32={win32}"));
    }

    internal static string[] CaptureProbeRoutes(IPAddress[] addresses)
    {
        var lines = new List<string>();
        // Only distinct IPv4 addresses are used, and at most the first two, giving up to four
        // lines.
        foreach (var target in addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().Take(2))
        {
            Query("probe-automatic", 0, null, target, lines);
            Query("probe-tun-source", 0, IPAddress.Parse(WindowsRuntime.Address), target, lines);
        }
        // Query always writes the udp.route prefix, so it is swapped here; the ordinal replace
        // changes every occurrence in a line.
        return lines.Select(line => line.Replace("udp.route ", "tcp.capture-route ", StringComparison.Ordinal)).ToArray();
    }
}
