using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using CymeTo.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace CymeTo.Service;

/// <summary>
/// The IP-capable interfaces Windows reports. Records without an IPv4 or IPv6 index (non-IP
/// records, among them stale aliases of the tunnel adapter) and repeats of one interface are left
/// out.
/// </summary>
internal static class NativeInterfaces
{
    internal sealed record Inventory(NetworkInterface[] Adapters, int NonIpRecords, int StaleCymeToRecords);

    internal static IEnumerable<NetworkInterface> GetAll() => Snapshot().Adapters;

    internal static Inventory Snapshot()
    {
        var adapters = new List<NetworkInterface>();
        var seen = new HashSet<(int Family, int Index)>();
        int nonIp = 0, stale = 0;
        try
        {
            foreach (var candidate in NetworkInterface.GetAllNetworkInterfaces())
            {
                var properties = candidate.GetIPProperties();
                var ipv4 = candidate.Supports(NetworkInterfaceComponent.IPv4) ? properties.GetIPv4Properties()?.Index ?? 0 : 0;
                var ipv6 = candidate.Supports(NetworkInterfaceComponent.IPv6) ? properties.GetIPv6Properties()?.Index ?? 0 : 0;
                switch (DiscordStartupSummary.InterfaceDisposition(ipv4, ipv6, seen))
                {
                    case "include": adapters.Add(candidate); break;
                    case "non-ip":
                        nonIp++;
                        if (candidate.Name.Equals(WindowsRuntime.Adapter, StringComparison.OrdinalIgnoreCase)) stale++;
                        break;
                }
            }
        }
        catch (NetworkInformationException) { throw new IOException("network.query-failed"); }
        return new([.. adapters], nonIp, stale);
    }
}

/// <summary>
/// Finds and uninstalls the PnP device of the tunnel adapter. It acts only on the device whose
/// NetCfgInstanceId is the expected GUID, which Tunnel derives from the alias (MD5 of its UTF-8 name).
/// </summary>
internal static class NativeAdapter
{
    private static readonly Guid NetClass = new("4d36e972-e325-11ce-bfc1-08002be10318");

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo { public int Size; public Guid ClassGuid; public uint DevInst; public nuint Reserved; }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, nint enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(nint set, ref DeviceInfo info, StringBuilder id, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiOpenDevRegKey(nint set, ref DeviceInfo info, uint scope, uint profile, uint keyType, int access);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint devInst, string id, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Query_And_Remove_SubTreeW(uint devInst, out int vetoType, StringBuilder? vetoName, int length, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Uninstall_DevNode(uint devInst, uint flags);

    internal static string? FindInstanceId(string alias, Guid expected)
    {
        // No DIGCF_PRESENT: a device left behind without its interface is found as well.
        var netClass = NetClass;
        var set = SetupDiGetClassDevsW(ref netClass, 0, 0, 0);
        if (set == -1) throw new Win32Exception();
        try
        {
            var info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                if (Identity(set, ref info) != expected) continue;
                var id = new StringBuilder(512);
                if (!SetupDiGetDeviceInstanceIdW(set, ref info, id, id.Capacity, out _)) throw new Win32Exception();
                return id.ToString();
            }
            // 259 is ERROR_NO_MORE_ITEMS, the normal end of the enumeration.
            if (Marshal.GetLastWin32Error() is not 259) throw new Win32Exception();
            return null;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    internal static void Remove(string instanceId, Guid expected)
    {
        // The device is looked up again so only the one that still carries the expected identity
        // is removed; a vanished device needs nothing.
        var netClass = NetClass;
        var set = SetupDiGetClassDevsW(ref netClass, 0, 0, 0);
        if (set == -1) throw new Win32Exception();
        try
        {
            var info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
            var found = false;
            for (uint index = 0; !found && SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                var id = new StringBuilder(512);
                found = SetupDiGetDeviceInstanceIdW(set, ref info, id, id.Capacity, out _) &&
                    id.ToString().Equals(instanceId, StringComparison.OrdinalIgnoreCase);
            }
            if (!found) return;
            if (Identity(set, ref info) != expected) throw new IOException("network.adapter-identity");
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // CM_LOCATE_DEVNODE_PHANTOM (1) also finds a device that is no longer present.
        if (CM_Locate_DevNodeW(out var node, instanceId, 1) != 0) return;
        if (CM_Locate_DevNodeW(out var live, instanceId, 0) == 0)
        {
            var veto = new StringBuilder(260);
            // CM_REMOVE_NO_RESTART: a device that can only go at a restart is reported, not queued.
            var removed = CM_Query_And_Remove_SubTreeW(live, out _, veto, veto.Capacity, 2);
            // 0x17 is CR_REMOVE_VETOED: another component holds the device.
            if (removed == 0x17) throw new IOException("network.adapter-removal-vetoed");
            if (removed != 0) throw new IOException("network.restart-required");
        }
        var uninstalled = CM_Uninstall_DevNode(node, 0);
        // 0x0D is CR_NO_SUCH_DEVNODE: the device is already gone.
        if (uninstalled is not (0 or 0x0D)) throw new IOException("network.restart-required");
    }

    /// <summary>NetCfgInstanceId of the device's driver key, or null when it has none.</summary>
    private static Guid? Identity(nint set, ref DeviceInfo info)
    {
        // DICS_FLAG_GLOBAL, DIREG_DRV, KEY_READ.
        var key = SetupDiOpenDevRegKey(set, ref info, 1, 0, 2, 0x20019);
        if (key == -1) return null;
        using var registry = RegistryKey.FromHandle(new SafeRegistryHandle(key, true));
        return Guid.TryParse(registry.GetValue("NetCfgInstanceId") as string, out var id) ? id : null;
    }
}
