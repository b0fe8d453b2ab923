/*
 * Holds a dated catalog of places and paths, maps an existing config to its location by server
 * name, and builds seeded, weighted path orderings. Plan calls Fresh first, so a plan needs the
 * time to fall in the catalog's validity window.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public sealed record NativeCapacity(IReadOnlyDictionary<string, int> Weights, IReadOnlyDictionary<string, NativeResource> Resources, double Until);
public sealed record NativeCatalog(string Revision, double Generated, double Until, IReadOnlyList<NativePlace> Places, IReadOnlyList<NativePath> Paths)
{
    /// <summary>
    /// Rejects non-finite times and times before generation; Until itself already counts as
    /// expired.
    /// </summary>
    public void Fresh(double now) { if (!double.IsFinite(now) || now < Generated || now >= Until) throw new NativeRoutingException("expired"); }
    /// <summary>
    /// SingleOrDefault throws if two paths share both location and ordinary flag.
    /// </summary>
    public NativePath? Path(string location, bool ordinary) => Paths.SingleOrDefault(p => p.Location == location && p.Ordinary == ordinary);

    public string Match(JsonObject original)
    {
        var sni = (string)NativeRoutingPolicy.Primary(original)["streamSettings"]!["realitySettings"]!["serverName"]!;
        // Only ordinary paths are compared, and zero or several matches both give no-route.
        var matches = Paths.Where(p => p.Ordinary && (string)NativeRoutingPolicy.Primary(p.Config())["streamSettings"]!["realitySettings"]!["serverName"]! == sni).ToArray();
        if (matches.Length != 1) throw new NativeRoutingException("no-route");
        return matches[0].Location;
    }

    public IReadOnlyList<NativePath> Plan(string? location, IReadOnlyDictionary<string, int>? weights, byte[] seed, double now, bool? ordinaryOnly = null)
    {
        Fresh(now);
        if (seed.Length is < 16 or > 64 || location is not null && !Places.Any(p => p.Id == location)) throw new NativeRoutingException("format");
        if (location is null && weights is null) throw new NativeRoutingException("unavailable");
        if (weights is not null && weights.Values.Any(w => w is < 0 or > 1000000)) throw new NativeRoutingException("format");
        // Ordinary paths come first. Each path's key is -ln(u)/weight, where u comes from the top
        // 52 bits of SHA-256 over seed, a zero byte and the id, scaled to lie strictly between 0
        // and 1. Smaller keys sort earlier: u=0.5 and weight 2 give 0.347. Missing or zero weights
        // count as 1, and ties break by ordinal id.
        return new[] { true, false }.Where(ordinary => !ordinaryOnly.HasValue || ordinary == ordinaryOnly.Value).SelectMany(ordinary => Paths.Where(p => p.Ordinary == ordinary && (location is null ? weights!.GetValueOrDefault(p.Id) > 0 : p.Location == location)).OrderBy(path => -Math.Log(((BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(seed.Concat(new byte[1]).Concat(Encoding.UTF8.GetBytes(path.Id)).ToArray())) >> 12) + 1.0) / 4503599627370497.0) / Math.Max(1, weights?.GetValueOrDefault(path.Id) ?? 1)).ThenBy(p => p.Id, StringComparer.Ordinal)).ToArray();
    }
}
