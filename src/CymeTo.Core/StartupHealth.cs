/*
 * Chooses a startup verification time budget from the config, runs the HTTPS probe retry loop
 * within it, and records probe progress so a failure can be classified. WaitAsync ends on success,
 * timeout, cancellation or core exit.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public static class StartupHealth
{
    public const int ControlTimeoutSeconds = 240;
    public static readonly TimeSpan PreparationBudget = TimeSpan.FromSeconds(80);
    /// <summary>
    /// 120 s only when some balancer has a nonblank fallbackTag and an observatory or
    /// burstObservatory section exists; otherwise 20 s.
    /// </summary>
    public static TimeSpan Budget(JsonObject config)
    {
        var hasFallback = (config["routing"]?["balancers"] as JsonArray)?.OfType<JsonObject>()
            .Any(b => !string.IsNullOrWhiteSpace(Subscription.Text(b, "fallbackTag")));
        return TimeSpan.FromSeconds(hasFallback == true &&
            (config["observatory"] != null || config["burstObservatory"] != null) ? 120 : 20);
    }

    /// <summary>
    /// elapsed and delay are injectable so tests can control time. Each round probes for at most 8
    /// s, then pauses at most 1 s, both clipped to the remaining budget. For example, with 5 s left
    /// the probe gets 5 s.
    /// </summary>
    public static async Task WaitAsync(TimeSpan budget,
        Func<TimeSpan, CancellationToken, Task<bool>> probe, Func<bool> isRunning,
        Action<string> log, CancellationToken token,
        Func<TimeSpan>? elapsed = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        var watch = Stopwatch.StartNew();
        elapsed ??= () => watch.Elapsed;
        delay ??= Task.Delay;
        var attempt = 0;
        while (elapsed() < budget)
        {
            token.ThrowIfCancellationRequested();
            if (!isRunning()) throw new IOException("core.exited");
            var slice = budget - elapsed();
            // Time can pass between the loop test and here, so the slice is rechecked.
            if (slice <= TimeSpan.Zero) break;
            log($"HTTPS verification round {++attempt}; {Math.Ceiling(slice.TotalSeconds)}s remaining.");
            var ok = await probe(TimeSpan.FromSeconds(Math.Min(8, slice.TotalSeconds)), token);
            token.ThrowIfCancellationRequested();
            // Rechecked after the probe so that a core that died mid-probe reports core.exited
            // rather than a retry.
            if (!isRunning()) throw new IOException("core.exited");
            if (ok) return;
            slice = budget - elapsed();
            if (slice > TimeSpan.Zero)
                await delay(TimeSpan.FromMilliseconds(Math.Min(1000, slice.TotalMilliseconds)), token);
        }
        // Cancellation takes precedence over the timeout code.
        token.ThrowIfCancellationRequested();
        throw new IOException("network.https-failed");
    }
}

public sealed class StartupProbeEvidence
{
    private int transport, captureStage;
    public void TransportReady() => Interlocked.Exchange(ref transport, 1);
    /// <summary>
    /// The compare-exchange loop only raises the stage. Concurrent callers keep the highest value,
    /// and lower or equal stages return early.
    /// </summary>
    public void CaptureReached(int stage)
    {
        if (stage is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(stage));
        int seen;
        do
        {
            seen = Volatile.Read(ref captureStage);
            if (seen >= stage) return;
        } while (Interlocked.CompareExchange(ref captureStage, stage, seen) != seen);
    }
    /// <summary>
    /// Without transport readiness the result is plain HTTPS failure. Otherwise it names the step
    /// after the highest stage reached: 0 gives DNS, 1 gives TCP and 2 gives HTTPS.
    /// </summary>
    public string FailureCode => Volatile.Read(ref transport) == 0
        ? "network.https-failed"
        : Volatile.Read(ref captureStage) switch
        {
            0 => "network.tun-dns-failed", 1 => "network.tun-tcp-failed", _ => "network.tun-https-failed"
        };
}
