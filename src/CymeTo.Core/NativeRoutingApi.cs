/*
 * Opens a time-limited session with a native routing service through an injected transport, then
 * uses that session for capacity queries and route probes. Open anchors server time to a monotonic
 * clock reading, so later checks never depend on the wall clock. Each authenticated call builds
 * its headers from the session, which re-checks expiry before the request, and most calls check it
 * again after the reply. Every transport reply passes through Observed, which reports the
 * maintenance state. Send picks private-carrier or legacy mode, and in legacy mode it retries once
 * over a bootstrap route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CymeTo.Core;

public sealed record NativeApiSession(NativeCatalog Catalog, string Token, string Device, double Deadline, double Started, double ServerAtStart)
{
    /// <summary>
    /// Adds the monotonic time elapsed since Started to ServerAtStart. For example, ServerAtStart
    /// 1000, Started 50 and Monotonic 80 give 1030. A negative or non-finite elapsed time counts as
    /// expiry.
    /// </summary>
    public double ServerNow(INativeClock clock)
    {
        double elapsed = clock.Monotonic - Started;
        if (!double.IsFinite(elapsed) || elapsed < 0) {
            throw new NativeRoutingException("expired");
        }
        return ServerAtStart + elapsed;
    }
    /// <summary>
    /// Requires a 25-second margin before both the local deadline and the catalog's Until. It
    /// returns false instead of throwing, but ServerNow can still throw.
    /// </summary>
    public bool Fresh(INativeClock clock) => clock.Monotonic + 25 < Deadline && ServerNow(clock) + 25 < Catalog.Until;
    public void Valid(INativeClock clock)
    {
        // Checks the catalog against the derived server time first, then checks the local
        // monotonic deadline.
        Catalog.Fresh(ServerNow(clock));
        if (clock.Monotonic >= Deadline) {
            throw new NativeRoutingException("expired");
        }
    }
    /// <summary>
    /// Keeps the token and device ID out of any string form of the session.
    /// </summary>
    public override string ToString() => "NativeApiSession(redacted)";
}

public sealed class NativeRoutingApi
{
    private readonly Func<NativeApiRequest, CancellationToken, Task<NativeApiReply>> _transport;
    private readonly INativeClock _clock;
    /// <summary>
    /// When set, every request carries X-Native-Bypass, and a reply that reports maintenance
    /// becomes an error.
    /// </summary>
    public bool RequiresBypass { get; set; }
    public bool PrivateCarrier { get; set; }
    /// <summary>
    /// Receives the maintenance flag from each reply that carries one. The constructor defaults it
    /// to a no-op, so callers need not set it.
    /// </summary>
    public Action<bool> Availability { get; set; }
    public Action<string> Diagnostic { get; set; }

    public NativeRoutingApi(Func<NativeApiRequest, CancellationToken, Task<NativeApiReply>> transport, INativeClock clock)
    {
        _transport = transport;
        _clock = clock;
        Availability = _ => { };
        Diagnostic = _ => { };
    }

    private NativeApiReply Observed(NativeApiReply reply)
    {
        if (reply.BypassMaintenance is bool maintenance)
        {
            Availability(maintenance);
            // The listener is notified before the rejection, so it sees the maintenance state even
            // when the request then fails.
            if (RequiresBypass && maintenance)
            {
                throw new NativeRoutingException("bypass-maintenance");
            }
        }
        return reply;
    }

    /// <summary>
    /// Returns the monotonic time taken just before the attempt that succeeded, so callers measure
    /// only that attempt's round trip.
    /// </summary>
    private async Task<(NativeApiReply Reply, double Started)> Send(
        string path,
        byte[] body,
        IReadOnlyDictionary<string, string> headers,
        int maximum,
        NativeVia bootstrap,
        CancellationToken ct)
    {
        if (PrivateCarrier)
        {
            // Private-carrier mode accepts only a bypass request over a privately controlled
            // bootstrap that has a proxy and no configuration.
            if (
                !RequiresBypass ||
                bootstrap?.PrivateControl != true ||
                bootstrap.Proxy == null ||
                bootstrap.Configuration != null
            )
            {
                throw new NativeRoutingException("format");
            }
            Dictionary<string, string> privateHeaders = new(headers) { ["X-Native-Bypass"] = "1" };
            double privateStarted = _clock.Monotonic;
            return (
                Observed(await _transport(new(path, body, privateHeaders, maximum, bootstrap, NativeTransportMode.PrivateCarrier), ct)),
                privateStarted
            );
        }

        string bootstrapConfiguration = bootstrap?.Configuration;
        // A bootstrap whose configuration the transport policy reports as retired is dropped,
        // which removes the fallback retry below.
        if (
            bootstrapConfiguration != null &&
            JsonNode.Parse(bootstrapConfiguration) is JsonObject bootstrapCandidate &&
            CdnTransportPolicy.Retired(bootstrapCandidate)
        )
        {
            bootstrap = null;
        }
        if (RequiresBypass)
        {
            headers = new Dictionary<string, string>(headers) { ["X-Native-Bypass"] = "1" };
        }
        double started = _clock.Monotonic;
        try
        {
            // The first legacy attempt always goes out with no bootstrap route.
            return (
                Observed(await _transport(new(path, body, headers, maximum, null, NativeTransportMode.Legacy), ct)),
                started
            );
        }
        catch (NativeRoutingException error) when (error.Code == "bypass-maintenance")
        {
            // Also reports maintenance when the transport itself raises this code, in which case
            // Observed never saw a reply.
            Availability(true);
            throw;
        }
        catch (NativeRoutingException error) when (error.Code == "unavailable" && bootstrap != null)
        {
            // The retry is skipped once cancellation is requested. Started is reset so the failed
            // attempt is left out of the round trip, and a failure of the retry propagates.
            ct.ThrowIfCancellationRequested();
            started = _clock.Monotonic;
            return (
                Observed(await _transport(new(path, body, headers, maximum, bootstrap, NativeTransportMode.Legacy), ct)),
                started
            );
        }
    }

    public async Task<NativeApiSession> Open(string url, string device, NativeVia bootstrap, CancellationToken ct)
    {
        // The device ID must be 16 to 128 letters, digits, underscores or hyphens.
        if (!Regex.IsMatch(device, "\\A[A-Za-z0-9_-]{16,128}\\z"))
        {
            throw new NativeRoutingException("format");
        }
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            token = NativeRoutingPolicy.SubscriptionToken(url),
            deviceID = device
        });
        (NativeApiReply reply, double started) attempt;
        try
        {
            attempt = await Send("session", body, new Dictionary<string, string>(), 10_000_000, bootstrap, ct);
        }
        catch (NativeRoutingException error) when (error.Code == "unauthorized")
        {
            // A rejected subscription token is reported as revoked rather than unauthorized.
            throw new NativeRoutingException("revoked");
        }
        double started = attempt.started;
        NativeApiReply reply = attempt.reply;
        double roundTrip = _clock.Monotonic - started;
        if (
            !double.IsFinite(roundTrip) ||
            roundTrip < 0 ||
            !double.IsFinite(reply.ServerSeconds) ||
            reply.ServerSeconds < 0 ||
            reply.ServerSeconds > 253_402_300_799
        )
        {
            throw new NativeRoutingException("server-time-invalid");
        }
        var root = NativeRoutingPolicy.Parse(reply.Body);
        NativeRoutingPolicy.Keys(root, "format", "schemaVersion", "accessToken", "expiresAt", "catalog");
        string token = NativeRoutingPolicy.Text(root["accessToken"]);
        if (
            NativeRoutingPolicy.Text(root["format"]) != "cymeto-native-session" ||
            NativeRoutingPolicy.Integer(root["schemaVersion"]) != 1 ||
            !Regex.IsMatch(token, "\\A[A-Za-z0-9_-]{43}\\z")
        )
        {
            throw new NativeRoutingException("format");
        }
        // Server time at the moment the reply arrives. For example, ServerSeconds 1000 and a round
        // trip of 0.4 give 1001.4, which is the same value ServerNow returns right after the
        // reply.
        double serverAtStart = reply.ServerSeconds + 1 + roundTrip;
        NativeCatalog catalog = NativeRoutingPolicy.Catalog(NativeRoutingPolicy.Object(root["catalog"]), serverAtStart);
        long until = NativeRoutingPolicy.Integer(root["expiresAt"]);
        // The session expiry must equal the catalog's Until and lie no more than 60 seconds past
        // the server's reported time.
        if (until != catalog.Until || until > reply.ServerSeconds + 60)
        {
            throw new NativeRoutingException("expired");
        }
        // The deadline counts from before the request was sent, so it errs early. For example,
        // Until 1050, ServerSeconds 1000 and Started 200 give a deadline of 249.
        NativeApiSession session = new(
            catalog,
            token,
            device,
            started + Math.Max(0, until - reply.ServerSeconds - 1),
            started,
            reply.ServerSeconds + 1
        );
        // Rejects a session that already lapsed during the round trip.
        session.Valid(_clock);
        return session;
    }

    private Dictionary<string, string> Headers(NativeApiSession session)
    {
        // Validates before any authenticated request, so an expired session never sends its token.
        session.Valid(_clock);
        Dictionary<string, string> result = new(StringComparer.Ordinal)
        {
            ["Authorization"] = $"Bearer {session.Token}",
            ["X-Device-ID"] = session.Device
        };
        if (RequiresBypass)
        {
            result["X-Native-Bypass"] = "1";
        }
        return result;
    }

    public async Task<NativeCapacity> Capacity(
        NativeApiSession session,
        NativeVia bootstrap,
        bool rebalance,
        CancellationToken ct
    )
    {
        var headers = Headers(session);
        if (rebalance)
        {
            headers["X-Native-Rebalance"] = "1";
        }
        // Sends no body and caps the reply at 65,536. The session is checked again after the await
        // because the reply may arrive after expiry.
        var reply = await Send("capacity", null!, headers, 65_536, bootstrap, ct);
        var response = NativeRoutingPolicy.Parse(reply.Reply.Body);
        session.Valid(_clock);
        return NativeRoutingPolicy.Capacity(response, session.Catalog, session.ServerNow(_clock), rebalance);
    }

    public async Task<bool> Probe(NativeApiSession session, NativePath path, CancellationToken ct, ProtectedHealth active = null)
    {
        if (PrivateCarrier && !RequiresBypass)
        {
            throw new NativeRoutingException("format");
        }
        // The probed path must match exactly one catalog entry by ID with an identical
        // configuration. SingleOrDefault throws if the catalog holds duplicate IDs.
        var catalogPath = session.Catalog.Paths.SingleOrDefault(p => p.Id == path.Id);
        if (catalogPath == null || !JsonNode.DeepEquals(catalogPath.Config(), path.Config()))
        {
            throw new NativeRoutingException("format");
        }
        // Produces 16 random bytes as 32 lowercase hex characters. The check in Proof is given
        // this same challenge, which ties the reply to this request.
        string challenge = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var headers = Headers(session);
        headers["X-Native-Route-ID"] = path.Id;
        headers["X-Native-Challenge"] = challenge;
        // Probes through the candidate path itself, or through the given active route when one is
        // passed.
        var via = active == null ? NativeVia.Candidate(path) : NativeVia.Active(active);
        try
        {
            // Calls the transport directly rather than through Send, so a probe has no bootstrap
            // fallback and no retry.
            var reply = Observed(await _transport(
                new("probe", null, headers, 8_192, via,
                    PrivateCarrier ? NativeTransportMode.PrivateCarrier : NativeTransportMode.Legacy),
                ct));
            session.Valid(_clock);
            NativeRoutingPolicy.Proof(
                NativeRoutingPolicy.Parse(reply.Body),
                path,
                session.Catalog.Revision,
                challenge,
                reply.ProofNow()
            );
            return true;
        }
        catch (NativeRoutingException error) when (
            error.Code == "unavailable" || error.Code == "wrong-egress"
        )
        {
            Diagnostic(error.Code == "wrong-egress"
                ? "native.probe-wrong-egress"
                : "native.probe-unavailable");
            return false;
        }
    }
}
