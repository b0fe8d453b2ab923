/*
 * Sends one request to the native routing API over HTTPS, after checking its transport, path,
 * body, size cap and headers against fixed allow-lists. Each failure becomes a
 * NativeRoutingException with a short code. Non-OK statuses map to codes such as "rate-limited" or
 * "wrong-egress". An OK JSON body is read up to the request's cap and returned with the server's
 * clock from the Date header, parsed by ServerDate, a maintenance flag and a timing.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

public static class NativeRoutingHttp
{
    /// <summary>
    /// Returns Unix seconds only for an RFC 1123 date that re-formats to exactly the same text, so
    /// "Sun, 06 Nov 1994 08:49:37 GMT" gives 784111777. A null date, any Age other than absent or
    /// "0", or a pre-1970 time throws "server-time-invalid".
    /// </summary>
    public static double ServerDate(string date, string? age = null)
    {
        if (date == null
            || age is not (null or "0")
            || !DateTimeOffset.TryParseExact(
                date,
                "r",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed)
            || parsed.ToString("r", System.Globalization.CultureInfo.InvariantCulture) != date
            || parsed.ToUnixTimeSeconds() < 0)
        {
            throw new NativeRoutingException("server-time-invalid");
        }
        return parsed.ToUnixTimeSeconds();
    }

    public static async Task<NativeApiReply> Send(
        NativeApiRequest request,
        HttpMessageHandler handler,
        CancellationToken cancellation)
    {
        // Only "session" may carry a body, at most 2048 bytes, and Maximum must be 1 to
        // 10,000,000. Private-carrier calls other than "status" need X-Native-Bypass "1" and a
        // Via. "session" and "capacity" also need a private-control Via with a proxy and no
        // configuration.
        if (request.Transport is not (NativeTransportMode.Legacy or NativeTransportMode.PrivateCarrier)
            || request.Path is not ("session" or "capacity" or "probe" or "status")
            || (request.Path == "session") != (request.Body != null)
            || request.Body is { Length: > 2048 }
            || request.Maximum is < 1 or > 10_000_000
            || (request.Transport == NativeTransportMode.PrivateCarrier
                && request.Path != "status"
                && (request.Headers.GetValueOrDefault("X-Native-Bypass") != "1"
                    || request.Via == null
                    || request.Path is "session" or "capacity"
                        && (!request.Via.PrivateControl
                            || request.Via.Proxy == null
                            || request.Via.Configuration != null))))
        {
            throw new NativeRoutingException("format");
        }
        // The linked token ends on caller cancellation or after 10 seconds, and it also bounds the
        // body reads below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        // The infinite client timeout leaves the linked token as the only deadline; this
        // constructor also disposes the handler along with the client.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var message = new HttpRequestMessage(
            request.Body == null ? HttpMethod.Get : HttpMethod.Post,
            $"https://{NativeRoutingPolicy.Host}/native/v1/" + request.Path);
        message.Headers.Accept.ParseAdd("application/json");
        message.Headers.UserAgent.ParseAdd("CymeToVPN-native/1");
        message.Headers.AcceptEncoding.ParseAdd("identity");
        message.Headers.Add("X-Native-Transport", request.Transport == NativeTransportMode.PrivateCarrier ? "private-v2" : "cdn-1");
        message.Headers.Add("X-CymeTo-Platform", "windows");
        message.Headers.Add("X-App-Version", SubscriptionClient.AppVersion);
        message.Headers.CacheControl = new() { NoCache = true };
        // Caller headers must be on this list, with values of 1 to 256 letters, digits, spaces,
        // underscores, dots or hyphens.
        foreach (var (name, value) in request.Headers)
        {
            if (name is not ("Authorization" or "X-Device-ID" or "X-Native-Rebalance" or "X-Native-Route-ID" or "X-Native-Challenge" or "X-Native-Bypass")
                || !Regex.IsMatch(value, @"\A[A-Za-z0-9 _.\-]{1,256}\z"))
            {
                throw new NativeRoutingException("format");
            }
            message.Headers.Add(name, value);
        }
        if (request.Body is { } body)
        {
            message.Content = new ByteArrayContent(body);
            message.Content.Headers.ContentType = new("application/json");
        }
        try
        {
            // Reading only headers first lets the body be streamed under the size cap. The
            // returned duration is timed from here, so it covers the checks and the body read.
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            var elapsed = Stopwatch.GetTimestamp();
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // The access state has "subscription." replaced by "account-". Without the header,
                // or with a null state, the code is "unauthorized".
                var accessState = response.Headers.TryGetValues("X-CymeTo-Access", out var access)
                    ? SubscriptionClient.AccessState(access.SingleOrDefault())?.Replace("subscription.", "account-")
                    : null;
                throw new NativeRoutingException(accessState ?? "unauthorized");
            }
            if (response.StatusCode == HttpStatusCode.UpgradeRequired) throw new NativeRoutingException("update-required");
            // The bypass-state header may appear at most once and hold only "maintenance" or
            // "available". It is checked for every status except 401, 403 and 426.
            var states = response.Headers.TryGetValues("X-CymeTo-Bypass-State", out var stateValues) ? stateValues.ToArray() : [];
            if (states.Length > 1 || states.SingleOrDefault() is not (null or "maintenance" or "available"))
                throw new NativeRoutingException("format");
            var state = states.SingleOrDefault();
            // A 503 becomes "bypass-maintenance" only if both headers agree; otherwise it falls
            // through to "unavailable".
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable
                && state == "maintenance"
                && response.Headers.TryGetValues("X-CymeTo-Error", out var errorValues)
                && errorValues.SingleOrDefault() == "bypass-maintenance")
            {
                throw new NativeRoutingException("bypass-maintenance");
            }
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new NativeRoutingException("rate-limited");
            if (response.StatusCode == HttpStatusCode.Conflict) throw new NativeRoutingException("wrong-egress");
            if (response.StatusCode != HttpStatusCode.OK) throw new NativeRoutingException("unavailable");
            // A missing Content-Length compares as false and passes here, and the read loop still
            // enforces the cap.
            if (response.Content.Headers.ContentType?.MediaType != "application/json"
                || response.Content.Headers.ContentLength > request.Maximum
                || response.Content.Headers.ContentEncoding.Any(e => e != "identity"))
                throw new NativeRoutingException("format");
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                if (count == 0) break;
                // The check runs before writing, so with a cap of 10000, a 2000-byte chunk after
                // 8192 bytes throws instead of growing the buffer.
                if (output.Length + count > request.Maximum) throw new NativeRoutingException("format");
                output.Write(buffer, 0, count);
            }
            // Exactly one Date and at most one Age header are required.
            var dates = response.Headers.TryGetValues("Date", out var dateValues) ? dateValues.ToArray() : [];
            var ages = response.Headers.TryGetValues("Age", out var ageValues) ? ageValues.ToArray() : [];
            if (dates.Length != 1 || ages.Length > 1) throw new NativeRoutingException("server-time-invalid");
            return new(
                output.ToArray(),
                ServerDate(dates[0], ages.SingleOrDefault()),
                state == null ? null : state == "maintenance",
                Stopwatch.GetElapsedTime(elapsed).TotalSeconds);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            { throw new NativeRoutingException("unavailable"); }
        catch (HttpRequestException) { throw new NativeRoutingException("unavailable"); }
        catch (IOException) { throw new NativeRoutingException("unavailable"); }
    }
}
