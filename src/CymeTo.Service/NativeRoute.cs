/*
 * Picks the name of the network adapter for outbound traffic. It lists the IPv4-capable adapters,
 * asks Windows for the best interface toward a fixed public IPv4 address, and reads the IPv4
 * forwarding table. WindowsNetworkPolicy finds the conflicts, which are logged, and makes the
 * choice. Only the adapter name is returned.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using CymeTo.Core;

namespace CymeTo.Service;

internal static class NativeRoute
{
    [DllImport("iphlpapi.dll",ExactSpelling=true)]
    private static extern uint GetBestInterface(uint destination,out uint index);
    [DllImport("iphlpapi.dll",ExactSpelling=true)]
    private static extern uint GetIpForwardTable(
        nint table,ref uint size,[MarshalAs(UnmanagedType.Bool)]bool order);
    internal static string OutboundInterface(Action<string>? log=null)
    {
        var adapters=NativeInterfaces.GetAll()
            .Where(n=>n.Supports(NetworkInterfaceComponent.IPv4))
            .Select(n=>new WindowsNetworkPolicy.Adapter(
                (uint?)n.GetIPProperties().GetIPv4Properties()?.Index??0,n.Name,
                n.Description,n.NetworkInterfaceType,
                n.OperationalStatus==OperationalStatus.Up)).ToArray();
        // Address bytes in network order are packed into the uint the API expects. The return
        // status is ignored, and best goes to the policy as the preferred index.
        _=GetBestInterface(BitConverter.ToUInt32(
            IPAddress.Parse("1.1.1.1").GetAddressBytes()),out uint best);
        var routes=ReadRoutes();
        foreach (var conflict in WindowsNetworkPolicy.Conflicts(adapters, routes)) {
            // First throws if a conflict names an index that is not among the listed adapters.
            var adapter = adapters.First(x => x.Index == conflict.Index);
            log?.Invoke($"Conflicting route: interface index={adapter.Index}, " +
                $"type={adapter.Type}, prefix={(conflict.Default?0:1)}, " +
                $"metric={conflict.Metric}, preferred={adapter.Index==best}."); }
        var selected=WindowsNetworkPolicy.Select(adapters,routes,best); log?.Invoke(
           $"Outbound route: interface index={selected.Index}, type={selected.Type}; LAN-only virtual adapters are preserved.");
       return selected.Name;
    }
    private static WindowsNetworkPolicy.Route[] ReadRoutes()
    {
        // A first call with no buffer reports the needed size, and 122 (ERROR_INSUFFICIENT_BUFFER)
        // is the expected status.
        uint size=0; uint status=GetIpForwardTable(nint.Zero,ref size,false);
        for(int attempt=0;attempt<3;attempt++)
        {
            // The size must fit between 4 bytes and 4 MiB.
            if(status!=122||size<4||size>4194304u)
                throw new IOException("network.query-failed");
            uint reserved=size; nint table=Marshal.AllocHGlobal((int)reserved);
            try
            {
                status=GetIpForwardTable(table,ref size,false);
                // The table grew between calls. The loop retries with the new size, up to three
                // attempts in all, then fails.
                if(status==122)continue;
                // A size larger than the buffer allocated, or too small to hold a count, is
                // refused.
                if(status!=0 || size>reserved||size<4)
                    throw new IOException("network.query-failed");
                // Bytes are copied into managed memory before the finally frees the native buffer.
                byte[] bytes=new byte[size]; Marshal.Copy(table,bytes,0,bytes.Length);
                return WindowsNetworkPolicy.Parse(bytes);
            }finally{Marshal.FreeHGlobal(table);}
        }throw new IOException("network.query-failed");
    }
}
