using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Tests;

/// <summary>Core rules under the GUI's settings, diagnostics, routing editor and update pages.</summary>
public class GuiSettingsTests
{
    [Fact]
    public void LogWindowReadsTailThenDeltaAndRestartsOnRotation()
    {
        // With no snapshot, only the last 256 bytes are read: 1000 − 256 = 744, marked as
        // truncated.
        Assert.Equal(new DiagnosticLogRead(744, 256, "historical-tail", true), DiagnosticLogWindow.Plan(null, 7, 1000, 256));
        // Same creation time and a file grown from 1000 to 1100, so only the 100 new bytes from
        // offset 1000 are read.
        Assert.Equal(new DiagnosticLogRead(1000, 100, "after-snapshot-byte-delta", false), DiagnosticLogWindow.Plan(new(7, 1000), 7, 1100, 256));
        // A shrunk file or a new creation time is read from scratch, newest bytes first.
        Assert.Equal(new DiagnosticLogRead(244, 256, "new-or-rotated-file", true), DiagnosticLogWindow.Plan(new(7, 1000), 7, 500, 256));
        // A new file of 10 bytes is under the 256-byte limit, so it is read whole from 0 and not
        // truncated.
        Assert.Equal(new DiagnosticLogRead(0, 10, "new-or-rotated-file", false), DiagnosticLogWindow.Plan(new(7, 1000), 8, 10, 256));
        // The read limit may not exceed what DiscordStartupSummary accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => DiagnosticLogWindow.Plan(null, 0, 0, DiscordStartupSummary.MaximumCharacters + 1));
    }

