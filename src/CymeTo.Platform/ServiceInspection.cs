using System.ComponentModel;
using System.Runtime.InteropServices;
using CymeTo.Core;

namespace CymeTo.Platform;

/// <summary>What the service manager holds for the BraleLio service.</summary>
public static class ServiceInspection
{
    const string ServiceName = "BraleLio";
    const uint ManagerConnect = 0x0001, QueryConfig = 0x0001, QueryStatus = 0x0004, StatusProcessInfo = 0;
    const int ServiceDoesNotExist = 1060;
    const uint StateStopped = 1;
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true)] static extern bool QueryServiceConfig(nint service, nint buffer, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatusEx(nint service, uint level, byte[] buffer, int size, out int needed);
    [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(nint handle);

    [StructLayout(LayoutKind.Sequential)]
    struct ServiceConfig { public uint Type, Start, ErrorControl; public nint BinaryPath, LoadOrderGroup; public uint TagId; public nint Dependencies, StartName, DisplayName; }

    /// <summary>Runs query on the opened service; throws Win32Exception when the manager or the service can't be opened.</summary>
    static T Query<T>(uint access, Func<nint, T> query)
    {
        nint manager = OpenSCManager(null, null, ManagerConnect);
        if (manager == 0) throw new Win32Exception();
        try
        {
            nint service = OpenService(manager, ServiceName, access);
            if (service == 0) throw new Win32Exception();
            try { return query(service); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>The command line exactly as the service manager stores it, or null when there is no such service.</summary>
    public static string? ReadBinaryPath()
    {
        try
        {
            return Query(QueryConfig, service =>
            {
                QueryServiceConfig(service, 0, 0, out var needed);
                nint buffer = Marshal.AllocHGlobal(Math.Max(needed, Marshal.SizeOf<ServiceConfig>()));
                try
                {
                    if (!QueryServiceConfig(service, buffer, Math.Max(needed, Marshal.SizeOf<ServiceConfig>()), out _)) throw new Win32Exception();
                    return Marshal.PtrToStringUni(Marshal.PtrToStructure<ServiceConfig>(buffer).BinaryPath);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            });
        }
        catch (Win32Exception problem) when (problem.NativeErrorCode == ServiceDoesNotExist) { return null; }
    }

    static ServiceSnapshot Snapshot() => Query(QueryStatus, service =>
    {
        // SERVICE_STATUS_PROCESS is 36 bytes, the layout ServiceSnapshot reads.
        var bytes = new byte[36];
        if (!QueryServiceStatusEx(service, StatusProcessInfo, bytes, bytes.Length, out _)) throw new Win32Exception();
        return ServiceSnapshot.Parse(bytes);
    });

    /// <summary>One diagnostic line for logs and the failure box; never throws.</summary>
    public static string Diagnostic()
    {
        try { return Snapshot().Diagnostic; }
        catch (Win32Exception problem) when (problem.NativeErrorCode == ServiceDoesNotExist) { return "service.scm; state=NotInstalled"; }
        catch (Exception problem) { return $"service.scm; state=unavailable; error={problem.GetType().Name}; hresult=0x{problem.HResult:X8}"; }
    }

    /// <summary>
    /// The reply a client makes when the service did not answer: NotInstalled when the service
    /// manager has no BraleLio service, ServiceStopped when it is stopped, NotResponding when it is
    /// in any other state or its state can't be read.
    /// </summary>
    public static ControlReply UnavailableReply()
    {
        string phase;
        try { phase = Snapshot().State == StateStopped ? "ServiceStopped" : "NotResponding"; }
        catch (Win32Exception problem) { phase = problem.NativeErrorCode == ServiceDoesNotExist ? "NotInstalled" : "NotResponding"; }
        return new(1, false, phase, null, null, null, null, null, null, null, false, null, null, null, null);
    }
}
