using CymeTo.Core;

namespace CymeTo.Tests;

/// <summary>Core rules under the GUI's settings, diagnostics, routing editor and update pages.</summary>
public class GuiSettingsTests
{
    [Fact]
    public void LogWindowReadsTailThenDeltaAndRestartsOnRotation()
    {
        Assert.Equal(new DiagnosticLogRead(744, 256, "historical-tail", true), DiagnosticLogWindow.Plan(null, 7, 1000, 256));
        Assert.Equal(new DiagnosticLogRead(1000, 100, "after-snapshot-byte-delta", false), DiagnosticLogWindow.Plan(new(7, 1000), 7, 1100, 256));
        // A shrunk file or a new creation time is read from scratch, newest bytes first.
        Assert.Equal(new DiagnosticLogRead(244, 256, "new-or-rotated-file", true), DiagnosticLogWindow.Plan(new(7, 1000), 7, 500, 256));
        Assert.Equal(new DiagnosticLogRead(0, 10, "new-or-rotated-file", false), DiagnosticLogWindow.Plan(new(7, 1000), 8, 10, 256));
        Assert.Throws<ArgumentOutOfRangeException>(() => DiagnosticLogWindow.Plan(null, 0, 0, DiscordStartupSummary.MaximumCharacters + 1));
    }

    [Fact]
    public void DiscordSummaryKeepsOnlyMetadataNewestErrorFirst()
    {
        var text = "starting, checking for updates\n2024-05-01 10:00:00+03:00 download failed: ECONNRESET\nfetch app manifest status: 503\nxECONNRESETx";
        Assert.Equal(["codes=ECONNRESET", "hint=update-check count=1", "hint=download count=1", "hint=launch count=1"], DiscordStartupSummary.Summarize(text));
        Assert.Equal([
            "error-record time=not-parsed stage=manifest codes= kinds= http-status=503; historical-unless-correlated",
            "error-record time=2024-05-01T07:00:00.0000000+00:00 stage=download codes=ECONNRESET kinds= http-status=none; historical-unless-correlated"],
            DiscordStartupSummary.Errors(text));
        Assert.Throws<ArgumentOutOfRangeException>(() => DiscordStartupSummary.Summarize(new string('a', DiscordStartupSummary.MaximumCharacters + 1)));
        var seen = new HashSet<(int, int)>();
        Assert.Equal(["include", "duplicate", "include", "non-ip"],
            new[] { (3, 5), (3, 0), (0, 5), (0, 0) }.Select(i => DiscordStartupSummary.InterfaceDisposition(i.Item1, i.Item2, seen)));
    }

    [Fact]
    public void HistoryCarriesRedactedSessionsForwardThreeDeep()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var first = new DiagnosticHistory(folder, "session 1");
            first.Append("import; token=abcdef; https://sub.provider.example/secret");
            first.Observe("discord.process; running=1");
            Assert.Contains("[application passive diagnostics; last65minutes; metadata-only]\ndiscord.process; running=1", first.Snapshot());
            var second = new DiagnosticHistory(folder, "session 2");
            Assert.Contains("session 1", Assert.Single(second.Previous));
            Assert.Contains("import; [redacted]; [redacted]", second.Previous[0]);
            Assert.DoesNotContain("abcdef", second.Previous[0]);
            for (var i = 3; i <= 5; i++) second = new DiagnosticHistory(folder, "session " + i);
            Assert.Equal(3, second.Previous.Count);
            Assert.Contains("session 4", second.Previous[0]);
            Assert.Contains("session 2", second.Previous[2]);
            Assert.Equal("import; [redacted] [redacted]", DiagnosticHistory.Redact("import; token=abcdef https://sub.provider.example/secret"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void RoutingEditorRulesMergeCanonicaliseAndRefuseDuplicates()
    {
        var sites = UserRouting.Merge("# work\nexample.com\n=host.example.org\n*.cdn.example.net\n203.0.113.0/24\nEXAMPLE.com", [], true);
        Assert.Equal(["domain:example.com", "host:host.example.org", "wildcard:*.cdn.example.net", "ip:203.0.113.0/24"], sites.Select(s => s.Id));
        Assert.All(sites, s => Assert.Equal("work", s.Comment));
        Assert.Equal("site.network", Assert.Throws<FormatException>(() => UserRouting.Merge("203.0.113.1/24", sites, true)).Message);
        Assert.Equal("discord.exe", UserRouting.ApplicationRule("Discord.exe"));
        Assert.Equal("C:/Games/Game.exe", UserRouting.ApplicationRule(@"c:\Games\Game.exe"));
        var routing = new UserRouting { ApplicationMode = ApplicationRoutingMode.OnlySelected, Sites = sites, Applications = [new("discord.exe"), new("C:/Games/Game.exe", false)] };
        Assert.Same(routing, routing.Validated());
        Assert.Equal("apps.saved", Assert.Throws<FormatException>(() => (routing with { Applications = [new("discord.exe"), new("DISCORD.exe")] }).Validated()).Message);
    }

    [Fact]
    public void UpdateOfferIsNewOrReinstallable()
    {
        Assert.True(AppUpdates.OfferIsAvailable("1.2.0", "1.2.0-preview.7", false));
        Assert.False(AppUpdates.OfferIsAvailable("1.2.0", "1.2.0", false));
        Assert.True(AppUpdates.OfferIsAvailable("1.2.0", "1.2.0", true));
        Assert.False(AppUpdates.OfferIsAvailable("1.1.9", "1.2.0", true));
        Assert.False(AppUpdates.OfferIsAvailable("1.3", "1.2.0", true));
    }
}
