/*
 * Checks a JSON release feed and downloads a signed Windows installer. CheckAsync fetches a feed
 * of at most 64 KiB, and Parse reduces it to one UpdateOffer for the caller's runtime id.
 * ValidateAsset then pins the asset's URL, size and digest and checks a publisher signature over
 * them. DownloadAsync does that validation before any request, follows redirects by hand, and
 * renames the file into place only after the hash matches. OpenVerifiedInstaller checks the file
 * again and hands back the open stream, so the checked bytes are the ones the caller reads.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

/// <summary>Version + notes feed with publisher-signed installer download, SHA-256/size verification and atomic publish.</summary>
public sealed partial class AppUpdates : IDisposable
{
    public const string Feed = "https://example-owner.example/cymeto-vpn/updates/windows-testing.json";
    /// <summary>
    /// Upper size limit of 300 MiB for any installer; ValidateAsset rejects an asset that declares
    /// more.
    /// </summary>
    public const long MaximumSize = 300L * 1024 * 1024;

    // Public key only (base64 SPKI DER); no account key, release credential or password. The offline private key never ships.
    private const string PublisherKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtrAwWwfbMv+3D28Bt06M0n8Nm1WNceTPrG+GYLdcALJbiCCFhVkIQlczhtE+LEyNetUJ7QMgFh6P9qq6o/aQ2Q==";

    private readonly HttpClient http;

    public AppUpdates(HttpMessageHandler? handler = null)
    {
        // Redirects are turned off so DownloadAsync can check each hop's host itself. The client
        // timeout is infinite because each call sets its own linked deadline.
        http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CymeToVPN-Updates/1");
    }

    /// <summary>
    /// Returns the sign of left against right and throws FormatException for anything but strict
    /// x.y.z or x.y.z-preview.n, with no leading zeros and at most six digits per part. A missing
    /// preview number becomes int.MaxValue, so a release sorts after its previews: 1.2.0-preview.3
    /// against 1.2.0 compares 3 with MaxValue and gives -1.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        static int[] Parts(string value)
        {
            var match = Regex.Match(value, "^(0|[1-9]\\d{0,5})\\.(0|[1-9]\\d{0,5})\\.(0|[1-9]\\d{0,5})(?:-preview\\.(0|[1-9]\\d{0,5}))?$", RegexOptions.CultureInvariant);
            if (!match.Success) throw new FormatException("update.version");
            return [int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : int.MaxValue];
        }
        var a = Parts(left);
        var b = Parts(right);
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        return 0;
    }

    public static bool SupportsUpdates(string currentVersion)
    {
        // Comparing the version with itself only runs the format check.
        try { _ = CompareVersions(currentVersion, currentVersion); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Returns true when the offer is strictly newer, or equal when allowSameVersion is set. A
    /// malformed version on either side gives false rather than an exception.
    /// </summary>
    public static bool OfferIsAvailable(string offerVersion, string currentVersion, bool allowSameVersion)
    {
        try
        {
            var comparison = CompareVersions(offerVersion, currentVersion);
            return comparison > 0 || (allowSameVersion && comparison == 0);
        }
        catch (FormatException) { return false; }
    }

    public static void ValidateAsset(UpdateAsset asset, string version)
    {
        _ = CompareVersions(version, version);
        // Only lowercase hex passes here, while the download and file checks compare digests
        // without regard to case.
        if (asset.Rid is not ("win-x64" or "win-arm64" or "win-x86") || asset.Size < 2 || asset.Size > MaximumSize || !Regex.IsMatch(asset.Sha256, "^[a-f0-9]{64}$")) throw new FormatException("update.asset");
        // Rid[4..] drops "win-", so win-arm64 with version 1.2.0 expects the file
        // CymeTo-VPN-1.2.0-Windows-arm64-Setup.exe.
        var expected = $"https://github.com/example-owner/cymeto-vpn/releases/download/windows-v{version}/CymeTo-VPN-{version}-Windows-{asset.Rid[4..]}-Setup.exe";
        if (asset.Url != expected) throw new FormatException("update.url");
        // The signature is checked last, after every field it covers has passed the shape checks.
        VerifyPublisher(asset, version);
    }

    // Canonical bytes bind URL, size, version, rid and digest.
    private static void VerifyPublisher(UpdateAsset asset, string version)
    {
        try
        {
            // The base64 text must be 80 to 112 characters and must decode to 64 to 72 bytes of
            // DER-encoded signature. Otherwise it is rejected before any key is loaded.
            if (asset.Signature.Length is < 80 or > 112) throw new FormatException("update.signature");
            var signature = Convert.FromBase64String(asset.Signature);
            if (signature.Length is < 64 or > 72) throw new FormatException("update.signature");
            // The signed message is ASCII text with one field per line and a trailing newline.
            // Size uses invariant digits, so any change to a field or to their order breaks every
            // existing signature.
            var message = $"cymeto-release-v1\nwindows\n{version}\n{asset.Rid}\n{asset.Url}\n{asset.Size.ToString(CultureInfo.InvariantCulture)}\n{asset.Sha256}\n";
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublisherKey), out _);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(message), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new FormatException("update.signature");
        }
        catch (CryptographicException) { throw new FormatException("update.signature"); }
    }

    /// <summary>
    /// Throws IOException for any status other than 200 and FormatException for an oversized or
    /// malformed feed. The caller's token and a 20-second deadline both cancel the call.
    /// </summary>
    public async Task<UpdateOffer> CheckAsync(string rid, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("update.feed-http");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var data = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The body is counted as it streams, so a feed larger than 64 KiB is abandoned without
            // being buffered in full.
            if (data.Length + read > 64L * 1024) throw new FormatException("update.feed-size");
            await data.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
        }
        return Parse(Encoding.UTF8.GetString(data.ToArray()), rid);
    }

    // Host names, scheme, default port and no credentials are pinned.
    public static bool AllowedRedirect(Uri uri) => uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
        && uri.Host is "github.com" or "release-assets.githubusercontent.com";

    /// <summary>
    /// Returns the path of a new installer file with a random name, which the caller owns. Progress
    /// reports bytes received as a fraction of the signed size, from 0 to 1.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateOffer offer, string cacheDirectory, IProgress<double>? progress, CancellationToken token)
    {
        ValidateAsset(offer.Asset, offer.Version);
        Directory.CreateDirectory(cacheDirectory);
        // The cache directory must not be a link or junction, so writes cannot be redirected
        // elsewhere.
        if ((File.GetAttributes(cacheDirectory) & FileAttributes.ReparsePoint) != 0) throw new IOException("update.unsafe-cache");
        var destination = Path.Combine(cacheDirectory, $"CymeTo-{Guid.NewGuid():N}-Setup.exe");
        var temporary = destination + ".part";
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            var redirect = new Uri(offer.Asset.Url);
            // Allows the original request plus five redirect hops. A sixth redirect response ends
            // the loop with update.redirect-limit.
            for (int redirects = 0; redirects <= 5; redirects++)
            {
                using var response = await http.GetAsync(redirect, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
                {
                    var next = response.Headers.Location ?? throw new IOException("update.redirect");
                    // A relative Location is resolved against the current URI before the host
                    // check.
                    redirect = new Uri(redirect, next);
                    if (!AllowedRedirect(redirect)) throw new IOException("update.redirect-host");
                    continue;
                }
                // A Content-Length that differs from the signed size is rejected before any bytes
                // are written.
                if (response.StatusCode != HttpStatusCode.OK || (response.Content.Headers.ContentLength is { } advertised && advertised != offer.Asset.Size)) throw new IOException("update.download-http");
                await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
                // CreateNew fails if the .part name already exists, rather than writing over
                // another file.
                await using var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[64 * 1024]; long total = 0; int read;
                while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    total += read;
                    // The size is checked on every chunk, so an oversized body stops at the first
                    // chunk past the signed size.
                    if (total > offer.Asset.Size) throw new IOException("update.size");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                    progress?.Report((double)total / offer.Asset.Size);
                }
                // ToHexString yields uppercase, so the comparison ignores case to match the
                // lowercase feed digest.
                if (total != offer.Asset.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(offer.Asset.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("update.integrity");
                await file.FlushAsync(deadline.Token);
                // Flush(true) pushes the data to disk, and the stream is closed before the rename;
                // otherwise the move could fail or publish unflushed data.
                file.Flush(true);
                await file.DisposeAsync();
                deadline.Token.ThrowIfCancellationRequested();
                // The .part file becomes the final name only after size and hash have passed;
                // overwrite is off.
                File.Move(temporary, destination, false);
                return destination;
            }
            throw new IOException("update.redirect-limit");
        }
        catch
        {
            // Any failure, cancellation included, removes both files before rethrowing.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
    }

    // Returns the still-open stream whose exact bytes were checked against the signed digest.
    public static FileStream OpenVerifiedInstaller(string path, UpdateOffer offer)
    {
        ValidateAsset(offer.Asset, offer.Version);
        // A link is refused so that the checked path is the real file.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("update.unsafe-file");
        // FileShare.Read blocks writers while the stream stays open, so the hashed bytes cannot
        // change before the caller uses them.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Besides the exact size, the first two bytes must be the MZ header of a Windows
            // executable.
            if (stream.Length != offer.Asset.Size || stream.ReadByte() != 0x4d || stream.ReadByte() != 0x5a) throw new IOException("update.integrity");
            stream.Position = 0;
            // HashData reads to the end, so the returned stream is positioned at its end and the
            // caller must seek before reading. The caller owns and disposes it.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(offer.Asset.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("update.integrity");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// Reads the feed {"version", "notes": {"ru", "en"}, "assets": [{"rid", "url", "size", "sha256", "signature"}]}
    /// and takes the one asset for rid. Any malformed part is a FormatException.
    /// </summary>
    private static UpdateOffer Parse(string json, string rid)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var version = root.GetProperty("version").GetString() ?? "";
            _ = CompareVersions(version, version);
            // Zero assets for rid, or more than one, are both rejected.
            var matches = root.GetProperty("assets").EnumerateArray().Where(a => a.GetProperty("rid").GetString() == rid).ToArray();
            if (matches.Length != 1) throw new FormatException("update.asset");
            var item = matches[0];
            var asset = new UpdateAsset(rid, item.GetProperty("url").GetString() ?? "", item.GetProperty("size").GetInt64(), item.GetProperty("sha256").GetString() ?? "",
                item.TryGetProperty("signature", out var signature) ? signature.GetString() ?? "" : "");
            return new UpdateOffer(version, ReadNotes(root, "ru"), ReadNotes(root, "en"), asset);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { throw new FormatException("update.feed", e); }
    }

    // Notes must be non-empty, bounded and free of control characters other than line breaks and tabs.
    private static string ReadNotes(JsonElement root, string language)
    {
        var note = root.GetProperty("notes").GetProperty(language).GetString() ?? "";
        // Notes must have 1 to 16000 characters.
        if (note.Length > 16000 || note.Length == 0 || note.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t')) throw new FormatException("update.notes");
        return note;
    }

}
