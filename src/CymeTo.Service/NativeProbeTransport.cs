using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using CymeTo.Core;

namespace CymeTo.Service;

/// <summary>
/// The transport behind NativeRoutingApi outside the private carrier: direct HTTPS when a request
/// has no Via, the running core's health proxy for Via.Proxy, or a one-off probe core built by
/// NativeProbeConfiguration on the physical interface for Via.Configuration.
/// </summary>
internal sealed class NativeProbeTransport(string coreDirectory, string stateDirectory, RetainedOwnerBarrier owners,
    bool fragmentation, Action<string> log)
{
    private readonly SemaphoreSlim requestGate = new(1, 1);

    internal async Task<NativeApiReply> Send(NativeApiRequest request, CancellationToken cancellation)
    {
        // One request at a time: a concurrent one is refused rather than queued.
        if (!await requestGate.WaitAsync(0, cancellation)) throw new NativeRoutingException("unavailable");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        NativeProcessOwner? probe = null;
        try
        {
            if (request.Transport != NativeTransportMode.Legacy) throw new NativeRoutingException("format");
            WebProxy? proxy = null;
            if (request.Via?.Configuration is { } configuration)
            {
                var health = ProtectedHealth.Create();
                var plan = NativeProbeConfiguration.Build(NativeRoutingPolicy.Parse(Encoding.UTF8.GetBytes(configuration)),
                    health, NativeRoute.OutboundInterface(log), fragmentation);
                probe = await StartProbe(plan.ToJsonString(), health.Port, deadline.Token);
                proxy = health.Proxy();
            }
            else if (request.Via?.Proxy is { } active) proxy = active;
            else if (request.Via is not null) throw new NativeRoutingException("format");
            using var handler = new SocketsHttpHandler
            {
                UseProxy = proxy is not null, Proxy = proxy, AllowAutoRedirect = false, UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(6),
                MaxResponseHeadersLength = 32, PreAuthenticate = false
            };
            return await NativeRoutingHttp.Send(request, handler, deadline.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new NativeRoutingException("unavailable"); }
        catch (Exception error) when (error is Win32Exception or IOException or SocketException && error is not CoreExecutionException)
        {
            log("native.probe-transport; failure=" + error.GetType().Name + ": " + error.Message);
            throw new NativeRoutingException("unavailable");
        }
        finally
        {
            try { if (probe is not null) owners.Stop(probe, TimeSpan.FromSeconds(3)); }
            finally { requestGate.Release(); }
        }
    }

    /// <summary>Starts the probe core and waits until its authenticated health inbound accepts connections.</summary>
    private async Task<NativeProcessOwner> StartProbe(string plan, int port, CancellationToken token)
    {
        var path = Path.Combine(stateDirectory, "probe.json");
        await File.WriteAllTextAsync(path, plan, token);
        var owner = new NativeProcessOwner(new NativeJob(), () => File.Delete(path));
        Process? process = null;
        var start = new ProcessStartInfo(Path.Combine(coreDirectory, "xray.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = coreDirectory, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in new[] { "run", "-c", path }) start.ArgumentList.Add(argument);
        start.Environment["XRAY_LOCATION_ASSET"] = coreDirectory;
        start.Environment["CYMETO_TCP_DIAGNOSTIC"] = "0";
        start.Environment["CYMETO_UDP_TRACE"] = "0";
        start.Environment["CYMETO_WEBRTC_GUARD"] = "0";
        try
        {
            owners.Start(owner, () => owner.StartSuspended(start, value =>
            {
                process = value;
                // The probe logs nothing of interest; its pipes are drained so it never blocks.
                owner.ReadOutput(_ => { });
            }, stage: CoreLaunchStage.NativeProbe));
            for (var watch = Stopwatch.StartNew(); ; await Task.Delay(100, token))
            {
                if (process!.HasExited)
                {
                    log("native.probe-core-exited; code=" + process.ExitCode);
                    throw new IOException("core.exited");
                }
                try
                {
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), token);
                    return owner;
                }
                catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(5)) { }
            }
        }
        catch
        {
            try { owners.Stop(owner, TimeSpan.FromSeconds(3)); }
            catch (IOException cleanup) { log("native.probe-cleanup; " + cleanup.Message); }
            throw;
        }
    }
}
