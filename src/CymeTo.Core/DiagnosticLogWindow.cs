namespace CymeTo.Core;

/// <summary>Identifies one file exactly; a changed time or length means new content.</summary>
public readonly record struct DiagnosticLogCursor(long CreatedTicks, long Length);

/// <summary>The bounded durable read selected for one application log view.</summary>
public readonly record struct DiagnosticLogRead(
    long Start, int Count, string Coverage, bool Truncated);

/// <summary>Selects a tail after a snapshot and a bounded delta inside one file.</summary>
public static class DiagnosticLogWindow
{
    /// <summary>Returns the complete delta when affordable, else its beginning.</summary>
    public static DiagnosticLogRead Plan(DiagnosticLogCursor? before, long createdTicks,
        long length, int limit)
    {
        // limit must be from 1 to 262144, because the count is cast to int.
        if (length < 0 || limit is < 1 or > 262_144) throw new ArgumentOutOfRangeException(length < 0 ? nameof(length) : nameof(limit));
        // The delta applies only when the creation time is the same and the file has not shrunk. A
        // shorter file means it was truncated or replaced.
        bool delta = before is { } observed && observed.CreatedTicks == createdTicks
            && observed.Length <= length;
        long previous = delta ? before!.Value.Length : 0;
        long available = length - previous;
        // This reads the newest bytes. For example, with previous 100, length 1000 and limit 256,
        // the start is 744 and the count is 256, and Truncated is true.
        int count = (int)Math.Min(available, limit);
        return new DiagnosticLogRead(length - count, count,
            before is null ? "historical-tail" : delta ? "after-snapshot-byte-delta" : "new-or-rotated-file",
            available > limit);
    }
}

/// <summary>Owns one cancellable diagnostic worker and prevents repeated waits.</summary>
public sealed class DiagnosticSnapshotCache
{
    /// <summary>
    /// The global worker limits collection to one at a time across all cache instances.
    /// </summary>
    private static readonly object GlobalSync = new();
    private static Task? globalWorker;
    private readonly object sync = new();
    private string[] cached = [];
    private readonly CancellationTokenSource cancellation = new();
    private Task? worker;
    private string requested = "none", capturedAttempt = "none";
    /// <summary>The attempt currently being captured; only one detached worker may exist.</summary>
    private string collecting = "none";
    private DateTimeOffset captured = DateTimeOffset.MinValue;
    private DateTimeOffset next = DateTimeOffset.MinValue;
    private bool closing;
    private bool released;

    /// <summary>Returns the cached extended diagnostics and starts at most one refresh.</summary>
    public string[] Read(Func<CancellationToken, string[]> collect, string? attempt = null, bool invalidate = false)
    {
        lock (sync)
        {
            // Only a 16-character lowercase hex attempt id is echoed back. Any other value becomes
            // "none".
            requested = attempt?.Length == 16 && attempt.All(char.IsAsciiHexDigitLower) ? attempt : "none";
            if (invalidate) next = DateTimeOffset.MinValue;
            // A refresh runs every ten seconds, or sooner when a different attempt is requested.
            if (!closing && (worker is null || worker.IsCompleted) && (DateTimeOffset.UtcNow >= next || requested != collecting))
            {
                lock (GlobalSync) if (globalWorker is null || globalWorker.IsCompleted)
                {
                    string exactAttempt = requested;
                    collecting = requested;
                    next = DateTimeOffset.UtcNow.AddSeconds(10);
                    // The cancellation token is disposed inside the worker when closing has
                    // already given up waiting. The released flag makes sure it is disposed only
                    // once.
                    worker = Task.Run(() =>
                    {
                        string[] fresh;
                        try { fresh = collect(cancellation.Token); }
                        catch { fresh = ["diagnostics.extended-unavailable; metadata-only"]; }
                        finally
                        {
                            // Only this worker can finish while closing while holding sync.
                            lock (sync) if (closing && !released) { cancellation.Dispose(); released = true; }
                        }
                        lock (sync) { cached = fresh; captured = DateTimeOffset.UtcNow; capturedAttempt = exactAttempt; }
                    });
                    globalWorker = worker;
                }
            }
            // The result is still pending when the cached data belongs to a different attempt.
            bool pending = worker is { IsCompleted: false } || requested != capturedAttempt;
            return [$"diagnostics.extended; state={(pending ? "pending" : "cached")}; requested-attempt={requested}; captured-attempt={capturedAttempt}; captured={(captured == default ? "none" : captured.ToString("O"))}; basic-journal=current", ..cached];
        }
    }

    /// <summary>Prevents new collection and waits for the worker, but never beyond the budget.</summary>
    public bool StopAndJoin(TimeSpan budget)
    {
        Task? current;
        // The worker is cancelled before it is joined. If the wait times out, disposal is left to
        // the worker itself.
        lock (sync) { closing = true; if (!released) cancellation.Cancel(); current = worker; }
        // A null worker counts as finished.
        bool finished = current?.Wait(budget) != false;
        if (!finished) return false;
        lock (sync) if (!released) { cancellation.Dispose(); released = true; }
        return true;
    }
}
