/*
 * Decides whether a service can be updated now by inspecting its control reply, asking for
 * confirmation, then inspecting again because the state may have shifted meanwhile. Disconnect
 * runs only when both inspections give a Disconnect verdict, and readiness afterwards is judged
 * from a third reply. Cancellation is checked between steps, and the token is not passed to the
 * delegates.
 */
namespace CymeTo.Core;

public static class UpdatePreparation
{
    public static UpdateServiceAction ActionFor(ControlReply reply)
    {
        if (reply.Version != 1) return UpdateServiceAction.Unknown;
        // A missing or stopped service counts as ready even though its reply is not Ok.
        if (!reply.Ok && (reply.Phase is "NotInstalled" or "ServiceStopped")) return UpdateServiceAction.Ready;
        if (!reply.Ok) return UpdateServiceAction.Unknown;

        // A Disconnected reply that still carries a ProfileId falls through to Unknown.
        return reply.Phase switch
        {
            "Disconnected" when reply.ProfileId is null => UpdateServiceAction.Ready,
            "Connected" or "Failed" => UpdateServiceAction.Disconnect,
            "Connecting" or "Verifying" or "Stopping" => UpdateServiceAction.Wait,
            _ => UpdateServiceAction.Unknown
        };
    }

    public static async Task<UpdatePreparationResult> PrepareAsync(
        Func<Task<ControlReply>> inspect,
        Func<ControlReply, bool> confirm,
        Func<Task> disconnect,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var initial = await inspect();
        token.ThrowIfCancellationRequested();
        var action = ActionFor(initial);
        if (action == UpdateServiceAction.Wait) return UpdatePreparationResult.Wait;
        if (action == UpdateServiceAction.Unknown) return UpdatePreparationResult.Unknown;

        // Confirmation is asked even when the first reply is already Ready.
        if (!confirm(initial)) return UpdatePreparationResult.Cancelled;

        token.ThrowIfCancellationRequested();

        var confirmed = await inspect();
        token.ThrowIfCancellationRequested();
        var confirmedAction = ActionFor(confirmed);
        if (confirmedAction == UpdateServiceAction.Ready) return UpdatePreparationResult.Ready;
        // For example, Ready before confirmation and Disconnect after it, or Disconnect then Wait,
        // both give Changed.
        if (action != UpdateServiceAction.Disconnect || confirmedAction != UpdateServiceAction.Disconnect) return UpdatePreparationResult.Changed;

        await disconnect();
        token.ThrowIfCancellationRequested();
        // Readiness is judged from a fresh reply, not from disconnect returning, so a tunnel that
        // is still up yields DisconnectUnconfirmed.
        var result = await inspect();
        token.ThrowIfCancellationRequested();
        return ActionFor(result) == UpdateServiceAction.Ready ? UpdatePreparationResult.Ready : UpdatePreparationResult.DisconnectUnconfirmed;
    }
}
