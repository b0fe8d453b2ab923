/*
 * Runs the Windows service's VPN tunnel. It verifies the bundled Xray core files against embedded
 * hashes, writes generated configurations to the state directory, launches the core inside
 * process-owner jobs and waits for the TUN adapter and HTTPS probes before reporting Connected.
 * Connections without an intent go straight to ConnectCoreAsync. Private-carrier intents drive a
 * NativeProtectedConnection, and other intents hand ConnectCoreAsync to a
 * NativeRoutingCoordinator. Two semaphores order the work: nativeGate covers connect, stop and
 * native ticks, and gate covers starting and stopping the core. A two-second timer watches for an
 * exited core or owning application and releases the tunnel when it finds one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Service;

internal sealed class Tunnel : IDisposable
{
  /// <summary>
  /// Shared with collaborators such as NativeProtectedConnection and NativeProbeTransport. The
  /// constructor refuses to run unless this directory already exists.
  /// </summary>
  public static readonly string StateDirectory = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleLio");

  private readonly string coreDirectory = Path.Combine(AppContext.BaseDirectory, "Core");
  /// <summary>
  /// Cancels the current native connection's lifetime. It is replaced on each ConnectAsync and
  /// restored from the previous value when a failed attempt preserves the earlier connection.
  /// </summary>
  private CancellationTokenSource? nativeCancellation;
  private NativeRoutingCoordinator? nativeCoordinator;
  private NativeProtectedConnection? privateConnection;
  private NativeConnectionInfo? nativeInfo;
  /// <summary>
  /// Stays null until a bypass message yields a value from NativeCarrierBuild.AvailabilityForBuild;
  /// Reply passes it on unchanged.
  /// </summary>
  private bool? bypassMaintenance;
  /// <summary>
  /// Startup timeout source of the running ConnectCoreAsync, exposed so StopAsync can cancel a
  /// start in progress. It is cleared in that method's finally block.
  /// </summary>
  private CancellationTokenSource? pending;
  /// <summary>
  /// phase, profile, failure and failureId are written together by State under sync, so Reply sees
  /// a consistent set.
  /// </summary>
  private string? profile, failure, failureId;
  /// <summary>
  /// Incremented by every StopAsync. Connect attempts capture it at entry and abort when it has
  /// moved, so a stop always wins over an in-flight connect.
  /// </summary>
  private long stopGeneration;
  private readonly Timer monitor;
  /// <summary>
  /// Earliest UTC time for the next runtime sample in ObserveRuntime, which sets it 30 seconds
  /// ahead after each sample.
  /// </summary>
  private DateTime nextObservation;
  /// <summary>
  /// owner is the client process that asked for the connection. Together with ownerStarted, it lets
  /// the checks catch a reused PID: a different StartTime means the original client is gone.
  /// </summary>
  private Process? core, owner;
  private ProtectedHealth? protectedHealth;
  private DateTime ownerStarted;
  private NativeProcessOwner? coreOwner;
  private int disposed;
  /// <summary>
  /// gate serializes core start and stop, and nativeGate serializes native connect, stop and tick.
  /// Stop paths take nativeGate before gate; connect and tick try nativeGate without waiting and
  /// fail or skip when it is held.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1, 1), nativeGate = new(1, 1);
  private readonly BoundedTunCleanup adapterCleanup = new();
  private readonly RetainedOwnerBarrier processOwners = new();
  private readonly object sync = new();
  private readonly DiagnosticJournal logs = new();
  private string phase = "Disconnected";
  private readonly DiagnosticSnapshotCache diagnosticCache = new();
  /// <summary>
  /// Context lines of the current attempt and of the last failed attempt, returned in every Reply
  /// and replaced under sync.
  /// </summary>
  private string[] attemptContext = [];
  private string[] lastFailedAttempt = [];
  private string diagnosticAttempt = "none";

  /// <summary>
  /// Refuses to start off Windows, without the state directory, or when running from anywhere but
  /// the Program Files install folder (compared case-insensitively, trailing separator ignored).
  /// The core files are hash-checked before the monitor timer starts.
  /// </summary>
  public Tunnel()
  {
    if (!OperatingSystem.IsWindows() || !Directory.Exists(StateDirectory))
      throw new InvalidOperationException("service.not-installed");
    var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CymeTo VPN");
    if (!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(
      expected, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("service.location");
    VerifyCore();
    // First tick after two seconds, then every two seconds; Dispose stops it before tearing the
    // tunnel down.
    monitor = new Timer(_ => Watch(), null, 2000, 2000);
  }

  public void Log(string text) => logs.Add(text);
  /// <summary>
  /// The lock is taken twice so that the extended diagnostics, which may run slow process and
  /// socket snapshots, are gathered without holding sync.
  /// </summary>
  public ControlReply Reply(bool includeLogs = false)
  {
    var current = includeLogs ? logs.Snapshot() : [];
    bool denied;
    string attempt;
    lock (sync)
    {
      denied = failure == "core.execution-denied";
      attempt = diagnosticAttempt;
    }
    var enriched = includeLogs ? ExtendedDiagnostics(current, denied, attempt) : [];
    lock (sync)
      return new(1, true, phase, profile, failure, includeLogs ? [.. current, .. enriched] : null,
        SubscriptionClient.AppVersion, nativeInfo, null, failureId, true, bypassMaintenance,
        NativeCarrierBuild.AvailabilityTransport, attemptContext, lastFailedAttempt);
  }

  /// <summary>
  /// Served through diagnosticCache. The producer checks the cancellation token before each
  /// snapshot, so a cancelled refresh skips the remaining ones. The execution snapshot of xray.exe
  /// is taken only when the last failure was core.execution-denied. invalidate=true, used after a
  /// failed attempt, asks the cache for a fresh read instead of a cached one.
  /// </summary>
  private string[] ExtendedDiagnostics(
    string[] history,
    bool denied,
    string attempt,
    bool invalidate = false) => diagnosticCache.Read(cancellation =>
  {
    var execution = denied && !cancellation.IsCancellationRequested
      ? CoreExecutionDiagnostics.Snapshot(Path.Combine(coreDirectory, "xray.exe"), cancellation)
      : [];
    var discord = cancellation.IsCancellationRequested
      ? Array.Empty<string>()
      : DiscordSocketDiagnostics.Snapshot();
    var routes = cancellation.IsCancellationRequested
      ? Array.Empty<string>()
      : UdpRouteDiagnostics.Snapshot(history);
    return [.. discord, .. routes, .. (denied ? execution : [])];
  }, attempt, invalidate);

  /// <summary>
  /// A phase change is logged only when the phase actually differs. Each call with an error issues
  /// a new failureId, so a repeated identical failure still gets a distinct identifier; a call
  /// without one clears it.
  /// </summary>
  private void State(string value, string? id = null, string? error = null)
  {
    lock (sync)
    {
      if (phase != value) Log($"tunnel.phase; previous={phase}; current={value}; failed={error is not null}");
      (phase, profile, failure) = (value, id, error);
      failureId = error is null ? null : Guid.NewGuid().ToString("N");
    }
  }

  /// <summary>
  /// Selects the pin set for the service's own architecture from the embedded core-pins.json. Both
  /// geodata files must be pinned, and every pinned file must be a regular file (no reparse point)
  /// whose SHA-256 matches. Convert.ToHexString returns uppercase, hence the case-insensitive
  /// comparison. A missing file throws from GetAttributes.
  /// </summary>
  private void VerifyCore()
  {
    var arch = RuntimeInformation.ProcessArchitecture switch
    {
      Architecture.X64 => "win-x64",
      Architecture.Arm64 => "win-arm64",
      Architecture.X86 => "win-x86",
      _ => throw new PlatformNotSupportedException()
    };
    using var stream = typeof(Tunnel).Assembly.GetManifestResourceStream("CymeTo.Service.core-pins.json")
      ?? throw new InvalidDataException("core.pins");
    var root = JsonNode.Parse(stream)![arch]!.AsObject();
    var files = root.ToDictionary(p => p.Key, p => p.Value!.GetValue<string>());
    if (!files.ContainsKey("geosite.dat") || !files.ContainsKey("geoip.dat"))
      throw new InvalidDataException("core.pins-incomplete");
    foreach (var (name, hash) in files)
    {
      var path = Path.Combine(coreDirectory, name);
      if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
        !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)))
          .Equals(hash, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("core.integrity: " + name);
    }
  }

  /// <summary>
  /// test=true adds "-test" for a configuration-only preflight and turns the diagnostic environment
  /// flags off. The WebRTC guard is set to "1" only for a real run in a 64-bit process whose own
  /// environment already has CYMETO_WEBRTC_GUARD=1.
  /// </summary>
  private ProcessStartInfo CoreStart(string configuration, bool test)
  {
    var start = new ProcessStartInfo(Path.Combine(coreDirectory, "xray.exe"))
    {
      UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true,
      WorkingDirectory = coreDirectory
    };
    start.StandardOutputEncoding = Encoding.UTF8;
    start.StandardErrorEncoding = Encoding.UTF8;
    start.ArgumentList.Add("run");
    if (test) start.ArgumentList.Add("-test");
    start.ArgumentList.Add("-c");
    start.ArgumentList.Add(configuration);
    // Points Xray at coreDirectory for its asset files, the geodata pinned by VerifyCore.
    start.Environment["XRAY_LOCATION_ASSET"] = coreDirectory;
    start.Environment["CYMETO_TCP_DIAGNOSTIC"] = test ? "0" : "1";
    start.Environment["CYMETO_UDP_TRACE"] = test ? "0" : "1";
    start.Environment["CYMETO_WEBRTC_GUARD"] = !test && IntPtr.Size == 8 &&
      Environment.GetEnvironmentVariable("CYMETO_WEBRTC_GUARD") == "1" ? "1" : "0";
    return start;
  }

  /// <summary>
  /// Identifies the current physical route as "index:source". Callers compare two readings to
  /// detect a network change between steps. Lookup failures become
  /// NativeRoutingException("unavailable").
  /// </summary>
  private static string PhysicalEpoch()
  {
    try
    {
      var route = WindowsLatencyRoute.Find();
      return route.Index + ":" + route.Source?.ToString();
    }
    catch (Exception error) when (error is
      IOException or
      System.Net.NetworkInformation.NetworkInformationException or
      System.Net.Sockets.SocketException)
    {
      throw new NativeRoutingException("unavailable");
    }
  }

  private void CancelNative()
  {
    // The source may already be disposed by a concurrent ConnectAsync failure path, so
    // ObjectDisposedException is swallowed.
    try { Volatile.Read(ref nativeCancellation)?.Cancel(); }
    catch (ObjectDisposedException) { }
    privateConnection?.Cancel();
  }
  /// <summary>
  /// The two bypass messages update only bypassMaintenance, using the transport the intent was
  /// built for; every other message replaces nativeInfo. The message is logged after leaving the
  /// lock.
  /// </summary>
  private void ObserveNative(NativeConnectionIntent intent, NativeConnectionInfo? info, string message)
  {
    lock (sync)
    {
      if (message is "native.bypass-maintenance" or "native.bypass-available")
      {
        var built = intent.PrivateCarrier
          ? NativeTransportMode.PrivateCarrier
          : NativeTransportMode.Legacy;
        if (NativeCarrierBuild.AvailabilityForBuild(
          message == "native.bypass-maintenance", built) is { } value)
          bypassMaintenance = value;
      }
      else nativeInfo = info;
    }
    Log(message);
  }

  /// <summary>
  /// On any failure the catch block decides, through ConnectionContinuity.AfterFailure, whether to
  /// keep the previous connection, leave it, or stop and report Failed. The finally block cancels
  /// the previous lifetime unless it was preserved.
  /// </summary>
  public async Task ConnectAsync(
    JsonObject source,
    string id,
    int pid,
    CancellationToken cancellation,
    UserRouting? routing = null,
    NativeConnectionIntent? intent = null,
    ConnectionAttemptDiagnostic? diagnostic = null)
  {
    var generation = Volatile.Read(ref stopGeneration);
    // A zero timeout makes a concurrent connect fail immediately with connection.busy instead of
    // queueing.
    if (!await nativeGate.WaitAsync(0, cancellation))
      throw new InvalidOperationException("connection.busy");
    // Snapshots of the running connection, restored if the attempt fails before replacing it.
    var previousCancellation = nativeCancellation;
    var previousCoordinator = nativeCoordinator;
    var previousCore = core;
    var preserved = false;
    // Set once the old core has been stopped or the new runtime started. After that point the
    // failure path cannot fall back to the previous connection.
    var applied = false;
    var attempt = ConnectionAttemptDiagnostics.Normalize(diagnostic);
    string[] context = [];

    void AttemptLog(string text) => Log("attempt=" + attempt.Id + "; " + text);

    // Handed to NativeStartupRecovery as its release step: it stops the core under gate and marks
    // the attempt as applied.
    async Task ReleaseAsync()
    {
      await gate.WaitAsync();
      try
      {
        applied = true;
        StopCore();
      }
      finally { gate.Release(); }
    }

    try
    {
      try
      {
        context = ConnectionAttemptDiagnostics.Describe(attempt, intent, routing, "service",
          SubscriptionClient.AppVersion, ConnectionAttemptDiagnostics.NetworkType());
        lock (sync)
        {
          attemptContext = context;
          diagnosticAttempt = attempt.Id;
        }
        foreach (var line in context) Log(line);
        nativeCancellation = new CancellationTokenSource();
        nativeCoordinator = null;
        var lifetime = nativeCancellation.Token;
        var started = default(DateTime);
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(lifetime, cancellation);

        // Aborts when the native lifetime is cancelled, a stop arrived since entry, or the
        // requesting process exited or was replaced. The StartTime comparison catches a reused
        // PID.
        void Check()
        {
          lifetime.ThrowIfCancellationRequested();
          if (generation != Volatile.Read(ref stopGeneration))
            throw new OperationCanceledException(lifetime);
          using var process = Process.GetProcessById(pid);
          if (process.HasExited || process.StartTime != started)
            throw new OperationCanceledException(lifetime);
        }

        // The startup budget ends five seconds before ControlProtocol.ConnectTimeout for this
        // intent; the result of that call is treated as seconds.
        startup.CancelAfter(TimeSpan.FromSeconds(ControlProtocol.ConnectTimeout(intent) - 5));
        if (generation != Volatile.Read(ref stopGeneration))
          throw new OperationCanceledException(lifetime);
        // Legacy path without a native intent: the core connects directly, and any stale native
        // info is cleared afterwards.
        if (intent is null)
        {
          await ConnectCoreAsync(source, id, pid, startup.Token, routing);
          lock (sync) nativeInfo = null;
          AttemptLog("attempt.result; outcome=connected");
          return;
        }
        NativeRoutingPolicy.SubscriptionToken(intent.SubscriptionUrl);
        // An automatic intent must use the auto profile id and a manual one must not; any mismatch
        // is a format error.
        if (intent.Automatic != (id == NativeRoutingPolicy.AutoId))
          throw new NativeRoutingException("format");
        if (intent.Bootstrap is { } bootstrap) WindowsRuntime.Build(bootstrap);
        using var ownerProcess = Process.GetProcessById(pid);
        started = ownerProcess.StartTime;
        VerifyCore();
        // The private carrier is accepted only when its build is enabled, bypass is requested and
        // fragmentation is off. Preload and the physical snapshot run before gate is taken, so the
        // existing core keeps running during that preparation.
        if (intent.PrivateCarrier)
        {
          if (!NativeProtectedConnection.BuildEnabled || !intent.Bypass || intent.Fragmentation)
            throw NativeProtectedAbi.Unavailable();
          var candidate = new NativeProtectedConnection(processOwners, StateDirectory);
          candidate.Preload();
          NativePhysicalSnapshot.Capture();
          await gate.WaitAsync(startup.Token);
          try
          {
            Check();
            State("Stopping", id);
            // The old core is torn down under gate before the candidate is installed; applied=true
            // from here means a failure cannot restore the previous connection.
            StopCore();
            startup.Token.ThrowIfCancellationRequested();
            privateConnection = candidate;
            applied = true;
            owner = Process.GetProcessById(pid);
            ownerStarted = started;
            State("Connecting", id);
            await candidate.Connect(intent, source, routing, Check,
              (info, message) => ObserveNative(intent, info, message), AttemptLog, startup.Token);
            Check();
            startup.Token.ThrowIfCancellationRequested();
            nativeCoordinator = candidate.Coordinator;
            // Connected is reported only after the process-owner barrier clears and the candidate
            // is still running and still wanted.
            processOwners.WhenClear(() =>
            {
              Check();
              startup.Token.ThrowIfCancellationRequested();
              if (!candidate.Running()) throw NativeProtectedAbi.Unavailable();
              State("Connected", id);
            });
            AttemptLog("native.connected; tun-dns-https-route-proof=true");
            return;
          }
          finally { gate.Release(); }
        }

        // Called by the coordinator to start the core runtime. The physical epoch is checked
        // before and after the start, so a network change in between cancels the result.
        async Task<ProtectedHealth> ApplyRuntimeAsync(JsonObject config, string epoch, CancellationToken ct)
        {
          Check();
          ct.ThrowIfCancellationRequested();
          if (PhysicalEpoch() != epoch) throw new NativeRoutingException("cancelled");

          async Task<ProtectedHealth> StartRuntimeAsync()
          {
            // Recoverable failures are deferred only for automatic non-bypass, non-private-carrier
            // intents, which are the cases that go through NativeStartupRecovery below.
            await ConnectCoreAsync(FragmentationPolicy.Apply(config, intent.Fragmentation), id, pid, ct, routing,
              intent.Automatic && !intent.Bypass && !intent.PrivateCarrier);
            applied = true;
            Check();
            ct.ThrowIfCancellationRequested();
            if (PhysicalEpoch() != epoch) throw new NativeRoutingException("cancelled");
            // ConnectCoreAsync sets protectedHealth on a successful start; a null value here means
            // there is no health channel to hand back.
            return protectedHealth ?? throw new NativeRoutingException("unavailable");
          }

          // Manual and bypass intents get one start. Automatic ones go through
          // NativeStartupRecovery with ReleaseAsync as the release step and a re-check callback
          // that sets Connecting again.
          if (!intent.Automatic || intent.Bypass) return await StartRuntimeAsync();
          return await NativeStartupRecovery.Apply(StartRuntimeAsync, ReleaseAsync, () =>
          {
            Check();
            ct.ThrowIfCancellationRequested();
            if (PhysicalEpoch() != epoch) throw new NativeRoutingException("cancelled");
            State("Connecting", id);
          });
        }

        var transport = new NativeProbeTransport(coreDirectory, StateDirectory, processOwners,
          intent.Fragmentation, AttemptLog);
        var clock = new NativeClock();
        var coordinator = new NativeRoutingCoordinator(
          new NativeRoutingApi(transport.Send, clock), clock, intent, source, PhysicalEpoch, Check,
          ApplyRuntimeAsync, (info, message) => ObserveNative(intent, info, message), null, AttemptLog);
        // Prepare drives probing and the ApplyRuntimeAsync callback. The coordinator is stored
        // only after it succeeds, so NativeTick never ticks a half-prepared one.
        await coordinator.Prepare(startup.Token);
        startup.Token.ThrowIfCancellationRequested();
        nativeCoordinator = coordinator;
        AttemptLog("attempt.result; outcome=connected");
      }
      catch (Exception error)
      {
        var result = "attempt.result; id=" + attempt.Id + "; outcome=failed; code=" +
          ConnectionAttemptDiagnostics.ErrorCode(error.Message) +
          (error is CoreExecutionException execution
            ? $"; native={execution.NativeCode}; stage={execution.StageCode}"
            : "");
        // The failed attempt's context plus its result line are kept for later replies. The
        // extended diagnostics are then refreshed while the failure is fresh.
        lock (sync) lastFailedAttempt = [.. context, result];
        Log(result);
        ExtendedDiagnostics(logs.Snapshot(), error is CoreExecutionException, attempt.Id, true);
        CancelNative();
        nativeCoordinator = null;
        nativeCancellation?.Dispose();
        nativeCancellation = null;
        // The previous connection is only reusable when the previous core is still current and
        // alive, and no stop has happened since entry.
        var action = ConnectionContinuity.AfterFailure(error, applied,
          ReferenceEquals(core, previousCore) && previousCore is { HasExited: false },
          generation == Volatile.Read(ref stopGeneration));
        if (action == FailedConnectionAction.PreservePrevious)
        {
          nativeCancellation = previousCancellation;
          nativeCoordinator = previousCoordinator;
          preserved = true;
          Log("connection.previous-preserved; preflight-failed");
        }
        // A LeaveUnchanged outcome with no previous core would leave no connection at all, so it
        // is treated like Stop unless a stop intervened.
        if (action == FailedConnectionAction.Stop ||
          (action == FailedConnectionAction.LeaveUnchanged && previousCore is null &&
            generation == Volatile.Read(ref stopGeneration)))
        {
          await gate.WaitAsync();
          try
          {
            StopCore();
            if (error is CoreExecutionException denied)
              AttemptLog($"core.execution-denied; native={denied.NativeCode}; stage={denied.StageCode}");
            var startupFailure = error is CoreExecutionException or NativeCandidateStartupException;
            // Startup failures keep their own message. Native routing codes a client must act on
            // (revoked, update-required, bypass-maintenance or a restricted subscription code) are
            // reported as is; everything else becomes native.unavailable.
            State("Failed", null, startupFailure
              ? error.Message
              : error is NativeRoutingException native &&
                (native.Code is "revoked" or "update-required" or "bypass-maintenance" ||
                  SubscriptionClient.Restricted(native.Code))
                ? native.Message
                : "native.unavailable");
          }
          finally { gate.Release(); }
        }
        throw;
      }
    }
    finally
    {
      if (!preserved)
      {
        previousCancellation?.Cancel();
        previousCancellation?.Dispose();
      }
      nativeGate.Release();
    }
  }

  /// <summary>
  /// Preflights the generated configuration with "xray -test", tears down the old connection,
  /// starts the runtime core with TUN retry, then verifies HTTPS through the tunnel. Failures
  /// before the teardown leave an already running core untouched.
  /// </summary>
  private async Task ConnectCoreAsync(
    JsonObject source,
    string id,
    int pid,
    CancellationToken cancellation,
    UserRouting? routing = null,
    bool deferRecoverableFailure = false)
  {
    if (!await gate.WaitAsync(0, cancellation))
      throw new InvalidOperationException("connection.busy");
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
    // The initial 35-second limit covers preparation. A later CancelAfter restarts the timer with
    // the health budget plus the preparation budget.
    timeout.CancelAfter(TimeSpan.FromSeconds(35));
    pending = timeout;
    var checkPath = Path.Combine(StateDirectory, "check.json");
    NativeProcessOwner? checkOwner = null;
    var checkStopAttempted = false;
    var replacing = false;
    try
    {
      ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
      processOwners.EnsureClear(TimeSpan.FromSeconds(4));
      Log("Connection requested; service " + SubscriptionClient.AppVersion);
      Log($"Windows {Environment.OSVersion.Version}; OS={RuntimeInformation.OSArchitecture}; service={RuntimeInformation.ProcessArchitecture}.");
      var inventory = NativeInterfaces.Snapshot();
      Log($"IP-adapter inventory: {inventory.Adapters.Length} adapters; {inventory.NonIpRecords} non-IP interface records excluded.");
      Log($"CymeTo non-IP alias records excluded: {inventory.StaleCymeToRecords}.");
      // Re-verified on every connect, so files replaced since the service started are caught
      // before launch.
      VerifyCore();
      Log("Bundled Xray, Wintun DLL and geodata integrity verified.");
      var ownedHealth = ProtectedHealth.Create();
      var config = ownedHealth.Apply((routing ?? new()).Apply(WindowsRuntime.Build(source)),
        Environment.ProcessPath ?? throw new IOException("network.health-configuration"));
      // Only the first inbound is patched; the outbound interface comes from the current Windows
      // route table.
      config["inbounds"]![0]!["settings"]!["autoOutboundsInterface"] =
        NativeRoute.OutboundInterface(Log);
      var healthBudget = StartupHealth.Budget(config);
      timeout.CancelAfter(healthBudget + StartupHealth.PreparationBudget);
      await File.WriteAllTextAsync(checkPath, config.ToJsonString(), timeout.Token);
      // The check owner deletes check.json when it is stopped. Until it exists, the outer finally
      // deletes the file directly.
      checkOwner = new NativeProcessOwner(new NativeJob(), () => File.Delete(checkPath));
      Process? check = null;
      Task<string>? output = null, error = null;
      processOwners.Start(checkOwner, () => checkOwner.StartSuspended(
        CoreStart(checkPath, true), value =>
        {
          check = value;
          (output, error) = checkOwner.CaptureOutput();
        }, stage: CoreLaunchStage.ConfigurationPreflight));
      try
      {
        await check!.WaitForExitAsync(timeout.Token);
        // A non-zero exit from the -test run logs both captured streams and rejects the
        // configuration before the running connection is touched.
        if (check.ExitCode != 0)
        {
          var rawOutput = await output!.WaitAsync(timeout.Token);
          var rawError = await error!.WaitAsync(timeout.Token);
          Log(rawOutput + rawError);
          throw new InvalidDataException("core.preflight");
        }
      }
      finally
      {
        // Marked before stopping, so the outer finally does not stop the check owner a second
        // time.
        checkStopAttempted = true;
        processOwners.Stop(checkOwner, TimeSpan.FromSeconds(3));
      }
      // From here the existing connection is being replaced; the catch block now always stops the
      // core and can report Failed.
      replacing = true;
      State("Stopping", id);
      StopCore();
      timeout.Token.ThrowIfCancellationRequested();
      // The adapter must be gone after StopCore; if a same-named adapter is still listed, it
      // belongs to something else.
      if (NativeInterfaces.GetAll().Any(n => n.Name == WindowsRuntime.Adapter))
        throw new IOException("network.adapter-in-use");
      Log("Outbound interface selected from Windows route table.");
      State("Connecting", id);
      var preparation = await RuntimeBootstrap.PrepareAsync(
        config,
        (host, ct) => Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct),
        timeout.Token);
      Log($"Pre-TUN DNS bootstrap: {preparation.Resolved} resolved, {preparation.Unresolved} left to provider; HTTPS budget {healthBudget.TotalSeconds}s.");
      foreach (var line in RuntimeDiagnostics.Describe(config)) Log(line);
      var runtimePath = Path.Combine(StateDirectory, "runtime.json");
      var adapterFailure = 0;
      // Each attempt starts a fresh owner and core. The second delegate reports the failure kind
      // classified from core output, and the third resets between retries by stopping the core.
      await TunStartupRecovery.RunAsync(async () =>
      {
        timeout.Token.ThrowIfCancellationRequested();
        owner = Process.GetProcessById(pid);
        ownerStarted = owner.StartTime;
        // Reset per attempt so a failure classified during an earlier attempt does not steer this
        // one.
        Volatile.Write(ref adapterFailure, (int)TunStartupRecovery.Failure.None);
        await File.WriteAllTextAsync(runtimePath, config.ToJsonString(), timeout.Token);
        coreOwner = new NativeProcessOwner(new NativeJob(), () => { });
        var attemptOwner = coreOwner;
        Process? attemptCore = null;
        processOwners.Start(attemptOwner, () => attemptOwner.StartSuspended(
          CoreStart(runtimePath, false), value =>
          {
            core = value;
            attemptCore = value;
            attemptOwner.ReadOutput(line =>
            {
              var kind = TunStartupRecovery.Classify(line);
              // Ignore a late line that was buffered by an abandoned attempt.
              if (ReferenceEquals(core, attemptCore) && kind != TunStartupRecovery.Failure.None)
                Volatile.Write(ref adapterFailure, (int)kind);
              logs.Add(line, true);
            });
          }, stage: CoreLaunchStage.Tunnel));
        // The health channel is published before readiness so later probes and ApplyRuntimeAsync
        // can read it.
        protectedHealth = ownedHealth;
        try
        {
          // Ready means the adapter exists and carries both the expected unicast address and DNS
          // address; StartupIsRunning ends the wait early when the core or owner dies.
          await TunReadiness.WaitAsync(() =>
          {
            var adapter = NativeInterfaces.GetAll()
              .FirstOrDefault(candidate => candidate.Name == WindowsRuntime.Adapter);
            if (adapter is null) return default;
            var properties = adapter.GetIPProperties();
            return new TunSnapshot(
              true,
              properties.UnicastAddresses.Any(address =>
                address.Address.ToString() == WindowsRuntime.Address),
              properties.DnsAddresses.Any(address =>
                address.ToString() == WindowsRuntime.DnsAddress));
          }, StartupIsRunning, Log, timeout.Token);
        }
        catch (IOException exited) when (
          ConnectionErrors.Code(exited.Message) == "core.exited")
        {
          // When the core really exited, its remaining output is drained first so the
          // classification of the final lines is in place before the retry logic reads it.
          if (attemptCore!.HasExited)
          {
            await attemptOwner.WaitForOutputAsync(timeout.Token);
          }
          throw;
        }
      }, () => (TunStartupRecovery.Failure)Volatile.Read(ref adapterFailure), () =>
      {
        State("Stopping", id);
        StopCore();
        State("Connecting", id);
        return Task.CompletedTask;
      }, Log, timeout.Token);
      State("Verifying", id);
      var evidence = new StartupProbeEvidence();
      try
      {
        await StartupHealth.WaitAsync(healthBudget,
          (budget, probe) => VerifyHttpsRound(budget, probe, evidence),
          () => core is { HasExited: false } && owner is { HasExited: false } && owner.StartTime == ownerStarted,
          Log, timeout.Token);
      }
      catch (IOException failed) when (failed.Message == "network.https-failed")
      {
        foreach (var line in UdpRouteDiagnostics.Snapshot(logs.Snapshot(), true)) Log(line);
        throw new IOException(evidence.FailureCode, failed);
      }
      if (core is null || core.HasExited) throw new IOException("core.exited");
      // Connected is set only once the process-owner barrier clears.
      processOwners.WhenClear(() =>
      {
        State("Connected", id);
        Log("Connected: adapter address, DNS configuration and HTTPS through TUN verified.");
      });
    }
    catch (Exception error)
    {
      // Socket errors become codes from ConnectionErrors.SocketCode; any other exception keeps its
      // message.
      var message = error is SocketException socketFailure
        ? ConnectionErrors.SocketCode(socketFailure.SocketErrorCode)
        : error.Message;
      Log(error is CoreExecutionException execution
        ? $"core.execution-denied; native={execution.NativeCode}; stage={execution.StageCode}"
        : error is SocketException socket
          ? $"connection.socket-failed; code={socket.SocketErrorCode}; native={socket.NativeErrorCode}"
          : error.GetType().Name + ": " + error.Message);
      // A failure before replacement with a core still running leaves that connection alone.
      // Otherwise the core is stopped and cleanup errors are only logged, so the original error
      // still propagates.
      if (replacing || core is null)
      {
        try { StopCore(); }
        catch (Exception cleanup) { Log("Cleanup: " + cleanup.Message); }
        // When deferral is requested and NativeStartupRecovery deems the error eligible, Failed is
        // not set here. Only network.* and core.* messages reach clients; for example
        // "core.preflight" passes, while a cancellation message becomes connection.failed.
        if (!deferRecoverableFailure || !NativeStartupRecovery.Eligible(error))
          State("Failed", error: message.StartsWith("network.", StringComparison.Ordinal) ||
            message.StartsWith("core.", StringComparison.Ordinal) ? message : "connection.failed");
      }
      throw;
    }
    finally
    {
      pending = null;
      try
      {
        // If the check owner was never created, check.json may still have been written, so it is
        // deleted directly.
        if (checkOwner is null) File.Delete(checkPath);
        else if (!checkStopAttempted) processOwners.Stop(checkOwner, TimeSpan.FromSeconds(3));
      }
      catch (IOException error) { Log("Configuration cleanup: " + error.GetType().Name); }
      finally { gate.Release(); }
    }
  }

  /// <summary>
  /// Used as TunReadiness's liveness test. An exited core is logged with its exit code, and a
  /// restarted owner (different StartTime) also counts as not running.
  /// </summary>
  private bool StartupIsRunning()
  {
    if (core is { HasExited: true })
    {
      Log("TUN startup: core exited, code=" + core.ExitCode + ".");
      return false;
    }
    return core is not null && owner is { HasExited: false } && owner.StartTime == ownerStarted;
  }

  /// <summary>
  /// One quorum round of generate_204 probes. Transport probes go through the health proxy; capture
  /// probes dial directly from the TUN address. Only HTTP 204 counts as success, so with redirects
  /// disabled a 3xx is a failure.
  /// </summary>
  private async Task<bool> VerifyHttpsRound(
    TimeSpan budget, CancellationToken token, StartupProbeEvidence? evidence = null)
  {
    // Without a published health channel there is nothing to probe through.
    var ownedHealth = protectedHealth ?? throw new IOException("network.health-unavailable");
    return await HealthQuorum.CheckAsync(budget, async (host, transport, probeToken) =>
    {
      var stage = transport ? "SOCKS / TLS / HTTP" : "DNS";
      var watch = Stopwatch.StartNew();
      var group = transport ? "transport" : "capture";
      using var handler = new SocketsHttpHandler
      {
        UseProxy = transport,
        Proxy = transport ? ownedHealth.Proxy() : null,
        AllowAutoRedirect = false,
        ConnectTimeout = budget
      };
      if (!transport)
        handler.ConnectCallback = async (context, ct) =>
        {
          var addresses = await Dns.GetHostAddressesAsync(
            context.DnsEndPoint.Host, AddressFamily.InterNetwork, ct);
          Log($"HTTPS {host}: DNS returned {addresses.Length} IPv4 answers.");
          if (addresses.Length is not 0) evidence?.CaptureReached(1);
          if (evidence is not null)
          {
            try
            {
              foreach (var line in UdpRouteDiagnostics.CaptureProbeRoutes(addresses)) Log(line);
            }
            catch (IOException) { Log("tcp.capture-route unavailable"); }
          }
          stage = "TCP through TUN";
          var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
          try
          {
            // Bind the socket to the TUN address before connecting.
            socket.Bind(new IPEndPoint(IPAddress.Parse(WindowsRuntime.Address), 0));
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
            evidence?.CaptureReached(2);
            stage = "TLS / HTTP";
            // The socket is owned by the returned stream; on failure it is disposed before
            // rethrowing.
            return new NetworkStream(socket, ownsSocket: true);
          }
          catch
          {
            socket.Dispose();
            throw;
          }
        };
      // The HttpClient timeout is disabled so that probeToken and the handler's ConnectTimeout
      // alone bound each probe.
      using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
      try
      {
        using var response = await http.GetAsync("https://" + host + "/generate_204", HttpCompletionOption.ResponseHeadersRead, probeToken);
        Log($"HTTPS {group}/{host}: HTTP {(int)response.StatusCode}, {watch.ElapsedMilliseconds}ms.");
        if (transport && response.StatusCode == HttpStatusCode.NoContent)
          evidence?.TransportReady();
        return response.StatusCode == HttpStatusCode.NoContent;
      }
      catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
      {
        // stage records how far the probe got, so the log shows whether DNS, TCP or TLS/HTTP
        // failed.
        Log($"HTTPS {group}/{host}: {stage}, {(error as HttpRequestException)?.HttpRequestError.ToString() ?? "cancelled / timeout"}, {watch.ElapsedMilliseconds}ms.");
        Log($"HTTPS {group}/{host}: {HttpsFailureEvidence.Describe(error)}");
        return false;
      }
    }, token);
  }

  /// <summary>
  /// Returns true only if a four-second probe round succeeds and, before and after it, the tunnel
  /// is Connected and explicitly unrestricted, with the same core, physical route and profile and
  /// no stop in between. A null Native fails the Restricted != false test, so it returns false.
  /// </summary>
  public async Task<bool> CheckOrdinaryRoute(CancellationToken token)
  {
    var before = Reply(false);
    var process = core;
    var generation = Interlocked.Read(ref stopGeneration);
    if (before.Phase != "Connected" || before.Native?.Restricted != false ||
      process is null) return false;
    try
    {
      var epoch = PhysicalEpoch();
      var ready = await VerifyHttpsRound(TimeSpan.FromSeconds(4), token);
      var unchangedProcess = ReferenceEquals(core, process) &&
        generation == Interlocked.Read(ref stopGeneration);
      var after = Reply(false);
      return ready && unchangedProcess &&
        PhysicalEpoch() == epoch &&
        after.Phase == "Connected" &&
        after.Native?.Restricted == false &&
        after.ProfileId == before.ProfileId;
    }
    catch (Exception error) when (error is
      IOException or
      OperationCanceledException or
      NativeRoutingException or
      System.Net.NetworkInformation.NetworkInformationException or
      SocketException)
    {
      return false;
    }
  }

  /// <summary>
  /// The generation is bumped first so in-flight attempts fail their Check, and startup is
  /// cancelled before waiting on nativeGate, so stopping does not wait out a full connect.
  /// </summary>
  public async Task StopAsync()
  {
    Interlocked.Increment(ref stopGeneration);
    CancelNative();
    try { pending?.Cancel(); } catch (ObjectDisposedException) { }
    await nativeGate.WaitAsync();
    try
    {
      nativeCoordinator = null;
      await StopCoreAsync();
    }
    finally { nativeGate.Release(); }
  }

  /// <summary>
  /// Ends in Disconnected on success. A teardown error sets Failed with its message and is
  /// rethrown.
  /// </summary>
  private async Task StopCoreAsync()
  {
    await gate.WaitAsync();
    try
    {
      State("Stopping", profile);
      Log("Disconnect requested.");
      StopCore();
      State("Disconnected");
      Log("Disconnected; CymeTo adapter released.");
    }
    catch (Exception error)
    {
      Log("Disconnect: " + error.Message);
      State("Failed", error: error.Message);
      throw;
    }
    finally { gate.Release(); }
  }

  /// <summary>
  /// Releases everything a connection holds: private carrier, native info, health channel, core
  /// owner, client handle, adapter and runtime.json. A core without an owner job throws
  /// core.stop-unproven, since its stop cannot be confirmed.
  /// </summary>
  private void StopCore()
  {
    processOwners.EnsureClear(TimeSpan.FromSeconds(4));
    var privateCarrier = privateConnection;
    if (privateCarrier is not null)
    {
      privateCarrier.Stop();
      privateConnection = null;
    }
    lock (sync) nativeInfo = null;
    protectedHealth = null;
    if (coreOwner is not null)
    {
      processOwners.Stop(coreOwner, TimeSpan.FromSeconds(4));
      coreOwner = null;
      core = null;
    }
    else if (core is not null) throw new IOException("core.stop-unproven");
    owner?.Dispose(); owner = null;
    CleanupAdapter();
    var runtime = Path.Combine(StateDirectory, "runtime.json");
    if (File.Exists(runtime)) File.Delete(runtime);
  }

  private void CleanupAdapter() => adapterCleanup.Run(CleanupAdapterOwned);

  private void CleanupAdapterOwned()
  {
    // The expected adapter GUID is derived from the MD5 of the adapter name. A same-named adapter
    // with any other identity is refused, not removed.
    var expected = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("BraleLio")));
    TunTeardown.Wait(() =>
    {
      var adapter = NativeInterfaces.GetAll()
        .FirstOrDefault(n => n.Name.Equals("BraleLio", StringComparison.OrdinalIgnoreCase));
      if (adapter is not null && (!Guid.TryParse(adapter.Id, out var actual) || actual != expected))
        throw new IOException("network.adapter-in-use: alias identity mismatch; no adapter removed");
      return new(adapter is not null, NativeAdapter.FindInstanceId("BraleLio", expected));
    }, instance => NativeAdapter.Remove(instance, expected), Log);
    Log("Previous CymeTo IP adapter and PnP device released.");
  }

  /// <summary>
  /// Returns at once if nativeGate is busy. It ticks only a prepared coordinator with a live
  /// lifetime while Connected, and each tick is bounded to 120 seconds.
  /// </summary>
  private async Task NativeTick()
  {
    if (!await nativeGate.WaitAsync(0)) return;
    var reason = "native.unavailable";
    try
    {
      if (Volatile.Read(ref disposed) != 0 || nativeCoordinator is null ||
        nativeCancellation is null || nativeCancellation.IsCancellationRequested ||
        Reply(false).Phase != "Connected") return;
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(nativeCancellation.Token);
      timeout.CancelAfter(TimeSpan.FromSeconds(120));
      await nativeCoordinator.Tick(timeout.Token);
    }
    catch (OperationCanceledException) { }
    catch (Exception error)
    {
      // Only client-actionable native codes keep their message as the failure reason; anything
      // else is reported as native.unavailable.
      if (error is NativeRoutingException native &&
        (native.Code is "revoked" or "update-required" or "bypass-maintenance" ||
          SubscriptionClient.Restricted(native.Code)))
        reason = error.Message;
      Log(error is NativeRoutingException n ? n.Message : "native.monitor-unavailable");
    }
    finally
    {
      try
      {
        // When the coordinator asks to stop, the tunnel is torn down and then marked Failed,
        // overriding the Disconnected set by StopCoreAsync.
        if (nativeCoordinator?.NeedsStop == true)
        {
          CancelNative();
          nativeCoordinator = null;
          await StopCoreAsync();
          State("Failed", null, reason);
        }
      }
      catch (Exception)
      {
        Log("native.cleanup-failed");
        State("Failed", null, "native.unavailable");
      }
      finally { nativeGate.Release(); }
    }
  }

  /// <summary>
  /// Timer callback. TunnelMonitor.TryRun gets both gates and the observer; when it returns true, a
  /// native tick is started without being awaited.
  /// </summary>
  private void Watch()
  {
    if (Volatile.Read(ref disposed) != 0)
      return;
    if (TunnelMonitor.TryRun(nativeGate, gate, ObserveRuntime))
      _ = NativeTick();
  }

  /// <summary>
  /// The first two branches release the tunnel when the private carrier stops or the core dies, or
  /// when the owning client exited or was replaced. Otherwise a sample is taken at most every 30
  /// seconds. Any other error stops the tunnel and reports Failed.
  /// </summary>
  private void ObserveRuntime()
  {
    try
    {
      var carrier = privateConnection;
      if (carrier is not null &&
        (!carrier.Running() || owner is null || owner.HasExited ||
          owner.StartTime != ownerStarted))
      {
        CancelNative();
        Log("native.owner-exited; releasing-tunnel");
        StopCore();
        State("Disconnected");
      }
      if (core is not null && (core.HasExited || owner is null ||
        owner.HasExited || owner.StartTime != ownerStarted))
      {
        CancelNative();
        Log("Core or owning application exited; releasing tunnel.");
        StopCore();
        State("Disconnected");
      }
      else if (core is not null && DateTime.UtcNow >= nextObservation)
      {
        nextObservation = DateTime.UtcNow.AddSeconds(30);
        try
        {
          core.Refresh();
          // Socket detail lines are limited per family and protocol.
          var discord = DiscordSocketDiagnostics.Snapshot();
          var sockets = new List<string>();
          var discordCounts = new Dictionary<string, int>();
          foreach (var socket in discord)
          {
            if (!socket.Contains(" pid=", StringComparison.Ordinal))
            {
              sockets.Add(socket);
              continue;
            }
            // Lines are grouped by the text before " pid=", and at most two per group are kept.
            // For example, three "tcp4 ... pid=" lines with the same prefix keep the first two;
            // lines without a pid are always kept.
            var key = socket.Split(" pid=", 2)[0];
            discordCounts.TryGetValue(key, out var sampled);
            discordCounts[key] = sampled + 1;
            if (sampled < 2) sockets.Add(socket);
          }
          // Working set is converted from bytes to MiB by dividing by 1048576.
          logs.Observe($"runtime.sample; core=true; working-set-mib={core.WorkingSet64 / 1048576}; cpu-ms={(long)core.TotalProcessorTime.TotalMilliseconds}; socket-detail-limit=2-per-family-protocol\n" + string.Join("\n", sockets));
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
          logs.Observe("runtime.sample-unavailable; type=" + error.GetType().Name);
        }
      }
    }
    catch (Exception error)
    {
      Log(error.GetType().Name + ": " + error.Message);
      if (coreOwner is not null) Log("core.stop-evidence; " + coreOwner.StopEvidence);
      try { StopCore(); } catch (Exception stopError) { Log("Stop: " + stopError.Message); }
      State("Failed", error: error.Message);
    }
  }

  /// <summary>
  /// Runs once because of the Interlocked exchange. The timer is disposed before the blocking stop
  /// so no monitor tick races the teardown. The diagnostics worker gets two seconds to finish and
  /// is logged as pending if it does not.
  /// </summary>
  public void Dispose()
  {
    if (Interlocked.Exchange(ref disposed, 1) != 0) return;
    monitor.Dispose();
    StopAsync().GetAwaiter().GetResult();
    if (!diagnosticCache.StopAndJoin(TimeSpan.FromSeconds(2)))
      Log("diagnostics.extended; stop=pending; exact-worker-retained; no-successor");
  }
}
