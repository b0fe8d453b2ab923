/*
 * Captures the Windows interface that carries the latency route, with its indices, public IPv6
 * addresses, DNS servers and an epoch string, and pins sockets to it. Capture finds the route and
 * picks the single up IPv4 interface with the route's index. It then filters that interface's
 * addresses and DNS servers and folds every tracked value into Epoch, so a later capture can be
 * compared by one string. Bind applies the captured indices and source addresses to a socket of
 * either family.
 */
namespace CymeTo.Service;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CymeTo.Core;

internal sealed record NativePhysicalSnapshot(
    string Identity,
    string Name,
    int IPv4Index,
    int IPv6Index,
    IPAddress IPv4Source,
    IReadOnlyList<IPAddress> IPv6Sources,
    IReadOnlyList<IPAddress> DnsServers,
    string Epoch)
{
    // IP_UNICAST_IF / IPV6_UNICAST_IF
    internal const SocketOptionName UnicastInterface = (SocketOptionName)31;

    internal static NativePhysicalSnapshot Capture()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw NativeProtectedAbi.Unavailable();
        }

        var route = WindowsLatencyRoute.Find();
        // Exactly one interface must match. None throws through the null check, and several throw
        // inside SingleOrDefault.
        var selected = NativeInterfaces.GetAll().SingleOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up &&
            n.Supports(NetworkInterfaceComponent.IPv4) &&
            n.GetIPProperties().GetIPv4Properties()?.Index == route.Index)
            ?? throw NativeProtectedAbi.Unavailable();
        var properties = selected.GetIPProperties();
        // A zero IPv6 index means Bind later refuses every IPv6 socket.
        var v6Index = selected.Supports(NetworkInterfaceComponent.IPv6)
            ? properties.GetIPv6Properties()?.Index ?? 0
            : 0;
        // Ordinal text order keeps captures stable, so the epoch and Bind's first IPv6 source
        // change only when the address set does.
        var ipv6 = properties.UnicastAddresses
            .Select(static a => a.Address)
            .Where(static a => a.AddressFamily == AddressFamily.InterNetworkV6 &&
                NativePhysicalDns.Public(a))
            .OrderBy(static a => a.ToString(), StringComparer.Ordinal)
            .ToArray();
        // Native C accepts at most eight. Selecting the most preferred alone
        // must never change which otherwise-valid servers the host may use.
        var dns = properties.DnsAddresses
            .Where(static a => !IPAddress.IsLoopback(a) &&
                !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any) &&
                !a.IsIPv6Multicast &&
                (a.AddressFamily != AddressFamily.InterNetwork ||
                    a.GetAddressBytes()[0] < 224))
            .Take(9)
            .ToArray();
        // Taking nine lets this check see more than eight and refuse instead of dropping some. The
        // route source must also be one of the interface's own addresses.
        if (dns.Length is < 1 or > 8 ||
            !properties.UnicastAddresses.Any(a => a.Address.Equals(route.Source)))
        {
            throw NativeProtectedAbi.Unavailable();
        }

        var identity = selected.Id;
        var name = selected.Name;
        // A change in identity, indices, route source, IPv6 addresses, DNS servers or sorted
        // gateways yields a new string. For example, a new gateway alone still changes the epoch.
        var epoch = string.Join('|', identity, route.Index, v6Index,
            route.Source, string.Join(',', ipv6), string.Join(',', dns),
            string.Join(',', properties.GatewayAddresses
                .Select(static a => a.Address.ToString()).Order(StringComparer.Ordinal)));
        return new NativePhysicalSnapshot(identity, name, route.Index, v6Index,
            route.Source, Array.AsReadOnly(ipv6), Array.AsReadOnly(dns), epoch);
    }

    internal void Bind(Socket socket, bool source)
    {
        if (!OperatingSystem.IsWindows() ||
            socket.SocketType is not (SocketType.Stream or SocketType.Dgram))
        {
            throw NativeProtectedAbi.Unavailable();
        }

        if (socket.AddressFamily == AddressFamily.InterNetwork)
        {
            if (IPv4Index is < 1 or > 16_777_215)
            {
                throw NativeProtectedAbi.Unavailable();
            }
            // IPv4 takes the index in network byte order, while the IPv6 option below takes it
            // unconverted.
            socket.SetSocketOption(SocketOptionLevel.IP,
                UnicastInterface,
                IPAddress.HostToNetworkOrder(IPv4Index));
            // Port zero fixes only the source address and leaves the port choice to the system.
            if (source)
            {
                socket.Bind(new IPEndPoint(IPv4Source, 0));
            }
        }
        else if (socket.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Dual-mode sockets are refused, so each socket here carries a single family.
            if (IPv6Index < 1 || IPv6Sources.Count < 1 || socket.DualMode)
            {
                throw NativeProtectedAbi.Unavailable();
            }
            socket.SetSocketOption(SocketOptionLevel.IPv6,
                UnicastInterface, IPv6Index);
            if (source)
            {
                socket.Bind(new IPEndPoint(IPv6Sources[0], 0));
            }
        }
        else
        {
            throw NativeProtectedAbi.Unavailable();
        }
    }

    public override string ToString() => "NativePhysicalSnapshot(redacted)";
}
