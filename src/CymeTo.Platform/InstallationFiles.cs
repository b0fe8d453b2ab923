using System.Security.Cryptography;

namespace CymeTo.Platform;

/// <summary>Copies the verified payload into the protected install folder and re-checks it there.</summary>
public static class InstallationFiles
{
    /// <summary>
    /// Each file is copied beside its target, hashed again as written, given the owner's protected
    /// ACL and only then moved over the old copy, so a damaged or swapped source never replaces it.
    /// The files are copied only for the account the folders were claimed for.
    /// </summary>
    public static void Copy(InstallationAuthority authority, string ownerSid, IEnumerable<(string path, string sha256)> files)
    {
        authority.RequireOwner(ownerSid);
        // The names are InstallationPackage.Parse's, already checked by InstallationPathPolicy.
        foreach (var (name, sha256) in files)
        {
            string source = Path.Combine(authority.Source, name), target = Path.Combine(authority.Destination, name), staged = target + ".new";
            for (var folder = Path.GetDirectoryName(target)!; !folder.Equals(authority.Destination, StringComparison.OrdinalIgnoreCase); folder = Path.GetDirectoryName(folder)!)
                InstallationAuthority.RejectLink(new DirectoryInfo(folder));
            if (!Directory.Exists(Path.GetDirectoryName(target))) authority.ProtectDirectory(Path.GetDirectoryName(target)!);
            InstallationAuthority.RejectLink(new FileInfo(source)); InstallationAuthority.RejectLink(new FileInfo(staged));
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
            { input.CopyTo(output); output.Flush(true); }
            Verify(staged, sha256, name);
            authority.ProtectFile(staged);
            InstallationAuthority.RejectLink(new FileInfo(target));
            File.Move(staged, target, true);
        }
    }

    /// <summary>Start-only mode: the installed files are hashed in place against the installed manifest.</summary>
    public static void VerifyInstalled(InstallationAuthority authority, IEnumerable<(string path, string sha256)> files)
    {
        foreach (var (name, sha256) in files) Verify(Path.Combine(authority.Destination, name), sha256, name);
    }

    internal static void Verify(string path, string sha256, string name)
    {
        InstallationAuthority.RejectLink(new FileInfo(path));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Damaged installation: " + name);
    }
}
