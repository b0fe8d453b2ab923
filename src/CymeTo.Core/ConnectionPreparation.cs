/*
 * Decides from a service status reply whether the local service component is usable, and otherwise
 * runs confirmation, installation and a re-check.
 */
namespace CymeTo.Core;

/// <summary>Pure readiness rules for the local service component.</summary>
public static class ConnectionPreparation
{
    public static bool Ready(ControlReply reply, string version) =>
        reply.Version == 1 && reply.Ok && reply.ServiceVersion == version
        && reply.Phase is "Disconnected" or "Failed" or "Connected";

    public static async Task<bool> EnsureAsync(
        ControlReply current, string version, Func<bool> confirm,
        Func<Task<bool>> install, Func<Task<ControlReply>> inspect, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var action = ActionFor(current, version);
        if (action == ComponentAction.None) return true;
        // Wait returns false without asking; Install, Start and Update all share the
        // confirm-then-install path.
        if (action == ComponentAction.Wait || !confirm()) return false;
        token.ThrowIfCancellationRequested();
        if (!await install()) return false;
        token.ThrowIfCancellationRequested();
        var after = await inspect();
        token.ThrowIfCancellationRequested();
        // After installing, Connected is not accepted: the component must report the expected
        // version and be idle.
        return Ready(after, version) && after.Phase is "Disconnected" or "Failed";
    }

    public static ComponentAction ActionFor(ControlReply reply, string version)
    {
        if (Ready(reply, version)) return ComponentAction.None;
        if (reply.Phase == "NotInstalled") return ComponentAction.Install;
        if (reply.Phase == "ServiceStopped") return ComponentAction.Start;
        // An update is offered only when a working service of another version is idle; any other
        // reply gives Wait.
        return reply.Version == 1 && reply.Ok && reply.ServiceVersion != null
            && reply.ServiceVersion != version && reply.Phase is "Disconnected" or "Failed"
            ? ComponentAction.Update : ComponentAction.Wait;
    }
}
