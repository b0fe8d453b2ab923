using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CymeTo.Service;

internal static class DiscordSocketDiagnostics
{
    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedUdpTable")]
    private static extern uint GetExtendedUdpTable(nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
    private static extern uint GetExtendedTcpTable(nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);

    private static readonly object Sync = new();
    private static DateTime next;
    private static string[] cached = Array.Empty<string>();

    /// <summary>
    /// Returns the raw Win32 status; with a zero pointer, the call only writes the needed buffer
    /// size into length.
    /// </summary>
    private static uint Read(nint ptr, ref uint length, bool tcp, uint family)
        => tcp ? GetExtendedTcpTable(ptr, ref length, false, family, 5, 0) : GetExtendedUdpTable(ptr, ref length, false, family, 1, 0);
}
