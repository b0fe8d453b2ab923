namespace CymeTo.Core;
public sealed class ServiceRevocationRecovery {
    string? observedFailure;
    public bool ShouldRecheck(ControlReply reply) {
        // Failed replies never trigger a recheck and leave the recorded failure unchanged.
        if(!reply.Ok) return false;
        if(reply.Phase!="Failed" || ConnectionErrors.Code(reply.Error)!="native.revoked") { observedFailure=null;return false; }
        // Allow one recheck per failure, so several trailing poll frames cannot
        // trigger the same blocking request repeatedly.
        var current=reply.FailureId??"legacy-revocation"; if(observedFailure==current)return false;observedFailure=current;return true;
    }
    public void ConnectionAttemptStarted(){observedFailure=null;}
}
