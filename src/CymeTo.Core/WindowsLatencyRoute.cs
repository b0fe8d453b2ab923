using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CymeTo.Core;

/// <summary>
/// The physical IPv4 uplink Windows uses for internet traffic, the tunnel's own routes left aside,
/// so latency probes and route epochs stay on it while the VPN is up. Windows only.
/// </summary>
public static class WindowsLatencyRoute
{
    public readonly record struct Route(int Index, IPAddress Source);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetBestInterface(uint destination, out uint index);
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetIpForwardTable(nint table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order);

    /// <summary>Throws IOException (no uplink, conflicting tunnel, unreadable table) or NetworkInformationException.</summary>
    public static Route Find()
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties() is not null).ToArray();
        var adapters = interfaces.Select(n => new WindowsNetworkPolicy.Adapter((uint)n.GetIPProperties().GetIPv4Properties()!.Index,
            n.Name, n.Description, n.NetworkInterfaceType, n.OperationalStatus == OperationalStatus.Up)).ToArray();
        // Windows' own choice is only a preference: while the tunnel is up it names the tunnel,
        // which Select never picks.
        uint best = GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes()), out uint index) == 0 ? index : 0;
        var selected = WindowsNetworkPolicy.Select(adapters, ReadRoutes(), best);
        var uplink = interfaces.First(n => n.GetIPProperties().GetIPv4Properties()!.Index == selected.Index);
        var source = uplink.GetIPProperties().UnicastAddresses
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.GetAddressBytes().AsSpan(0, 2).SequenceEqual(new byte[] { 169, 254 }) &&
                a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
            .Select(a => a.Address).FirstOrDefault() ?? throw new IOException("network.no-uplink");
        return new((int)selected.Index, source);
    }

    private static WindowsNetworkPolicy.Route[] ReadRoutes()
    {
        uint size = 0, status = GetIpForwardTable(nint.Zero, ref size, false);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // 122 is ERROR_INSUFFICIENT_BUFFER, the answer to the size probe; a table that grew
            // in between is asked for again.
            if (status != 122 || size < 4 || size > 4194304u) throw new IOException("network.query-failed");
            uint reserved = size; nint table = Marshal.AllocHGlobal((int)reserved);
            try
            {
                status = GetIpForwardTable(table, ref size, false);
                if (status == 122) continue;
                if (status != 0 || size > reserved || size < 4) throw new IOException("network.query-failed");
                var bytes = new byte[size]; Marshal.Copy(table, bytes, 0, bytes.Length);
                return WindowsNetworkPolicy.Parse(bytes);
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        throw new IOException("network.query-failed");
    }
}
