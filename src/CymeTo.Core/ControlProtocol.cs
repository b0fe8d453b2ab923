using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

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
/// reach it (Phase "NotInstalled", "ServiceStopped" or "NotResponding").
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

/// <summary>
/// One control message on the pipe: a 4-byte little-endian length, then that many bytes of UTF-8
/// JSON. Both sides refuse a message over 4 MiB, which holds the largest log reply.
/// </summary>
public static class ControlProtocol
{
    public const int MaximumMessage = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// A stream that ends before a whole message, or a length over the limit, throws IOException;
    /// malformed JSON throws JsonException, and a JSON null InvalidDataException.
    /// </summary>
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > MaximumMessage) throw new IOException("control.size");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return JsonSerializer.Deserialize<T>(body, Options) ?? throw new InvalidDataException("control.message");
    }

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        if (body.Length > MaximumMessage) throw new IOException("control.size");
        var frame = new byte[4 + body.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// Seconds a connect request may take, for the service and the client alike; the service ends
    /// its own startup five seconds sooner, so one budget holds for the ordinary and native paths.
    /// </summary>
    public static int ConnectTimeout(NativeConnectionIntent? intent) => StartupHealth.ControlTimeoutSeconds;
}
