namespace CymeTo.Platform;

/// <summary>Names of payload files as the package manifest lists them.</summary>
public static class InstallationPathPolicy
{
    /// <summary>
    /// The relative '/'-separated name of a payload file ("Core\xray.exe" gives "Core/xray.exe").
    /// A rooted path, a drive or stream colon, an empty, "." or ".." segment, or a segment that
    /// Windows would trim (trailing dot or space) could leave the package folder, so each is refused.
    /// </summary>
    public static string PayloadName(string path)
    {
        var name = path.Replace('\\', '/');
        if (name.Length is 0 or > 260 || Path.IsPathRooted(path) || name.Any(c => char.IsControl(c) || c is ':' or '*' or '?' or '"' or '<' or '>' or '|') ||
            name.Split('/').Any(segment => segment is "" or "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')))
            throw new InvalidDataException("installer.payload-path");
        return name;
    }
}
