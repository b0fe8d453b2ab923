using System.Security.AccessControl;
using System.Security.Principal;
using CymeTo.Core;

namespace CymeTo.Platform;

/// <summary>
/// Holds the install folder and the service's state folder for one Setup operation: it refuses a
/// state folder claimed for another account, protects and claims both folders, and keeps the
/// trace, the installed manifest and the installation marker.
/// </summary>
public sealed class InstallationAuthority : IDisposable
{
    public const string ClaimName = "owner.sid", ManifestName = "package-manifest.json", MarkerName = ".cymeto-installed";
    static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null), Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    readonly SecurityIdentifier owner;
    internal string Source { get; }
    internal string Destination { get; }
    internal string State { get; }
    /// <summary>The state folder is claimed for this owner and the install folder holds this application.</summary>
    public bool Owned { get; }
    /// <summary>No service is registered although an earlier installation left its claim or marker behind.</summary>
    public bool RecoversMissingPayload { get; }

    public InstallationAuthority(string source, string destination, string state, string ownerSid, bool serviceMissing)
    {
        (Source, Destination, State) = (Path.GetFullPath(source), Path.GetFullPath(destination), Path.GetFullPath(state));
        owner = new SecurityIdentifier(ownerSid);
        string claimPath = Path.Combine(State, ClaimName);
        var claim = File.Exists(claimPath) ? new SecurityIdentifier(File.ReadAllText(claimPath).Trim()) : null;
        if (claim is not null && claim != owner) throw new UnauthorizedAccessException("installer.owner-mismatch");
        bool marked = File.Exists(Path.Combine(Destination, MarkerName));
        Owned = claim is not null && marked;
        RecoversMissingPayload = serviceMissing && (claim is not null || marked);
    }

    internal void RequireOwner(string ownerSid)
    {
        if (new SecurityIdentifier(ownerSid) != owner) throw new UnauthorizedAccessException("installer.owner-mismatch");
    }

    /// <summary>
    /// Owner Administrators, inheritance from ProgramFiles/ProgramData broken, full control for
    /// SYSTEM and Administrators and read only for the owning user: what the service's
    /// NativeProtectedFiles accepts for the state folder, Core\ and each payload file.
    /// </summary>
    internal T Secure<T>(T security, bool container) where T : FileSystemSecurity
    {
        var inherit = container ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
        security.SetOwner(Administrators);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize, inherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    internal void ProtectDirectory(string path)
    {
        var directory = new DirectoryInfo(path);
        RejectLink(directory);
        if (directory.Exists) directory.SetAccessControl(Secure(new DirectorySecurity(), true));
        else directory.Create(Secure(new DirectorySecurity(), true));
    }

    internal void ProtectFile(string path)
    {
        var file = new FileInfo(path);
        RejectLink(file);
        file.SetAccessControl(Secure(new FileSecurity(), false));
    }

    internal static void RejectLink(FileSystemInfo item)
    {
        item.Refresh();
        if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked installation paths are not supported.");
    }

    /// <summary>
    /// Protects the state folder, the install folder and Core\, then records the owner in a protected
    /// owner.sid (the service's pipe ACL and authorization read it; a file left in a state folder a
    /// user created keeps its own ACL otherwise) and marks the installation.
    /// </summary>
    public void ProtectAndClaim(string ownerSid)
    {
        RequireOwner(ownerSid);
        ProtectDirectory(State);
        ProtectDirectory(Destination);
        ProtectDirectory(Path.Combine(Destination, "Core"));
        string claim = Path.Combine(State, ClaimName), marker = Path.Combine(Destination, MarkerName);
        RejectLink(new FileInfo(claim)); RejectLink(new FileInfo(marker));
        File.WriteAllText(claim, owner.Value); ProtectFile(claim);
        File.WriteAllBytes(marker, []);
    }

    public void WriteTrace(IEnumerable<string> records) => InstallerTrace.Write(Path.Combine(Destination, InstallerTrace.FileName), records);

    /// <summary>Keeps the verified package manifest in the install folder; --start verifies the installed files against it.</summary>
    public void WriteManifest(string manifestText)
    {
        string path = Path.Combine(Destination, ManifestName);
        RejectLink(new FileInfo(path));
        File.WriteAllText(path, manifestText);
    }

    public string ReadInstalledManifest()
    {
        string path = Path.Combine(Destination, ManifestName);
        RejectLink(new FileInfo(path));
        return File.ReadAllText(path);
    }

    /// <summary>Setup disposes the authority after each run; it holds no handle to release.</summary>
    public void Dispose() { }
}
