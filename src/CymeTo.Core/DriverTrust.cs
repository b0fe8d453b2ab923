/*
 * Checks a native driver file against a fixed SHA-256 digest for its runtime identifier, and reads
 * a small JSON trust report into a usable flag plus a diagnostic string. An unknown runtime
 * identifier or a hash mismatch throws InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace CymeTo.Core;
public static class DriverTrust
{
    public static string Digest(string rid) => rid switch { "win-x64" => "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce", "win-arm64" => "f7ba89005544be9d85231a9e0d5f23b2d15b3311667e2dad0debd344918a3f80", "win-x86" => "d694fa46ab4cfebcb2632d094c7aa97278eef2f8052438621766d863ae98a931", _ => throw new InvalidDataException("driver.architecture-unsupported") };
    /// <summary>
    /// Hashes the whole file as a stream; the comparison ignores case because Convert.ToHexString
    /// produces uppercase hex.
    /// </summary>
    public static void VerifyBytes(string path, string rid) { using var stream = File.OpenRead(path); if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(Digest(rid), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("driver.bytes-mismatch"); }
    public static (bool Usable, string Diagnostic) Parse(string json)
    {
        // A report over 2048 chars, a status outside 0..6, or a missing status or kind property
        // throws; any kind value not listed is reported as Unknown.
        if (json.Length > 2048) throw new InvalidDataException("driver.report-too-large"); using var document = JsonDocument.Parse(json); var status = document.RootElement.GetProperty("status").GetInt32(); if (status is < 0 or > 6) throw new InvalidDataException("driver.status-invalid"); var kind = document.RootElement.GetProperty("kind").GetString(); var safe = kind is "Authenticode" or "Catalog" or "None" ? kind : "Unknown";
        // Only status 0 counts as usable.
        return (status == 0, $"driver.trust; status={status}; kind={safe}; bytes=pinned");
    }
}
