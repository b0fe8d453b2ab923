/*
 * Collects redacted diagnostic lines into separate bounded queues chosen by source and prefix, so
 * a noisy category cannot evict the others. Each entry takes the next value of a shared sequence
 * under one lock. Snapshot merges all queues, the per-flow UDP summaries and the timed
 * observations back into arrival order by that sequence.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

/// <summary>Bounded, redacted operational journal used by both application modes.</summary>
public sealed class DiagnosticJournal
{
    private readonly object sync = new();
    private readonly Queue<(long Order, string Line)> events = new();
    private readonly Queue<(long Order, string Line)> probes = new();
    private readonly Queue<(long Order, string Line)> core = new();
    private readonly Queue<(long Order, string Line)> tcpDiagnostic = new();
    private readonly Queue<(long Order, string Line)> udp = new();
    private readonly Dictionary<string, (long Order, string Line)> udpSummaries = [];
    private readonly Queue<(long Order, DateTimeOffset At, string Line)> observations = new();
    private long sequence;
    private int observationBytes;

    /// <summary>Stores a metadata-only TLS result received from the privileged service.</summary>
    public void Observe(string text, DateTimeOffset? at = null)
    {
        DateTimeOffset when = at ?? DateTimeOffset.UtcNow;
        string safe = DiagnosticHistory.Redact(text);
        safe = safe[..Math.Min(safe.Length, 1800)];
        // The loop below removes trailing characters one at a time until the stamped line fits in
        // 2 KiB.
        string line = $"[{when:O}] {safe}";
        while (Encoding.UTF8.GetByteCount(line) > 2 * 1024) line = line[..^1];
        lock (sync)
        {
            observations.Enqueue((sequence++, when, line));
            observationBytes += Encoding.UTF8.GetByteCount(line) + 1;
            PruneObservations(when);
        }
    }

    private void PruneObservations(DateTimeOffset now)
    {
        // Same policy as the history file: at most 132 rows, 65 minutes old, but a 256 KiB byte
        // cap.
        while (observations.Count > 0 && (observations.Count > 132 || observationBytes > 256 * 1024 ||
            now - observations.Peek().At > TimeSpan.FromMinutes(65)))
            observationBytes -= Encoding.UTF8.GetByteCount(observations.Dequeue().Line) + 1;
    }

    /// <summary>Appends one already-metadata-only diagnostic, classified by its fixed prefix.</summary>
    public void Add(string text, bool fromCore = false)
    {
        // Defense in depth: receivers are not trusted to redact subscription locators.
        text = DiagnosticHistory.Redact(text);
        lock (sync)
        {
            if (fromCore && text.StartsWith("tcp.diag;", StringComparison.Ordinal))
            {
                // Core tcp.diag lines have their own queue holding the latest 60.
                tcpDiagnostic.Enqueue((sequence++, $"[{DateTimeOffset.UtcNow:O}] {text[..Math.Min(text.Length, 1800)]}"));
                while (tcpDiagnostic.Count > 60) tcpDiagnostic.Dequeue();
                return;
            }
            bool udpDiagnostic = fromCore && text.StartsWith("cymeto.udp ", StringComparison.Ordinal);
            Match udpSummary = udpDiagnostic
                ? Regex.Match(text, @"\bflow=(\d{1,10}) stage=summary\b")
                : Match.Empty;
            if (udpSummary.Success)
            {
                // A later summary for the same flow replaces the earlier one and takes a new
                // sequence, so it sorts as recent. Above 64 flows, the one with the lowest
                // sequence is evicted.
                udpSummaries[udpSummary.Groups[1].Value] =
                    (sequence++, $"[{DateTimeOffset.UtcNow:O}] {text[..Math.Min(text.Length, 1800)]}");
                if (udpSummaries.Count > 64) udpSummaries.Remove(udpSummaries.MinBy(item => item.Value.Order).Key);
                return;
            }
            bool probe = !fromCore && (text.StartsWith("HTTPS ", StringComparison.Ordinal) ||
                text.StartsWith("tcp.capture-route ", StringComparison.Ordinal) ||
                text.StartsWith("udp.route ", StringComparison.Ordinal));
            // Caps are 128 for UDP core lines, 160 for other core lines, and 80 each for probes
            // and events.
            Queue<(long Order, string Line)> queue = udpDiagnostic ? udp : fromCore ? core : probe ? probes : events;
            queue.Enqueue((sequence++, $"[{DateTimeOffset.UtcNow:O}] {text[..Math.Min(text.Length, 1800)]}"));
            while (queue.Count > (udpDiagnostic ? 128 : fromCore ? 160 : 80)) queue.Dequeue();
        }
    }

    /// <summary>
    /// Observations are pruned against the given time before merging.
    /// </summary>
    public string[] Snapshot(DateTimeOffset? at = null) { lock (sync) { PruneObservations(at ?? DateTimeOffset.UtcNow); return events.Concat(probes).Concat(core)
        .Concat(udp).Concat(tcpDiagnostic).Concat(udpSummaries.Values).Concat(observations.Select(item => (item.Order, item.Line)))
        .OrderBy(item => item.Order).Select(item => item.Line).ToArray(); } }
}
