using System.Security.Cryptography;
using System.Text.Json;

namespace CymeTo.Windows;

/// <summary>
/// The user's saved Preferences: JSON protected with DPAPI for the current Windows user in
/// %LocalAppData%\BraleLio\preferences.dat. An ephemeral state (--preview, --welcome-preview) starts
/// from defaults and lives in memory only: nothing is read or written.
/// </summary>
public sealed class LocalState
{
    private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraleLio", "preferences.dat");
    public Preferences Value { get; private set; } = new();
    public bool Ephemeral { get; }

    /// <summary>
    /// A missing file gives the defaults; a file that can't be read, unprotected or parsed throws
    /// (IOException, UnauthorizedAccessException, CryptographicException, JsonException) and is
    /// left as it is, so App reports it instead of overwriting the user's data.
    /// </summary>
    public LocalState(bool ephemeral)
    {
        Ephemeral = ephemeral;
        if (ephemeral || !File.Exists(path)) return;
        var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        Value = JsonSerializer.Deserialize<Preferences>(json) ?? throw new JsonException("preferences.null");
    }

    /// <summary>
    /// Value changes only after the file was replaced, so a failed save (the exception reaches the
    /// caller) leaves memory and disk agreeing on the previous settings.
    /// </summary>
    public void Save(Preferences next)
    {
        if (!Ephemeral)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(next), null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, true);
        }
        Value = next;
    }
}
