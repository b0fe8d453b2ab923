using System.Text.RegularExpressions;

namespace CymeTo.Service;

/// <summary>
/// State of the TUN adapter: present, holding 172.29.255.1 and using DNS 172.29.255.2. The
/// default value (no adapter) is never Ready.
/// </summary>
internal readonly record struct TunSnapshot(bool Present, bool Address, bool Dns)
{
    internal bool Ready => Present && Address && Dns;
}

internal static class TunReadiness
{
    /// <summary>
    /// Polls until the adapter is ready. A core that stops running fails as core.exited; at the
    /// end of the budget a missing adapter is network.tun-not-ready and an adapter without its
    /// address or DNS is network.routes-dns-not-ready.
    /// </summary>
    internal static async Task WaitAsync(Func<TunSnapshot> snapshot, Func<bool> isRunning, Action<string> log,
        CancellationToken token, TimeSpan? budget = null)
    {
        var deadline = DateTime.UtcNow + (budget ?? TimeSpan.FromSeconds(30));
        TunSnapshot? previous = null;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (!isRunning()) throw new IOException("core.exited");
            var current = snapshot();
            // Only changes are logged, so a long wait does not flood the journal.
            if (current != previous)
                log($"TUN adapter: present={current.Present}; address={current.Address}; dns={current.Dns}.");
            previous = current;
            if (current.Ready) return;
            if (DateTime.UtcNow >= deadline)
                throw new IOException(current.Present ? "network.routes-dns-not-ready" : "network.tun-not-ready");
            await Task.Delay(200, token);
        }
    }
}

internal static class TunStartupRecovery
{
    /// <summary>Adapter failures that the core reports while it creates the TUN device.</summary>
    internal enum Failure { None, AdapterSetup, AdapterConflict }

    private static readonly Regex Tun = new(@"\b(?:wintun|tun)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Failed = new(@"\b(?:fail\w*|error|unable|cannot|could not|denied)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Device = new(@"\b(?:create\w*|open\w*|adapter|interface|device|driver|session)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Conflict = new(@"already exists|in use", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Classifies one core output line; only a failing TUN/Wintun device line counts.</summary>
    internal static Failure Classify(string line) =>
        !Tun.IsMatch(line) || !Failed.IsMatch(line) || !Device.IsMatch(line) ? Failure.None
        : Conflict.IsMatch(line) ? Failure.AdapterConflict : Failure.AdapterSetup;

    /// <summary>
    /// Runs the attempt; when it fails after the core reported an adapter failure, resets once and
    /// retries. A second adapter failure ends as network.adapter-setup-failed (or
    /// network.adapter-in-use for a name conflict); other failures pass through unchanged.
    /// </summary>
    internal static async Task RunAsync(Func<Task> attempt, Func<Failure> failure, Func<Task> reset,
        Action<string> log, CancellationToken token)
    {
        for (var round = 1; ; round++)
        {
            try { await attempt(); return; }
            catch (Exception error) when (!token.IsCancellationRequested && failure() != Failure.None)
            {
                var kind = failure();
                log($"tun.startup-failed; kind={kind}; attempt={round}; error={error.Message}");
                if (round == 2)
                    throw new IOException(kind == Failure.AdapterConflict ? "network.adapter-in-use" : "network.adapter-setup-failed", error);
                await reset();
                token.ThrowIfCancellationRequested();
                log("tun.startup-retry; after=adapter-reset");
            }
        }
    }
}
