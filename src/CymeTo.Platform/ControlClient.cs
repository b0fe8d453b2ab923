using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using CymeTo.Core;

namespace CymeTo.Platform;

/// <summary>One request and one reply over the service's control pipe, framed by ControlProtocol.</summary>
public static class ControlClient
{
    public const string PipeName = "BraleLio.Control.v1";
    const int ConnectMilliseconds = 3000;

    /// <summary>
    /// Fails only with IOException, TimeoutException (pipe not listening), OperationCanceledException,
    /// UnauthorizedAccessException (pipe ACL) or Win32Exception, the types every caller retries on.
    /// A pipe the service closes without a reply (an unauthorized caller) ends in ReadAsync's
    /// IOException; a malformed reply is reported as IOException too.
    /// </summary>
    public static async Task<ControlReply> SendAsync(ControlRequest request, CancellationToken token)
    {
        // Identification lets the service read the caller's token without being able to act as it.
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(ConnectMilliseconds, token);
        try
        {
            await ControlProtocol.WriteAsync(pipe, request, token);
            return await ControlProtocol.ReadAsync<ControlReply>(pipe, token);
        }
        catch (Exception problem) when (problem is JsonException or InvalidDataException) { throw new IOException("control.reply-invalid", problem); }
    }
}
