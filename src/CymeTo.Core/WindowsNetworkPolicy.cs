/*
 * Decides which network adapter can carry outbound traffic on Windows by reading a raw route table
 * and classifying adapters. Parse turns the table bytes into Route records, Conflicts finds routes
 * on other overlay adapters that would capture Internet traffic, and Select uses both to pick the
 * uplink. Each failure is raised as an IOException with a short key as its message.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;

namespace CymeTo.Core;

public static class WindowsNetworkPolicy
{
    public static bool IsOwned(Adapter a)
        => a.Name.Equals(WindowsRuntime.Adapter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The owned adapter's own name is in this list, so IsOverlay is also true for it, and Select
    /// never picks it.
    /// </summary>
    public static bool IsOverlay(Adapter a)
        => a.Type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel ||
           new[] { WindowsRuntime.Adapter, "Wintun", "Xray", "Happ", "WireGuard", "Tailscale", "Radmin",
                   "TAP-Windows", "ZeroTier", "Hamachi" }
               .Any(name => a.Name.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                            a.Description.Contains(name, StringComparison.OrdinalIgnoreCase));

    public static Route[] Parse(ReadOnlySpan<byte> table)
    {
        if (table.Length < 4) throw new IOException("network.query-failed");
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(table);
        // The header is a 4-byte count followed by 56-byte rows, so count 2 needs at least 116
        // bytes. The count cap is checked first, and it keeps the size product small.
        if (count > 65536 || 4UL + count * 56 > (ulong)table.Length)
            throw new IOException("network.query-failed");
        var routes = new List<Route>();
        for (int i = 0; i < (int)count; i++)
        {
            var row = table.Slice(4 + i * 56, 56);
            uint index = BinaryPrimitives.ReadUInt32LittleEndian(row[16..]);
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(row[20..]);
            // Rows with interface index 0 are dropped. Only rows whose type field is 3 or 4 are
            // kept.
            if (index != 0 && (type == 3 || type == 4))
                routes.Add(new(index,
                               BinaryPrimitives.ReadUInt32LittleEndian(row),
                               BinaryPrimitives.ReadUInt32LittleEndian(row[4..]),
                               BinaryPrimitives.ReadUInt32LittleEndian(row[36..])));
        }
        return routes.ToArray();
    }

    public static Route[] Conflicts(Adapter[] adapters, Route[] routes)
    {
        var physical = adapters.Where(a => a.Up && !IsOverlay(a)).Select(a => a.Index).ToHashSet();
        // If no physical adapter has a default route, this becomes uint.MaxValue, so any foreign
        // default route counts as a conflict.
        uint bestDefault = routes.Where(r => physical.Contains(r.Index) && r.Default)
            .Select(r => r.Metric).DefaultIfEmpty(uint.MaxValue).Min();
        var foreign = adapters.Where(a => a.Up && !IsOwned(a) && IsOverlay(a)).Select(a => a.Index).ToHashSet();
        // Split routes always conflict. A foreign default route conflicts only if its metric is at
        // most the best physical one: metric 30 against 25 passes, but 25 conflicts.
        return routes.Where(r => foreign.Contains(r.Index) && r.CapturesInternet &&
                                 (!r.Default || r.Metric <= bestDefault)).ToArray();
    }

    public static Adapter Select(Adapter[] adapters, Route[] routes, uint preferred)
    {
        if (Conflicts(adapters, routes).Length != 0) throw new IOException("network.tun-conflict");
        var candidates = adapters.Where(a => a.Up && !IsOverlay(a) && routes.Any(r => r.Index == a.Index && r.Default)).ToArray();
        // The preferred index wins if it is a candidate. Otherwise the lowest default-route metric
        // wins, and ties go to the lower index.
        return candidates.FirstOrDefault(a => a.Index == preferred) ??
            candidates.OrderBy(a => routes.Where(r => r.Index == a.Index && r.Default).Min(r => r.Metric))
                .ThenBy(a => a.Index).FirstOrDefault() ?? throw new IOException("network.no-uplink");
    }

    public sealed record Adapter(uint Index, string Name, string Description,
        NetworkInterfaceType Type, bool Up);
    public sealed record Route(uint Index, uint Destination, uint Mask, uint Metric)
    { public bool Default => Destination == 0 && Mask == 0;
      /// <summary>
      /// Besides 0/0, a route with Mask 128 and Destination 0 or 128 also counts as capturing.
      /// </summary>
      public bool CapturesInternet => Default || (Mask == 128 && (Destination == 0 || Destination == 128)); }
}