    [Fact]
    public void DiscordSummaryKeepsOnlyMetadataNewestErrorFirst()
    {
        var text = "starting, checking for updates\n2024-05-01 10:00:00+03:00 download failed: ECONNRESET\nfetch app manifest status: 503\nxECONNRESETx";
        // Only error codes and per-stage hint counts leave the text; messages and times do not.
        Assert.Equal(["codes=ECONNRESET", "hint=update-check count=1", "hint=download count=1", "hint=launch count=1"], DiscordStartupSummary.Summarize(text));
        // Newest first: the later manifest line comes first, and the +03:00 time 10:00 becomes
        // 07:00 UTC.
        Assert.Equal([
            "error-record time=not-parsed stage=manifest codes= kinds= http-status=503; historical-unless-correlated",
            "error-record time=2024-05-01T07:00:00.0000000+00:00 stage=download codes=ECONNRESET kinds= http-status=none; historical-unless-correlated"],
            DiscordStartupSummary.Errors(text));
        Assert.Throws<ArgumentOutOfRangeException>(() => DiscordStartupSummary.Summarize(new string('a', DiscordStartupSummary.MaximumCharacters + 1)));
        var seen = new HashSet<(int, int)>();
        // Each pair is judged against the pairs already in the set, so the order of calls changes
        // the result.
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
            // The token value and the URL must not survive into the next session's history.
            first.Append("import; token=abcdef; https://sub.provider.example/secret");
            first.Observe("discord.process; running=1");
            // Observed lines go into their own passive section under this fixed heading.
            Assert.Contains("[application passive diagnostics; last65minutes; metadata-only]\ndiscord.process; running=1", first.Snapshot());
            var second = new DiagnosticHistory(folder, "session 2");
            Assert.Contains("session 1", Assert.Single(second.Previous));
            Assert.Contains("import; [redacted]; [redacted]", second.Previous[0]);
            Assert.DoesNotContain("abcdef", second.Previous[0]);
            // After sessions 3, 4 and 5 only three earlier sessions are kept, newest first: 4, 3,
            // 2.
            for (var i = 3; i <= 5; i++) second = new DiagnosticHistory(folder, "session " + i);
            Assert.Equal(3, second.Previous.Count);
            Assert.Contains("session 4", second.Previous[0]);
            Assert.Contains("session 2", second.Previous[2]);
            Assert.Equal("import; [redacted] [redacted]", DiagnosticHistory.Redact("import; token=abcdef https://sub.provider.example/secret"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void PreviousDiagnosticsAreLabelledBySlotAndStartTime()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            _ = new DiagnosticHistory(directory, "first");
            // A previous log without a header time gets a label without a time.
            File.WriteAllText(Path.Combine(directory, "previous-1.log"), "no header time");
            // Opening the second history moves the headerless file to slot 2 and the first
            // session's log into slot 1.
            var history = new DiagnosticHistory(directory, "second");
            Assert.Equal(2, history.Count);
            Assert.Matches(@"^previous-1 · \d{4}-\d{2}-\d{2} \d{2}:\d{2}$", history.Label(0));
            Assert.Equal("previous-2", history.Label(1));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void DohAnswerIsSummarisedByItsARecordsOrItsError()
    {
        static string Parse(string body) => NetworkPathDiagnostics.ParseDoh(System.Text.Encoding.UTF8.GetBytes(body));
        // Only type 1 (A) records count; the alias (type 5) and the IPv6 answer (type 28) are
        // skipped, leaving ipv4=2.
        Assert.Equal("""ok; ipv4=2; answers=["104.16.0.1","104.16.0.2"]""", Parse("""
            {"Status":0,"Answer":[{"type":5,"data":"alias.example."},{"type":1,"data":"104.16.0.1"},{"type":28,"data":"2606:4700::1"},{"type":1,"data":"104.16.0.2"}]}
            """));
        // A non-zero Status is reported as its code.
        Assert.Equal("rcode-3", Parse("""{"Status":3}"""));
        // No Status at all is malformed, even with an empty answer list.
        Assert.Equal("malformed", Parse("""{"Answer":[]}"""));
        Assert.Equal("malformed", Parse("<html>"));
    }

    [Fact]
    public void RoutingEditorRulesMergeCanonicaliseAndRefuseDuplicates()
    {
        // The "# work" comment attaches to the lines below it; "=" marks an exact host, "*." a
        // wildcard, and EXAMPLE.com is dropped as a case-insensitive duplicate.
        var sites = UserRouting.Merge("# work\nexample.com\n=host.example.org\n*.cdn.example.net\n203.0.113.0/24\nEXAMPLE.com", [], true);
        Assert.Equal(["domain:example.com", "host:host.example.org", "wildcard:*.cdn.example.net", "ip:203.0.113.0/24"], sites.Select(s => s.Id));
        Assert.All(sites, s => Assert.Equal("work", s.Comment));
        Assert.Equal("site.network", Assert.Throws<FormatException>(() => UserRouting.Merge("203.0.113.1/24", sites, true)).Message);
        Assert.Equal("discord.exe", UserRouting.ApplicationRule("Discord.exe"));
        // A path keeps its case except for the drive letter, which is upper-cased, and its
        // backslashes become forward slashes.
        Assert.Equal("C:/Games/Game.exe", UserRouting.ApplicationRule(@"c:\Games\Game.exe"));
        var routing = new UserRouting { ApplicationMode = ApplicationRoutingMode.OnlySelected, Sites = sites, Applications = [new("discord.exe"), new("C:/Games/Game.exe", false)] };
        Assert.Same(routing, routing.Validated());
        // Two program rules that differ only in case are duplicates.
        Assert.Equal("apps.saved", Assert.Throws<FormatException>(() => (routing with { Applications = [new("discord.exe"), new("DISCORD.exe")] }).Validated()).Message);
    }

    [Fact]
    public void ApplicationRulesReachTheRuntimeWithTheirOtherIdentities()
    {
        var runtime = WindowsRuntime.Build(Subscription.Profiles(SubscriptionTests.Sample)[0].Config);
        var asked = new List<string>();
        // Records every path the resolver is asked about and answers with one other identity.
        string[] Identities(string path) { asked.Add(path); return ["D:/Real/Game.exe"]; }
        var routing = new UserRouting { Applications = [new("discord.exe"), new("C:/Games/Game.exe"), new("C:/Old/Old.exe", false)] };
        string[] Values(JsonNode? node) => [.. node!.AsArray().Select(v => v!.GetValue<string>())];
        var bypass = routing.Apply(runtime, Identities)["routing"]!["rules"]!.AsArray().OfType<JsonObject>().Single(r => r["process"] is not null);
        // Only an enabled full path is resolved; the name and the disabled rule never reach Windows or the runtime.
        Assert.Equal(["C:/Games/Game.exe"], asked);
        Assert.Equal(["discord.exe", "C:/Games/Game.exe", "D:/Real/Game.exe"], Values(bypass["process"]));
        Assert.Equal("cymeto-user-direct", bypass["outboundTag"]!.GetValue<string>());
        // Only the selected programs keep the tunnel's upstream (the DNS backup rule's); the rest of the tunnel goes direct.
        var only = (routing with { ApplicationMode = ApplicationRoutingMode.OnlySelected }).Apply(runtime, Identities)["routing"]!["rules"]!.AsArray().OfType<JsonObject>()
            .Where(r => r["inboundTag"]![0]!.GetValue<string>() == "cymeto-tun").ToArray();
        var selected = Array.FindIndex(only, r => r["process"] is not null && r["protocol"] is null);
        Assert.Equal(["discord.exe", "C:/Games/Game.exe", "D:/Real/Game.exe"], Values(only[selected]["process"]));
        Assert.Equal("proxy", only[selected]["outboundTag"]!.GetValue<string>());
        // The rule right after the selected programs has only three properties, so it sends all
        // other tunnel traffic direct.
        Assert.Equal(("cymeto-user-direct", 3), (only[selected + 1]["outboundTag"]!.GetValue<string>(), only[selected + 1].Count));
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
