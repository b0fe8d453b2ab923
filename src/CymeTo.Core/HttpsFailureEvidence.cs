/*
 * Turns an exception chain into a one-line evidence string. Each level gets its category and
 * HResult, and the exception message is never included. It walks InnerException links from the
 * outer error inward.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace CymeTo.Core;

public static class HttpsFailureEvidence
{
    public static string Describe(Exception error)
    {
        var records = new List<string>();
        // Stops after six records, so a deep chain yields at most six entries, listed outermost
        // first.
        for (var current = error; current is not null && records.Count < 6; current = current.InnerException)
        {
            // The first matching arm wins. SocketException derives from Win32Exception, so it must
            // stay above that arm to be labelled socket.
            var kind = current switch
            {
                HttpRequestException => "http",
                AuthenticationException => "tls",
                SocketException => "socket",
                Win32Exception => "win32",
                OperationCanceledException => "cancelled",
                TimeoutException => "timeout",
                IOException => "io",
                _ => "other"
            };
            // Only Win32Exception and its subtypes add the native code, as eight uppercase hex
            // digits.
            var native = current is Win32Exception win
                ? $",native=0x{win.NativeErrorCode:X8}" : "";
            records.Add($"{kind},hr=0x{current.HResult:X8}{native}");
        }

        return "https.failure-chain; " + string.Join(" > ", records);
    }
}
