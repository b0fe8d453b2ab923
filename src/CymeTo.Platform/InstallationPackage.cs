using System.Text.Json;

namespace CymeTo.Platform;

/// <summary>
/// package-manifest.json, written beside Setup when the Windows package is built and kept as the
/// installed copy: {"rid":"win-x64","files":[{"path":"BraleLio.Service.exe","sha256":"&lt;64 hex&gt;"},
/// {"path":"Core/xray.exe","sha256":"&lt;64 hex&gt;"}]}. Paths are relative to the package folder with
/// '/' separators; rid is win-x64, win-arm64 or win-x86.
/// </summary>
public sealed record InstallationPackage(string rid, IReadOnlyList<InstallationPackage.Entry> files)
{
    public sealed record Entry(string path, string sha256);

    /// <summary>
    /// A source package must also list the service and the Wintun driver that Setup registers and
    /// re-verifies after the copy; the installed copy was written only after such a package passed.
    /// </summary>
    public static InstallationPackage Parse(string json, bool sourcePackage)
    {
        var package = JsonSerializer.Deserialize<InstallationPackage>(json) ?? throw new InvalidDataException("installer.manifest");
        if (package.rid is not ("win-x64" or "win-arm64" or "win-x86") || package.files is not { Count: > 0 } ||
            package.files.Any(entry => entry?.path is null || entry.sha256 is null || entry.sha256.Length != 64 || !entry.sha256.All(char.IsAsciiHexDigit)))
            throw new InvalidDataException("installer.manifest");
        var files = package.files.Select(entry => entry with { path = InstallationPathPolicy.PayloadName(entry.path) }).ToArray();
        if (sourcePackage && !new[] { "BraleLio.Service.exe", "Core/wintun.dll" }.All(required => files.Any(entry => entry.path.Equals(required, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("installer.manifest-incomplete");
        return package with { files = files };
    }
}
