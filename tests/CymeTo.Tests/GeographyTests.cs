using CymeTo.Core;

namespace CymeTo.Tests;

public class GeographyTests
{
    [Fact]
    public void ReadsEmbeddedMapWithNamesAndEurope()
    {
        var geography = new Geography();
        var france = geography.Countries.Single(c => c.Code == "FR");
        Assert.Equal(("France", "Франция", true), (france.English, france.Russian, france.Europe));
        // Each polygon's first ring must have more than three points.
        Assert.True(france.Polygons.Length > 1 && france.Polygons.All(p => p[0].Length > 3));
        // Both profiles are judged by their country code.
        Assert.True(geography.IsEuropean(new Profile("fr", "France", "FR", "Paris", false, new())));
        Assert.False(geography.IsEuropean(new Profile("jp", "Japan", "JP", "Tokyo", false, new())));
    }
}
