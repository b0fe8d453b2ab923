/*
 * Collects evidence on whether an executable may have been blocked from running: recent denial
 * events from three Windows event logs, then the execute-related access rules on the file and the
 * two directories above it. Snapshot reads each log newest-first within a five-minute window and
 * passes each record's XML, the executable path and a shared cutoff to
 * CoreExecutionEvidence.Summarize, keeping any row it returns. The reading is bounded by a 1500 ms
 * budget, 32 reads per source and 8 rows in all. ExecutionAcl then adds ownership and execute-rule
 * rows, using Identity to give well-known SIDs short labels.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using CymeTo.Core;

namespace CymeTo.Service;

internal static class CoreExecutionDiagnostics
{
    /// <summary>
    /// FileSystemRights has no members for the generic rights bits, so these casts let the filter
    /// in ExecutionAcl count rules stored with generic rights as granting execute.
    /// </summary>
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    private const FileSystemRights GenericExecute = (FileSystemRights)0x20000000;

    internal static string[] Snapshot(string executable, CancellationToken cancellation = default)
    {
        var rows = new List<string>();
        var time = Stopwatch.StartNew();
        // Taken once before any query, so every source is judged against the same instant.
        var cutoff = DateTimeOffset.UtcNow;
        foreach (var source in new (string Log, string Query)[] { ("Microsoft-Windows-CodeIntegrity/Operational", "EventID=3033 or EventID=3077"), ("Microsoft-Windows-AppLocker/EXE and DLL", "EventID=8004 or EventID=8029"), ("Microsoft-Windows-Windows Defender/Operational", "EventID=1116 or EventID=1117 or EventID=1121") })
        {
            // Once the budget is spent, the remaining sources are skipped and get no unavailable
            // row.
            if (cancellation.IsCancellationRequested || time.ElapsedMilliseconds > 1500) break;
            try
            {
                // The XPath keeps only the listed IDs from the last 300000 ms (five minutes);
                // ReverseDirection returns the newest records first.
                using var reader = new EventLogReader(new EventLogQuery(source.Log, PathType.LogName, "*[System[(" + source.Query + ") and TimeCreated[timediff(@SystemTime) <= 300000]]]") { ReverseDirection = true });
                // The row cap counts every row already collected, including unavailable markers
                // from earlier sources, so a later source may read nothing.
                for (var index = 0; index < 32 && !cancellation.IsCancellationRequested && time.ElapsedMilliseconds <= 1500 && rows.Count < 8; index += 1)
                {
                    // Null means the log has no more matching records or the 100 ms wait ran out;
                    // both end this source.
                    using var record = reader.ReadEvent(TimeSpan.FromMilliseconds(100));
                    if (record is null) break;
                    var row = CoreExecutionEvidence.Summarize(record.ToXml(), executable, cutoff);
                    if (row is not null) rows.Add(row);
                }
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // The source label is taken from the log name.
                rows.Add("core.execution-events; source=" + (source.Log.Contains("CodeIntegrity") ? "code-integrity" : source.Log.Contains("AppLocker") ? "app-locker" : "defender") + "; unavailable=true");
            }
        }
        // Unavailable markers begin with the plural "core.execution-events;", so they do not count
        // as an observed event here.
        if (!rows.Any(row => row.StartsWith("core.execution-event;", StringComparison.Ordinal))) rows.Add("core.execution-events; matching-denial=not-observed; not-proof-of-permission; window=5m; limits=32-per-source/8-events/1500ms");
        if (!cancellation.IsCancellationRequested) rows.AddRange(ExecutionAcl(executable, cancellation));
        return rows.ToArray();
    }

    private static IEnumerable<string> ExecutionAcl(string executable, CancellationToken cancellation)
    {
        var rows = new List<string>();
        var file = new FileInfo(executable);
        // A null Directory or Parent becomes an unavailable-or-link row instead of an exception.
        foreach (var target in new (string Role, FileSystemInfo? Info)[] { ("core-file", file), ("core-directory", file.Directory), ("installation-directory", file.Directory?.Parent) })
        {
            if (cancellation.IsCancellationRequested) break;
            try
            {
                if (target.Info is null || (target.Info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    rows.Add("core.execution-acl; target=" + target.Role + "; state=unavailable-or-link");
                    continue;
                }
                var security = target.Info is FileInfo targetFile ? (FileSystemSecurity)targetFile.GetAccessControl() : ((DirectoryInfo)target.Info).GetAccessControl();
                // Reading 257 rules, one past the limit, is how the truncated row below is
                // detected.
                var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>().Take(257).ToArray();
                // null-dacl comes from parsing the binary descriptor, since the managed rule list
                // alone cannot show a missing DACL.
                rows.Add($"core.execution-acl; target={target.Role}; owner={Identity(security.GetOwner(typeof(SecurityIdentifier)))}; protected={security.AreAccessRulesProtected}; null-dacl={new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0).DiscretionaryAcl is null}; scope=declarative-not-effective; limit=256");
                // InheritOnly rules are skipped because they do not apply to this object. Grouping
                // uses the mapped label, so unknown SIDs merge: two allow rules for different
                // unmapped SIDs give one row with role=other and count=2.
                foreach (var group in rules.Take(256).Where(r => (r.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (r.FileSystemRights & (FileSystemRights.ExecuteFile | GenericAll | GenericExecute)) != 0).GroupBy(r => (Principal: Identity(r.IdentityReference), r.AccessControlType))) rows.Add($"core.execution-acl-entry; target={target.Role}; role={group.Key.Principal}; access={(group.Key.AccessControlType == AccessControlType.Deny ? "deny" : "allow")}; execute=true; count={group.Count()}");
                if (rules.Length > 256) rows.Add("core.execution-acl; target=" + target.Role + "; state=truncated");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
            {
                rows.Add("core.execution-acl; target=" + target.Role + "; state=unavailable");
            }
        }
        return rows;
    }

    /// <summary>
    /// Null identities and unmapped SIDs both map to "other".
    /// </summary>
    internal static string Identity(IdentityReference? identity) => identity?.Value switch
    {
        "S-1-5-18" => "system",
        "S-1-5-32-544" => "administrators",
        "S-1-1-0" => "everyone",
        "S-1-5-11" => "authenticated-users",
        "S-1-5-32-545" => "users",
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" => "trusted-installer",
        _ => "other"
    };
}
