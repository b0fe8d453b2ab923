/*
 * Runs cleanup on the thread pool and waits at most a budget no larger than TunTeardown.Budget. A
 * timeout throws IOException while the task keeps running.
 */
namespace CymeTo.Core;

// One cleanup at a time: work that outlives the budget stays pending, so later calls wait on it instead of starting another.
public sealed class BoundedTunCleanup
{
    private readonly TimeSpan budget;
    private Task? pending;
    private readonly object sync = new();

    public BoundedTunCleanup(TimeSpan? budget = null)
    {
        this.budget = budget ?? TunTeardown.Budget;
        if (this.budget <= TimeSpan.Zero || this.budget > TunTeardown.Budget) throw new ArgumentOutOfRangeException(nameof(budget));
    }

    public void Run(Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        Task claimed;
        lock (sync)
        {
            if (pending is null)
            {
                pending = Task.Run(cleanup);
                // Reads the exception of a faulted task, so a failure nobody awaits is still
                // observed.
                _ = pending.ContinueWith(static failed => _ = failed.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            claimed = pending;
        }
        var completed = false;
        try
        {
            try { completed = claimed.Wait(budget); }
            catch (AggregateException) { completed = true; }
            if (!completed) throw new IOException("network.adapter-cleanup-timeout");
            claimed.GetAwaiter().GetResult();
        }
        finally
        {
            // Only a caller that saw the task end clears it, and only if it is still the pending
            // one.
            if (completed) lock (sync) _ = ReferenceEquals(pending, claimed) ? pending = null : null;
        }
    }
}
