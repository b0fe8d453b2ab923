using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CymeTo.Core;

namespace CymeTo.Core;

/// <summary>Allow only the exact Windows identity that owns the current service generation.</summary>
public static class ControlAuthorization
{
    /// <summary>
    /// A null caller identity is always refused; an administrator who is not the owner may only
    /// issue "status".
    /// </summary>
    public static bool Allows(string? owner, string? actual, bool administrator, string command) =>
        actual is not null && (StringComparer.Ordinal.Equals(owner, actual) ||
            administrator && command == "status");
}

/// <summary>Versioned request sent to the Windows service from the GUI.</summary>
public sealed record ControlRequest(
    int Version,
    string Command,
    string? ProfileId = null,
    JsonObject? Config = null,
    UserRouting? Routing = null,
    NativeConnectionIntent? Native = null,
    ConnectionAttemptDiagnostic? Attempt = null);

/// <summary>
/// Versioned status/result frame the Windows service writes on the control pipe. FromService is
/// true for every reply the service writes and false for one the client makes when it could not
/// reach it (Phase "NotInstalled" or "ServiceStopped").
/// </summary>
public sealed record ControlReply(
    int Version,
    bool Ok,
    string Phase,
    string? ProfileId,
    string? Error,
    string[]? Logs,
    string? ServiceVersion,
    NativeConnectionInfo? Native,
    bool? OrdinaryRouteWorking,
    string? FailureId,
    bool FromService,
    bool? BypassMaintenance,
    NativeTransportMode? BypassMaintenanceTransport,
    string[]? AttemptContext,
    string[]? LastFailedAttempt);
