/*
 * Keeps a running diagnostic log in current.log and rotates older copies into previous-1.log and
 * previous-2.log when constructed. Header lines, appended events, GUI and service attempt context,
 * and timed passive observations are held in memory under one lock. Every change re-renders the
 * whole text through Snapshot and rewrites current.log. Every stored line is redacted and capped
 * at 1800 characters, and each section has its own line, byte or age limit, so the rendered file
 * stays under Limit.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

/// <summary>Process-wide centred diagnostics with three bounded local files.</summary>
public sealed class DiagnosticHistory
{
    /// <summary>The GUI accumulates at most three files, each 1 MiB.</summary>
    public const int Limit = 1 << 20;
    private readonly string directory;
    private readonly List<string> lines = [];
    private const int ObservationLimit = 512 * 1024;
    /// <summary>A strict fraction of one diagnostic file, shared by status, logs and HTTPS.</summary>
    private const int SectionLimit = Limit / 6 - 8 * 1024;
    private readonly Queue<(DateTimeOffset At, string Line)> observations = new();
    private int observationBytes;
    /// <summary>Potentially privileged state is never stored while the helper is absent.</summary>
    private string serviceSnapshot = "";
    private string servicePayload = "";
    private string failureSnapshot = "";
    private string attemptSnapshot = "";
    private string failedAttemptContext = "";
    private readonly object sync = new();
    public IReadOnlyList<string> Previous { get; }
    public int Count => Previous.Count;

    /// <summary>Names a previous file by its slot and the time in its header line, e.g. "previous-1 · 2025-03-01 14:05".</summary>
    public string Label(int index)
    {
        string text = Previous[index];
        int end = text.IndexOf(" · ", StringComparison.Ordinal);
        // Slot numbers are one-based. When the header timestamp is missing or does not parse, the
        // label is only the slot.
        return end > 0 && DateTimeOffset.TryParse(text[..end], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at)
            ? $"previous-{index + 1} · " + at.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : $"previous-{index + 1}";
    }

    public DiagnosticHistory(string directory, string header)
    {
        this.directory = directory;
        var previous = new List<string>();
        foreach (string name in new[] { "current.log", "previous-1.log", "previous-2.log" })
        {
            try
            {
                var info = new FileInfo(Path.Combine(directory, name));
                // Missing, oversized or linked files are skipped, and so are unreadable ones.
                // Empty files are not added either, so later files move up into lower indexes.
                if (!info.Exists || info.Length > Limit || info.LinkTarget != null) continue;
                string text = Bounded(Redact(File.ReadAllText(info.FullName)));
                if (text.Length > 0) previous.Add(text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Previous = previous.AsReadOnly();
        // Rotates on disk: the old current.log becomes previous-1 and the old previous-1 becomes
        // previous-2. A slot with no source is written empty, while a third loaded file stays only
        // in Previous.
        for (int i = 0; i < 2; i++) Write($"previous-{i + 1}.log", i < previous.Count ? previous[i] : "");
        lines.Add($"{DateTimeOffset.Now:O} · {SafeLine(header)}");
        Save();
    }

    public void Append(string codedEvent)
    {
        lock (sync)
        {
            // The loop below drops the oldest line after the header until at most 4096 lines
            // remain and their joined size is under SectionLimit, but it always keeps the header
            // and the newest line.
            lines.Add(SafeLine(codedEvent));
            while (lines.Count > 2 && (lines.Count > 4096 || Encoding.UTF8.GetByteCount(string.Join("\n", lines)) >= SectionLimit)) lines.RemoveAt(1);
            Save();
        }
    }

    public string Snapshot()
    {
        lock (sync)
        {
            // Pruning here drops observations that have aged out even when no new Observe call
            // arrives.
            PruneObservations(DateTimeOffset.UtcNow);
            // The failure snapshot is shown only when it differs from the current service
            // snapshot, which avoids printing the same block twice.
            return string.Join("\n", lines) + "\n" +
                (attemptSnapshot.Length == 0 ? "" :
                    "\n[current GUI attempt context]\n" + attemptSnapshot) +
                (failedAttemptContext.Length == 0 ? "" :
                    "\n[last failed GUI attempt context; retained independently]\n" + failedAttemptContext) +
                (serviceSnapshot.Length == 0 ? "\n[service diagnostics not captured]\n" : "\n[service snapshot]\n" + serviceSnapshot) +
                (failureSnapshot.Length == 0 || failureSnapshot == serviceSnapshot ? "" : "\n[last failed attempt snapshot]\n" + failureSnapshot) +
                (observations.Count == 0 ? "" : "\n[application passive diagnostics; last65minutes; metadata-only]\n" + string.Join('\n', observations.Select(row => row.Line)));
        }
    }

    /// <summary>The current attempt is independent of privileged service diagnostics.</summary>
    public void CaptureAttempt(IEnumerable<string> context, bool failed = false)
    {
        string text = ContextText(context);
        lock (sync)
        {
            attemptSnapshot = text;
            // The failed context persists through later successful captures until another failed
            // capture replaces it.
            if (failed) failedAttemptContext = text;
            Save();
        }
    }

    private static string ContextText(IEnumerable<string> context)
    {
        // Takes at most six entries. If their joined text exceeds 4 KiB, a fixed marker replaces
        // all of it rather than a truncated part.
        string text = string.Join('\n', context.Take(6).Select(SafeLine));
        return Encoding.UTF8.GetByteCount(text) <= 4 * 1024 ? text : "attempt.context; state=too-large";
    }

    /// <summary>Stores metadata records during a fresh-secret trial and passive resume.</summary>
    public void Observe(string codedRecords, DateTimeOffset? at = null)
    {
        lock (sync)
        {
            DateTimeOffset when = at ?? DateTimeOffset.UtcNow;
            string[] records = codedRecords.Split('\n');
            IEnumerable<string> bounded = records.Length <= 160
                ? records
                : records.Take(32).Concat(["diagnostics.sample-record-cap; omitted-middle=" + (records.Length - 32 - 127)]).Concat(records.TakeLast(127));
            string line = string.Join('\n', bounded.Select(SafeLine));
            observations.Enqueue((when, line));
            observationBytes += Encoding.UTF8.GetByteCount(line) + 1;
            PruneObservations(when);
            Save();
        }
    }

    private void PruneObservations(DateTimeOffset now)
    {
        // The +1 accounts for the newline joining rows in Snapshot. Entries leave oldest-first
        // while there are over 132, over 512 KiB, or the head is older than 65 minutes relative to
        // now.
        while (observations.Count > 0 && (observations.Count > 132 || observationBytes > ObservationLimit ||
            now - observations.Peek().At > TimeSpan.FromMinutes(65)))
            observationBytes -= Encoding.UTF8.GetByteCount(observations.Dequeue().Line) + 1;
    }

    /// <summary>Stores a bounded snapshot of the helper's logs and attempt context.</summary>
    public void CaptureService(ControlReply reply, bool failedAttempt = false)
    {
        if (!reply.Ok || reply.Logs == null || reply.Logs.Length == 0) return;
        // Cap is 174762 - 16384 = 158378 bytes.
        const int Cap = (Limit / 6) - 16 * 1024;
        var initial = new List<string>();
        var latest = new List<string>();
        int used = 0;
        int start = 0;
        // The head keeps up to 96 lines while their total stays under 8 KiB.
        for (; start < reply.Logs.Length && start < 96; start++)
        {
            string line = SafeLine(reply.Logs[start]);
            int bytes = Encoding.UTF8.GetByteCount(line) + 1;
            if (used + bytes >= 8 * 1024) break;
            initial.Add(line);
            used += bytes;
        }
        int end = reply.Logs.Length - 1;
        // The tail walks backward from the last line but stops at start, so no line is taken
        // twice. It shares the used budget with the head.
        for (; end >= start && latest.Count < 4096; end--)
        {
            string line = SafeLine(reply.Logs[end]);
            int bytes = Encoding.UTF8.GetByteCount(line) + 1;
            if (used + bytes >= Cap - 128) break;
            latest.Add(line);
            used += bytes;
        }
        var lines = initial;
        // The end - start + 1 lines between head and tail are replaced by one count line.
        if (end >= start) lines.Add($"diagnostics.omitted-middle; lines={end - start + 1}; initial-context-and-latest-observations-retained");
        latest.Reverse();
        lines.AddRange(latest);
        string payload =
            $"service={SafeLine(reply.ServiceVersion ?? "unknown")}; phase={SafeLine(reply.Phase)}\n" +
            (reply.AttemptContext is { Length: > 0 } ? "[current service attempt]\n" + ContextText(reply.AttemptContext) + "\n" : "") +
            (reply.LastFailedAttempt is { Length: > 0 } ? "[last failed service attempt; retained independently]\n" + ContextText(reply.LastFailedAttempt) + "\n" : "") +
            string.Join("\n", lines) + "\n";
        lock (sync)
        {
            // An identical payload keeps the earlier captured time and skips the rewrite unless a
            // failed capture must still record it as the failure snapshot.
            if (payload == servicePayload && (!failedAttempt || failureSnapshot == serviceSnapshot)) return;
            if (payload != servicePayload)
            {
                servicePayload = payload;
                serviceSnapshot = $"captured={DateTimeOffset.Now:O}; " + payload;
            }
            if (failedAttempt) failureSnapshot = serviceSnapshot;
            Save();
        }
    }

    private static string SafeLine(string text) { string line = Redact(text); return line[..Math.Min(line.Length, 1800)]; }
    /// <summary>
    /// Runs under sync from most callers, and Monitor re-entry lets Snapshot take the same lock.
    /// </summary>
    private void Save() => Write("current.log", Snapshot());

    /// <summary>Bounds an internal file by keeping its latest observed bytes.</summary>
    private static string Bounded(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // An oversized text keeps its last Limit - 128 bytes behind a marker line.
        return bytes.Length <= Limit
            ? text
            : "diagnostics.history-byte-cap; oldest-content-omitted\n" +
              Encoding.UTF8.GetString(bytes.AsSpan(bytes.Length - Limit + 128));
    }

    private void Write(string name, string text)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name), temporary = path + ".tmp";
            // Linked targets are left untouched instead of written through.
            if (new FileInfo(path).LinkTarget != null || new FileInfo(temporary).LinkTarget != null) return;
            // Writing a temporary file and then replacing the target means readers never see a
            // half-written log.
            File.WriteAllText(temporary, Bounded(text)); File.Move(temporary, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Redacts subscription locators, credentials, device and user identifiers.</summary>
    public static string Redact(string text)
    {
        // Order matters. Whole URLs are replaced first, then GUIDs, then name=value pairs such as
        // "token=abc" (name included), and finally any remaining run of at least 32 word
        // characters.
        foreach (string pattern in new[]
        {
            @"(?i)(?:https?|vless|vmess|trojan|ss)://[^\s]+",
            @"\b[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\b",
            @"(?i)\b(?:authorization|token|password|secret|subscriptionurl|installationid|hwid)\s*[=:]\s*[^\s;]+",
            // Catch bare opaque credentials whose name is not in the explicit list.
            @"\b[A-Za-z0-9_-]{32,}\b",
        })
            text = Regex.Replace(text, pattern, "[redacted]");
        return text;
    }
}
