namespace CymeTo.Core;

/// <summary>Source of wall-clock and monotonic time.</summary>
public interface INativeClock
{
    double Wall { get; }
    double Monotonic { get; }
}

/// <summary>Owner of work that can be stopped within a time budget and then retired.</summary>
public interface IStopJoinOwner
{
    bool StopJoin(TimeSpan budget);
    void Retire();
}
