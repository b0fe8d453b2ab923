using System.Runtime.InteropServices;

namespace CymeTo.Core;

/// <summary>
/// The names under which one configured program shows up in the core's process rules. The core
/// compares full paths exactly, so at connect time a configured path also yields its on-disk
/// spelling with links, junctions and substituted drives resolved, and its long-name form.
/// </summary>
public static class WindowsApplicationIdentity
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle file, char[] path, uint length, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern uint GetLongPathNameW(string path, char[] buffer, uint length);

    /// <summary>The other identities of each path (UserRouting.Apply drops repeats); none off Windows.</summary>
    public static Func<string, string[]> ForConnection()
    {
        if (!OperatingSystem.IsWindows()) return _ => [];
        return path => new[] { FinalPath(path), LongPath(path) }.Select(Canonical).OfType<string>().ToArray();
    }

    /// <summary>A program name or a full path as the core's process rule matches it.</summary>
    public static string Rule(string pathOrName) => UserRouting.ApplicationRule(pathOrName);

    // A missing or unreadable program has no other identity; the configured path still applies.
    private static string? FinalPath(string path)
    {
        try
        {
            using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buffer = new char[32768];
            // 0 is FILE_NAME_NORMALIZED with VOLUME_NAME_DOS: "\\?\C:\Dir\App.exe".
            uint length = GetFinalPathNameByHandleW(file, buffer, (uint)buffer.Length, 0);
            return length is > 0 and < 32768 ? new string(buffer, 0, (int)length) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? LongPath(string path)
    {
        var buffer = new char[32768];
        uint length = GetLongPathNameW(path.Replace('/', '\\'), buffer, (uint)buffer.Length);
        return length is > 0 and < 32768 ? new string(buffer, 0, (int)length) : null;
    }

    // Only a drive-letter path the routing rules accept is kept; a UNC or device path is dropped.
    private static string? Canonical(string? path)
    {
        if (path is null) return null;
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path[4..];
        try { return UserRouting.ApplicationPath(path); }
        catch (FormatException) { return null; }
    }
}
