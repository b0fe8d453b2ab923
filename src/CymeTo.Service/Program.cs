/*
 * Entry point for the Windows service that hosts the tunnel control listener. Non-Windows hosts
 * exit with 1, "--version" prints version text, and otherwise VpnService runs under the service
 * controller. On start, a background loop builds a Tunnel, publishes it in a field and runs
 * PipeServer on it, retrying with growing delays after failures. Stop, shutdown and suspend events
 * reach the same Tunnel through that field.
 */
using System.ServiceProcess;
using System.Threading;
using CymeTo.Core;
using CymeTo.Service;

return OperatingSystem.IsWindows() ? Run(args) : 1;

static int Run(string[] args)
{
    if (args.Contains("--version"))
    {
        Console.WriteLine($"CymeTo Windows service {SubscriptionClient.AppVersion} / control v1");
        return 0;
    }
    // Blocks until the service controller stops the service.
    ServiceBase.Run(new VpnService());
    return 0;
}

sealed class VpnService : ServiceBase
{
    private static readonly string StartupLogPath = Path.Combine(Tunnel.StateDirectory, "service-startup.log");
    private CancellationTokenSource? lifetime;
    private Task? server;
    private Tunnel? tunnel;

    public VpnService()
    {
        ServiceName = "BraleLio";
        CanStop = true;
        CanShutdown = true;
        CanHandlePowerEvent = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        lifetime = new CancellationTokenSource();
        // The same token stops both the queued task and the loop inside it.
        server = Task.Run(() => StartListenerAsync(lifetime.Token), lifetime.Token);
    }

    private async Task StartListenerAsync(CancellationToken token)
    {
        var delay = TimeSpan.FromMilliseconds(250);
        while (!token.IsCancellationRequested)
        {
            Tunnel? candidate = null;
            try
            {
                candidate = new Tunnel();
                // If a stop arrives while the Tunnel is being built, it is discarded without
                // opening the listener.
                if (token.IsCancellationRequested) { candidate.Dispose(); break; }
                // Published so OnStop and OnPowerEvent can act on the live instance.
                tunnel = candidate;
                WriteStartupLog("Core integrity verified; opening control listener.");
                await PipeServer.RunAsync(candidate, token);
                if (!token.IsCancellationRequested) WriteStartupLog("Control listener stopped; retrying.");
                // The backoff is reset only after a listener run that returned without throwing.
                delay = TimeSpan.FromMilliseconds(250);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                WriteStartupLog($"Listener initialization failed: {ex.GetType().Name}: {ex.Message}");
                if (token.IsCancellationRequested) break;
                try { await Task.Delay(delay, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                // Failed attempts wait 250, 500, 1000, 2000 and 4000 ms, then 5000 ms from then
                // on.
                delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 5000));
            }
            finally
            {
                // Every pass disposes its candidate, so each retry starts from a new Tunnel.
                try { candidate?.Dispose(); }
                catch (Exception ex) { WriteStartupLog($"Listener cleanup failed: {ex.GetType().Name}: {ex.Message}"); }
                // The field is cleared only if it still holds this pass's candidate.
                if (candidate is not null && ReferenceEquals(tunnel, candidate)) tunnel = null;
            }
        }
    }

    private static void WriteStartupLog(string text)
    {
        try
        {
            Directory.CreateDirectory(Tunnel.StateDirectory);
            FileInfo info = new(StartupLogPath);
            // The log is deleted and started again once it passes 256 KiB.
            if (info.Exists && info.Length > 262144) info.Delete();
            File.AppendAllText(StartupLogPath, $"[{DateTime.Now:O}] {text}{Environment.NewLine}");
        }
        catch
        {
            // Startup diagnostics are deliberately best-effort.
        }
    }

    protected override void OnStop()
    {
        lifetime?.Cancel();
        // The tunnel is disposed after cancelling, so a listener still blocked on it is released.
        try { tunnel?.Dispose(); }
        catch (Exception ex) { WriteStartupLog($"Service stop cleanup: {ex.Message}"); }
        // Waits at most five seconds for the loop; faults from the task are ignored.
        try { server?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        lifetime?.Dispose();
    }

    protected override void OnShutdown() => OnStop();

    protected override bool OnPowerEvent(PowerBroadcastStatus status)
    {
        WriteStartupLog($"power.event={status}");
        if (status == PowerBroadcastStatus.Suspend)
            if (tunnel is { } current) SuspendCleanup.Run(current.StopAsync, WriteStartupLog);
        return true;
    }
}
