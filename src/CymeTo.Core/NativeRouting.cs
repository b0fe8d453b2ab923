/*
 * Picks, starts and watches one routed path from a subscription catalog. Prepare opens an API
 * session, fetches capacity weights when selection is automatic, probes planned candidates and
 * applies the first one that passes through the apply callback. It then confirms that path with a
 * running probe before it reports a connection. Tick later rechecks the active path against a
 * refreshed catalog and reports changes in health. Most steps check cancellation, call the owner
 * check and compare the network string with the one captured as epoch. A mismatch raises
 * "cancelled". NeedsStop tells the caller that an applied configuration should be torn down.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CymeTo.Core;
public sealed partial class NativeRoutingException : Exception {
    public string Code { get; }
    /// <summary>
    /// The message is the code with a "native." prefix, while Code keeps the bare value that
    /// handlers match on.
    /// </summary>
    public NativeRoutingException(string code) : base("native." + code) => Code = code;
}
public sealed record NativePlace(string Id, string Name, string Country);
public sealed record NativePath(string Id, string Location, string Role, string Configuration, string BaseRevision, IReadOnlySet<string> ExpectedIPs) {
    public bool Ordinary => Role == "ordinary";
    /// <summary>
    /// The configuration is parsed again on every call, so each caller gets its own object, and
    /// paths are compared with JsonNode.DeepEquals rather than by reference.
    /// </summary>
    public JsonObject Config() => NativeRoutingPolicy.Parse(Encoding.UTF8.GetBytes(Configuration));
    /// <summary>
    /// Overrides the generated record text so that Configuration and ExpectedIPs do not appear in
    /// the string form.
    /// </summary>
    public override string ToString() => $"NativePath({Id}, {Role}; configuration redacted)";
}
public sealed record NativeResource(double Headroom, bool Eligible);
public sealed class NativeRoutingCoordinator {
    readonly NativeRoutingApi api; readonly INativeClock clock; readonly NativeConnectionIntent intent;
    readonly JsonObject original; readonly Func<string> network; readonly Action checkOwner;
    readonly Func<JsonObject,string,CancellationToken,Task<ProtectedHealth>> apply;
    readonly Action<NativeConnectionInfo?,string> report;
    readonly NativeVia? privateControl;
    readonly Action<string> diagnostic;
    /// <summary>
    /// routeConfirmed starts true, so Tick reports only when a probe result flips. A first healthy
    /// probe therefore stays silent.
    /// </summary>
    NativeApiSession? session; NativePath? active; ProtectedHealth? health; double nextTick = 0; string epoch = ""; bool routeConfirmed = true;
    public bool NeedsStop { get; private set; }
    NativeVia? Bootstrap => intent.PrivateCarrier ? privateControl : intent.Bootstrap is { } b ? NativeVia.Bootstrap(b) : null;
    public NativeRoutingCoordinator(NativeRoutingApi api, INativeClock clock, NativeConnectionIntent intent, JsonObject original, Func<string> network,
        Action checkOwner, Func<JsonObject,string,CancellationToken,Task<ProtectedHealth>> apply, Action<NativeConnectionInfo?,string> report, NativeVia? privateControl = null, Action<string>? diagnostic = null) {
        // A private carrier is accepted only together with Bypass and a privateControl whose
        // PrivateControl flag is true. Otherwise construction fails with "format".
        if (intent.PrivateCarrier && (!intent.Bypass || privateControl?.PrivateControl != true)) throw new NativeRoutingException("format");
        this.api = api; this.clock = clock; this.intent = intent;
        // The original configuration is deep-cloned, so later changes by the caller affect neither
        // catalog matching nor the fallback apply.
        this.original = original.DeepClone().AsObject(); this.network = network; this.checkOwner = checkOwner;
        this.apply = apply;
        this.report = report;
        this.privateControl = privateControl;
        this.diagnostic = diagnostic ?? (_ => {});
        api.Diagnostic = this.diagnostic; api.RequiresBypass = intent.Bypass; api.PrivateCarrier=intent.PrivateCarrier; api.Availability = maintenance => report(null, maintenance ? "native.bypass-maintenance" : "native.bypass-available");
    }
    void Check(string expected, CancellationToken ct) { ct.ThrowIfCancellationRequested(); checkOwner(); if (network() != expected) throw new NativeRoutingException("cancelled"); }
    /// <summary>
    /// Connection info is null unless an active path and its place are both found. The server name
    /// is read from the primary outbound's realitySettings. The flag is true for a private carrier
    /// or for a non-ordinary path.
    /// </summary>
    void Report(string message) { var p = session?.Catalog.Places.SingleOrDefault(p => p.Id == active?.Location); var path=p==null?null:session!.Catalog.Path(p.Id,true); var serverName=path==null?"":NativeRoutingPolicy.Primary(path.Config())["streamSettings"]!["realitySettings"]!["serverName"]!.GetValue<string>(); report(p == null || active == null ? null : new(p.Id, p.Name, p.Country, intent.PrivateCarrier||!active.Ordinary,serverName), message); }
    public async Task Prepare(CancellationToken ct) {
        epoch = network(); Check(epoch, ct); diagnostic(intent.Automatic?"native.selection-auto":"native.selection-manual"); bool compatibilityFallback=false;
        try { session = await api.Open(intent.SubscriptionUrl, intent.DeviceId, Bootstrap, ct); }
        catch(NativeRoutingException e) when(e.Code=="unavailable"&&!intent.Automatic&&!intent.Bypass) { compatibilityFallback=true; }
        // Fallback covers only manual, non-bypass intents whose session open failed with
        // "unavailable". The untouched original is applied and active stays null, so Tick does
        // nothing afterwards.
        if(compatibilityFallback){Check(epoch,ct);health=await apply(original,epoch,ct);Check(epoch,ct);report(null,"native.api-unavailable-manual");return;}
        Check(epoch, ct); diagnostic("native.session-ready");
        // Selection gets 45 monotonic seconds, and a random 32-byte seed is passed to Plan.
        // Failures are keyed by id and configuration together, so an id that comes back with new
        // configuration can be tried again.
        string location=Location(); NativeCapacity? capacity = null; var deadline=clock.Monotonic+45; var seed=RandomNumberGenerator.GetBytes(32); var failed=new HashSet<(string,string)>(); int capacityRequests=0, sessionRefreshes=0, startupAttempts=0; NativeCandidateStartupException? startupFailure=null;
        for (int attempt=0; attempt<6; attempt++) {
            // A stale session may be reopened at most twice; the third stale check throws
            // "expired". After reopening, the location is matched again and the capacity is
            // dropped.
            Live(); if (!session!.Fresh(clock)) { if(sessionRefreshes++>=2) throw new NativeRoutingException("expired"); session=await api.Open(intent.SubscriptionUrl,intent.DeviceId,Bootstrap,ct); Live(); location=Location(); capacity=null; }
            if (intent.Automatic && (capacity is null || session!.ServerNow(clock)+2 >= capacity.Until)) capacity = await Capacity();
            // The last argument is true unless bypass is on without a private carrier.
            var candidate = session!.Catalog.Plan(location, capacity?.Weights, seed, session.ServerNow(clock), !intent.Bypass || intent.PrivateCarrier).FirstOrDefault(p => !failed.Contains((p.Id,p.Configuration)));
            if (candidate is null){diagnostic("native.selection-exhausted");break;}
            Check(epoch, ct); session!.Valid(clock); diagnostic("native.candidate-proof-start"); var ok=await api.Probe(session,candidate,ct); Live(); session!.Valid(clock);
            if (!ok) { failed.Add((candidate.Id,candidate.Configuration)); continue; }
            var proofAt=clock.Monotonic;
            // Capacity that comes within 2 server seconds of Until is fetched again. A candidate
            // whose new weight is missing or zero counts as failed.
            if (capacity is not null && session!.ServerNow(clock)+2 >= capacity.Until) {
                capacity=await Capacity();
                if (capacity.Weights.GetValueOrDefault(candidate.Id) <= 0) { failed.Add((candidate.Id,candidate.Configuration)); continue; }
            }
            // A proof that is 10 or more seconds old, or capacity that has now expired, uses up
            // the attempt without marking the candidate failed.
            if (clock.Monotonic-proofAt>=10) continue; Live(); session!.Valid(clock); if (capacity is not null && session!.ServerNow(clock)>=capacity.Until) continue;
            diagnostic("native.candidate-proof-ready");
            // NeedsStop is raised before apply, so if apply or the proof throws, the caller still
            // knows a configuration may be running.
            NeedsStop=true; startupAttempts++;
            try { health = await apply(candidate.Config(),epoch,ct); }
            catch(NativeCandidateStartupException e) when(intent.Automatic&&!intent.Bypass&&!intent.PrivateCarrier) { NeedsStop=false; health=null; active=null; startupFailure=e; failed.Add((candidate.Id,candidate.Configuration)); Check(epoch,ct); if(startupAttempts>=2||clock.Monotonic>=deadline)throw; diagnostic("native.candidate-startup-retry"); continue;}
            // NeedsStop is cleared only after RunningProof passes. The first Tick check is due 15
            // seconds later.
            active = candidate; Check(epoch,ct); await RunningProof(candidate,epoch,ct); NeedsStop=false; nextTick=clock.Monotonic+15; Report("native.connected"); return;
        }
        // A recorded startup failure is thrown in preference to the generic "no-route".
        if(startupFailure is not null) throw startupFailure;
        throw new NativeRoutingException("no-route");
        async Task<NativeCapacity> Capacity() {
            for (int attempt=0; attempt<2; attempt++) {
            // capacityRequests is counted across the whole of Prepare, so a fifth request throws
            // "expired".
            Live(); session!.Valid(clock); if (capacityRequests++>=4) throw new NativeRoutingException("expired");
            try { var c=await api.Capacity(session!,Bootstrap,false,ct); Live(); diagnostic("native.capacity-ready"); return c; }
            catch(NativeRoutingException e) when(e.Code=="expired"&&attempt==0) { }}
            throw new NativeRoutingException("expired");
        }
        // Automatic mode passes no location to Plan. Manual mode must match the original
        // configuration to a catalog place.
        string Location() { try { return intent.Automatic ? null! : session!.Catalog.Match(original); } catch(NativeRoutingException e) when(e.Code=="no-route") { diagnostic("native.selection-no-match"); throw; } }
        void Live(){Check(epoch,ct);if(clock.Monotonic>=deadline)throw new NativeRoutingException("expired");}
    }
    /// <summary>
    /// The path must still be in the refreshed catalog with the same BaseRevision and
    /// configuration, otherwise the result is "expired". The probe then uses the applied health,
    /// and a failed probe gives "unavailable".
    /// </summary>
    async Task RunningProof(NativePath path,string expected,CancellationToken ct) { if(session is null||health is null) throw new NativeRoutingException("format"); if(!session.Fresh(clock))session=await api.Open(intent.SubscriptionUrl,intent.DeviceId,Bootstrap,ct);Check(expected,ct);var current=session.Catalog.Paths.SingleOrDefault(p=>p.Id==path.Id);if(current==null||current.BaseRevision!=path.BaseRevision||!JsonNode.DeepEquals(current.Config(),path.Config()))throw new NativeRoutingException("expired");if(!await api.Probe(session,current,ct,health))throw new NativeRoutingException("unavailable");Check(expected,ct);}
    public async Task Tick(CancellationToken ct) {
        ct.ThrowIfCancellationRequested(); checkOwner();
        if (active is null || session is null || clock.Monotonic < nextTick) return;
        nextTick = clock.Monotonic + 15;
        try {
            // Tick adopts the current network string as the new epoch instead of cancelling on a
            // change.
            var currentEpoch = network(); epoch = currentEpoch;
            if (!session.Fresh(clock)) session = await api.Open(intent.SubscriptionUrl, intent.DeviceId, Bootstrap, ct);
            Check(currentEpoch, ct);
            var current = session.Catalog.Paths.SingleOrDefault(p => p.Id == active.Id);
            // A changed or removed catalog entry is only reported; the running configuration stays
            // in place until the next connection.
            if (current is null || !JsonNode.DeepEquals(current.Config(), active.Config())) { Report("native.catalog-next-connection"); return; }
            if (health is null) throw new NativeRoutingException("unavailable");
            var ok = await api.Probe(session, current, ct, health);
            Check(currentEpoch, ct);
            if (ok != routeConfirmed) { routeConfirmed=ok; Report(ok ? "native.route-healthy" : "native.route-unconfirmed"); }
        } catch (NativeRoutingException e) {
            ct.ThrowIfCancellationRequested(); checkOwner();
            // Revocation, a required update, maintenance and restricted codes set NeedsStop and
            // are rethrown. Other codes are reported as monitor events and swallowed.
            if (e.Code is "revoked" or "update-required" or "bypass-maintenance" || SubscriptionClient.Restricted(e.Code)) { NeedsStop=true; Report(e.Code is "update-required" or "bypass-maintenance" ? "native."+e.Code : "native.access-revoked"); throw; }
            // After rate limiting, the next check waits 60 seconds instead of 15.
            if (e.Code == "rate-limited") nextTick = clock.Monotonic + 60;
            Report("native.monitor-" + e.Code);
        }
    }
}
