/*
 * Pairs an update version and two release-note texts with its download asset.
 */
namespace CymeTo.Core;

public sealed record UpdateOffer(string Version, string RussianNotes, string EnglishNotes, UpdateAsset Asset)
{
    /// <summary>
    /// Only the exact string "en" selects EnglishNotes; any other value, including null or "EN",
    /// returns RussianNotes.
    /// </summary>
    public string Notes(string language)
        => language == "en" ? EnglishNotes : RussianNotes;
}
