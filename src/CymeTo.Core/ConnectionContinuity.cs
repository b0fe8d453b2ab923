namespace CymeTo.Core;

/// <summary>Decides whether an unsuccessful service-owned connection may touch local routing.</summary>
public static class ConnectionContinuity
{
    /// <summary>Pure failure boundary for an unsuccessful connection attempt.</summary>
    public static FailedConnectionAction AfterFailure(
        Exception failure, bool applied, bool previousStillRunning, bool sameGeneration)
    {
        // A failure before the new configuration was applied leaves routing alone, unless the
        // native code says access is revoked, an update is required, or the subscription is
        // restricted.
        if (!applied && (failure is not NativeRoutingException native ||
            native.Code is not ("revoked" or "update-required") &&
            !SubscriptionClient.Restricted(native.Code)))
        {
            // The previous connection is kept only when it is still running and belongs to the
            // same generation; otherwise nothing is touched.
            return previousStillRunning && sameGeneration
                ? FailedConnectionAction.PreservePrevious
                : FailedConnectionAction.LeaveUnchanged;
        }
        // Reached when the attempt had already applied routing, or access is no longer allowed, so
        // the connection must be stopped.
        return FailedConnectionAction.Stop;
    }
}
