/*
 * Derives display details for location profiles. It counts real destinations, picks an emoji icon
 * per profile and maps that icon to a Windows symbol glyph. It also strips leading emoji from
 * text.
 */
using System.Globalization;

namespace CymeTo.Core;

public static class LocationPresentation
{
    public static int DestinationCount(IEnumerable<Profile> profiles) => profiles.Count(profile => !profile.Automatic && !LocationLatency.IsMobileBypass(profile));

    public static string? WindowsSymbol(string emoji) => emoji.TrimEnd('\ufe0f') switch
    {
        "📱" => "\uE8EA",
        "" or "🌐" or "🌍" or "🌎" or "🌏" => "\uE774",
        _ => null,
    };

    public static string LeadingEmoji(string text)
    {
        text = text.TrimStart();
        if (text.Length == 0)
            return "";
        var element = StringInfo.GetNextTextElement(text);
        var rune = element.EnumerateRunes().First();
        // A text element counts as emoji when its first code point lies in 0x1F000–0x1FAFF or
        // 0x2600–0x27BF, or when it contains a keycap or variation selector. For example, a flag
        // followed by "Berlin" returns the whole flag pair.
        bool emoji = rune.Value is >= 0x1F000 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF;
        return emoji || element.Contains('\u20e3') || element.Contains('\ufe0f') ? element : "";
    }

    public static string WithoutLeadingEmoji(string text)
    {
        text = text.TrimStart();
        while (LeadingEmoji(text) is { Length: > 0 } emoji)
            text = text[emoji.Length..].TrimStart();
        return text;
    }

    public static string Icon(Profile profile)
    {
        if (profile.Automatic)
            return "🌐";
        if (LocationLatency.IsMobileBypass(profile))
            return "📱";
        // Takes the first non-empty remarks, remark, name or title from the config, falling back
        // to the profile name, and keeps only its leading emoji, which may be empty.
        return LeadingEmoji(new[] { "remarks", "remark", "name", "title" }.Select(key => Subscription.Text(profile.Config, key))
            .FirstOrDefault(value => value.Length > 0) ?? profile.Name);
    }
}
