using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CymeTo.Service;

/// <summary>
/// Picks the UDP targets the core traced and encodes and decodes the GetBestRoute2 buffers
/// (SOCKADDR_INET, MIB_IPFORWARD_ROW2).
/// </summary>
internal static class UdpRouteEvidence
{
    private static readonly Regex Address = new(@"(?<![\d.])(\d{1,3}(?:\.\d{1,3}){3})(?::\d{1,5})?(?![\d.])", RegexOptions.CultureInvariant);

    /// <summary>
    /// Up to 16 distinct public IPv4 addresses from the core's cymeto.udp trace lines, newest
    /// first. The tunnel's own and private addresses are not targets.
    /// </summary>
    internal static IEnumerable<IPAddress> Targets(string[] journalLines) => journalLines
        .Reverse()
        .Select(line => line.IndexOf("cymeto.udp ", StringComparison.Ordinal) is var at and >= 0 ? line[at..] : null)
        .Where(line => line is not null)
        .SelectMany(line => Address.Matches(line!).Select(match => IPAddress.TryParse(match.Groups[1].Value, out var value) ? value : null))
        .OfType<IPAddress>()
        .Where(NativePhysicalDns.Public)
        .Distinct()
        .Take(16)
        .ToArray();

    /// <summary>A 28-byte SOCKADDR_INET with port zero.</summary>
    internal static byte[] Sockaddr(IPAddress address)
    {
        var result = new byte[28];
        BinaryPrimitives.WriteUInt16LittleEndian(result, address.AddressFamily switch
        {
            AddressFamily.InterNetwork => 2,
            AddressFamily.InterNetworkV6 => 23,
            _ => throw new ArgumentException("udp.route-family", nameof(address))
        });
        address.GetAddressBytes().CopyTo(result, address.AddressFamily == AddressFamily.InterNetwork ? 4 : 8);
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(24), (uint)address.ScopeId);
        return result;
    }

    /// <summary>Formats a 104-byte MIB_IPFORWARD_ROW2: interface, destination prefix, next hop, metric, protocol and origin.</summary>
    internal static string Route(byte[] row)
    {
        if (row.Length != 104) throw new ArgumentException("udp.route-row", nameof(row));
        var index = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(8));
        var prefix = Read(row.AsSpan(12, 28));
        var nextHop = Read(row.AsSpan(44, 28));
        var metric = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(84));
        var protocol = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(88));
        var origin = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(100));
        return $"interface={index}; prefix={prefix}/{row[40]}; next-hop={nextHop}; metric={metric}; protocol={protocol}; origin={origin}";
    }

    private static string Read(ReadOnlySpan<byte> sockaddr) => BinaryPrimitives.ReadUInt16LittleEndian(sockaddr) switch
    {
        2 => new IPAddress(sockaddr.Slice(4, 4)).ToString(),
        23 => new IPAddress(sockaddr.Slice(8, 16)).ToString(),
        var family => "family-" + family
    };
}
