/*
 * Loads country outlines from the bundled GeoJSON once per instance. It answers place and naming
 * questions about profiles through an optional LocationCatalog that is set after construction.
 * While Catalog is null, City and Advertised return null, and names and descriptions fall back to
 * the profile's own values.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

public sealed partial class Geography
{
    public IReadOnlyList<Country> Countries { get; }

    public Geography()
    {
        using var document = JsonDocument.Parse(Assets.Text("world-countries.geojson"));
        Countries = document.RootElement.GetProperty("features").EnumerateArray().Select(feature =>
        {
            var properties = feature.GetProperty("properties");
            var geometry = feature.GetProperty("geometry");
            var geometryCoordinates = geometry.GetProperty("coordinates");
            // A Polygon is wrapped so that every feature becomes a list of polygons, each a list
            // of rings of points; any other geometry type is read as a MultiPolygon.
            var polygons = geometry.GetProperty("type").GetString() == "Polygon"
                ? [geometryCoordinates]
                : geometryCoordinates.EnumerateArray().ToArray();
            // A JSON null string becomes an empty string, while a missing property throws during
            // construction.
            return new Country(
                properties.GetProperty("ISO_A2_EH").GetString() ?? "",
                properties.GetProperty("NAME_EN").GetString() ?? "",
                properties.GetProperty("NAME_RU").GetString() ?? "",
                properties.GetProperty("CONTINENT").GetString() == "Europe",
                polygons.Select(poly => poly.EnumerateArray().Select(ring => ring.EnumerateArray().Select(point => new GeoPoint(
                    point[0].GetDouble(), point[1].GetDouble())).ToArray()).ToArray()).ToArray());
        }).ToArray();
    }

    public LocationCatalog? Catalog { get; set; }

    public Place? City(string description, string country)
    {
        var key = LocationCatalog.Normalize(description);
        var match = Catalog?.Entries.Where(e => e.CountryCode == country &&
            e.City.Values.Concat(e.Aliases).Any(a => LocationCatalog.Normalize(a) == key)).ToArray();
        // Returns null when no entry matches or when several do; a result comes only from a single
        // entry in that country whose city name or alias normalises to the same key.
        return match is { Length: 1 } ? PlaceFor(match[0]) : null;
    }

    private static Place PlaceFor(LocationCatalog.Entry e) => new(e.CountryCode, e.City["en"],
        e.Aliases.ToArray(), e.Latitude, e.Longitude, e.Precision);

    public bool IsEuropean(Profile profile)
    {
        if (profile.Automatic) return true;
        // An automatic profile counts as European. Otherwise the country must be European, and any
        // advertised place must also lie within longitude -25..50 and latitude 30..76.
        if (Countries.All(c => c.Code != profile.Country || !c.Europe)) return false;
        var place = Advertised(profile);
        return place is null || (place.Longitude is >= -25.0 and <= 50.0 && place.Latitude is >= 30.0 and <= 76.0);
    }

    public Place? Advertised(Profile profile)
    {
        var e = Catalog?.For(profile);
        return e is null ? null : PlaceFor(e);
    }
    /// <summary>
    /// The auto profile uses fixed English text, or its own description for other languages; a
    /// catalog lookup that finds nothing falls back to the profile description.
    /// </summary>
    public string Description(Profile profile, string language) =>
        profile.Id == NativeRoutingPolicy.AutoId ? (language == "en" ? "By available resources" : profile.Description) :
        Catalog?.For(profile)?.Detail(language, profile.Description) ?? profile.Description;

    public string Name(Profile profile, string language) => profile.Automatic ?
        (language == "en" ? "Auto select" : profile.Name) :
        Catalog?.CountryName(profile.Country, profile.Name, language) ?? profile.Name;

    /// <summary>
    /// Lowercases with the invariant culture and keeps runs of letters and digits joined by single
    /// spaces, so "Saint-Petersburg!" becomes "saint petersburg".
    /// </summary>
    public static string Normalize(string value) => string.Join(' ',
        Words().Matches(value.ToLowerInvariant()).Select(x => x.Value));

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Words();
}
