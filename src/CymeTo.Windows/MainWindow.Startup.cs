/*
 * Runs the window's one-time startup and gathers diagnostics. OnLoaded does its startup steps in a
 * fixed order and may then connect automatically. Discord capture runs off the UI thread and
 * passes its result to the journal. RequestServiceLogs asks the service for logs and asks again
 * while extended diagnostics are still pending.
 */
using CymeTo.Core;
using CymeTo.Platform;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;

namespace CymeTo.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// startupHandled is set before the first await, so a repeated Loaded event cannot start a
    /// second run. Auto-connect happens only if a server is selected, nothing is busy, the phase is
    /// "Disconnected" and the service version matches the app version.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e){if(startupHandled||state.Ephemeral)return;startupHandled=true;StartUpdateChecks();await PollStatus();QueueDiscordCapture();await RefreshSubscriptionIfDue();statusTimer.Start();if(state.Value.AutoConnect&&selected!=null&&!busy&&connection.Phase=="Disconnected"&&connection.ServiceVersion==SubscriptionClient.AppVersion)await ToggleConnection();}

    async Task CaptureDiscordIncrementalAsync()
    {
        try
        {
            var line = await Task.Run(
                DiscordStartupDiagnostics.CaptureIncremental,
                lifetime.Token);
            // Results that arrive after the window's lifetime is cancelled are dropped.
            if (!lifetime.IsCancellationRequested) journal?.Observe(line);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failure is recorded only by its exception type name.
            if (!lifetime.IsCancellationRequested)
                journal?.Observe("discord.passive; unavailable=" +
                                 exception.GetType().Name);
        }
    }

async Task<ControlReply> RequestServiceLogs(){
    using var bounded=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    // The first request and all retries share one four-second limit, which is also tied to the
    // window's lifetime.
    bounded.CancelAfter(TimeSpan.FromSeconds(4));var reply=await ControlClient.SendAsync(new(1,"logs"),bounded.Token);journal?.CaptureService(reply);var sinceFirstReply=Stopwatch.StartNew();
    // Polling repeats every 200 ms, but only during the two seconds after the first reply.
    while(reply.Logs!=null&&reply.Logs.Any(l=>l.StartsWith("diagnostics.extended; state=pending;",StringComparison.Ordinal))&&sinceFirstReply.Elapsed<TimeSpan.FromSeconds(2)){
        // A transport error or timeout ends polling, and the last reply received is returned.
        try{await Task.Delay(200,bounded.Token);reply=await ControlClient.SendAsync(new(1,"logs"),bounded.Token);journal?.CaptureService(reply);}
        catch(Exception exception)when(exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception){break;}
    }
    return reply;
}
}
