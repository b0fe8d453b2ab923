/*
 * Keeps a lock-guarded list of owners whose stop is unconfirmed, and refuses starts and guarded
 * actions while that list is non-empty. An owner leaves the list only when its StopJoin succeeds
 * within the budget and Retire has run.
 */
using System.Diagnostics;
namespace CymeTo.Core;
public sealed class RetainedOwnerBarrier {
    readonly object sync = new();
    readonly List<IStopJoinOwner> retained = new();
    public bool Blocked { get { lock (sync) return retained.Count != 0; } }
    /// <summary>
    /// Budgets must lie in (0, 4 s]; zero, negative or longer values throw.
    /// </summary>
    static void Validate(TimeSpan budget) { if (budget <= TimeSpan.Zero || budget > TimeSpan.FromSeconds(4)) throw new ArgumentOutOfRangeException(nameof(budget)); }
    public void Start(IStopJoinOwner owner, Action start) {
        ArgumentNullException.ThrowIfNull(owner); ArgumentNullException.ThrowIfNull(start);
        lock(sync) {
            if(retained.Count!=0) throw new IOException("core.stop-timeout");
            // A start that throws leaves its owner retained, so later starts fail until Stop or
            // EnsureClear completes that owner.
            try { start(); } catch { if(!retained.Any(item=>item==owner)) retained.Add(owner); throw; }
        }
    }
    public void WhenClear(Action action) { ArgumentNullException.ThrowIfNull(action); lock(sync){ if(retained.Count!=0) throw new IOException("core.stop-timeout"); action(); } }
    public void Stop(IStopJoinOwner owner, TimeSpan budget) { ArgumentNullException.ThrowIfNull(owner); Validate(budget); lock(sync){ if(!retained.Any(item=>item==owner)) retained.Add(owner); Complete(owner,budget); } }
    public void EnsureClear(TimeSpan budget) {
        Validate(budget); lock(sync){ var watch=Stopwatch.StartNew();
            // Iterates a copy because Complete removes entries from the list. All owners share one
            // budget: with 4 s and a first join taking 3 s, the next owner gets about 1 s.
            foreach(var owner in retained.ToArray()){ var remaining=budget-watch.Elapsed; if(remaining<=TimeSpan.Zero) throw new IOException("core.stop-timeout"); Complete(owner,remaining); }
        }
    }
    void Complete(IStopJoinOwner owner, TimeSpan budget) { if(!owner.StopJoin(budget)) throw new IOException("core.stop-timeout"); owner.Retire(); retained.RemoveAll(item=>item==owner); }
}
