/*
 * Tracks a connection's lifecycle as an immutable snapshot of phase and profile id. Each method
 * checks the current phase and throws InvalidOperationException on an illegal move, so callers
 * must follow ComponentReady, Begin, then Advance.
 */
namespace CymeTo.Core;

public sealed record ConnectionSnapshot(ConnectionPhase Phase, string? ProfileId=null);

public sealed class ConnectionState
{
    /// <summary>
    /// Starts Unavailable; only ComponentReady leaves that phase, and only once.
    /// </summary>
    public ConnectionSnapshot Current{get;private set;}=new(ConnectionPhase.Unavailable);
    public void ComponentReady(){if(Current.Phase!=ConnectionPhase.Unavailable)throw new InvalidOperationException("connection.transition");Current=new(ConnectionPhase.Disconnected);}
    /// <summary>
    /// A new attempt is allowed only from Disconnected or Failed, and the phase check comes before
    /// the id check.
    /// </summary>
    public void Begin(string id){if(Current.Phase is not (ConnectionPhase.Disconnected or ConnectionPhase.Failed))throw new InvalidOperationException("connection.busy");if(string.IsNullOrWhiteSpace(id))throw new ArgumentException("connection.profile");Current=new(ConnectionPhase.Preparing,id);}
    public void Advance(ConnectionPhase next,bool tunnelAndRoutesReady=false,bool httpsViaTunnel=false)
    {
        // Allowed: Preparing to Connecting; Connecting to Verifying once tunnelAndRoutesReady is
        // set; Verifying to Connected once both flags are set; any phase but Unavailable to
        // Failed; an active or failed phase to Disconnecting; Disconnecting to Disconnected.
        var valid=(Current.Phase,next) is(ConnectionPhase.Preparing,ConnectionPhase.Connecting)||(Current.Phase,next) is(ConnectionPhase.Connecting,ConnectionPhase.Verifying)&&tunnelAndRoutesReady||(Current.Phase,next) is(ConnectionPhase.Verifying,ConnectionPhase.Connected)&&tunnelAndRoutesReady&&httpsViaTunnel||next==ConnectionPhase.Failed&&Current.Phase!=ConnectionPhase.Unavailable||Current.Phase is ConnectionPhase.Preparing or ConnectionPhase.Connecting or ConnectionPhase.Verifying or ConnectionPhase.Connected or ConnectionPhase.Failed&&next==ConnectionPhase.Disconnecting||Current.Phase==ConnectionPhase.Disconnecting&&next==ConnectionPhase.Disconnected;
        if(!valid)throw new InvalidOperationException("connection.transition");
        // The profile id is kept through every phase and cleared only on Disconnected.
        Current=new(next,next==ConnectionPhase.Disconnected?null:Current.ProfileId);
    }
}
