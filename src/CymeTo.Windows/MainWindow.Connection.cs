using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using CymeTo.Core;
using CymeTo.Platform;

namespace CymeTo.Windows;

public sealed partial class MainWindow : Window {
    /// <summary>The diagnostic context of one connect: the normalized attempt and its context lines.</summary>
    private struct Attempt {
        public ConnectionAttemptDiagnostic Diagnostic;
        public IEnumerable<string> Context;
    }

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool SetForegroundWindow(nint window);
    /// <summary>Until the first status reply: neither from the service nor a known phase.</summary>
    private ControlReply connection = new(1, false, "Unknown", null, null, null, null, null, null, null, false, null, null, null, null);
    private readonly ServiceRevocationRecovery recovery = new();
    private bool polling;
    private DateTime? connectedAt;

    private bool BypassInMaintenance =>
        NativeCarrierBuild.AvailabilityForBuild(state.Value.BypassMaintenance, state.Value.BypassMaintenanceTransport) == true;

    /// <summary>A connect, disconnect, preparation or other VPN work is running here or in the service.</summary>
    private bool TransitionRunning() =>
        busy || connecting || disconnecting || preparingConnection || connection.Phase is "Connecting" or "Verifying" or "Stopping";

    /// <summary>
    /// Connects the selected location; reconnect (a location switch, a bypass change) connects
    /// even when a session is up. Without it, the session of the selected location is toggled off.
    /// </summary>
    private async Task ToggleConnection(bool reconnect = false) {
        if (state.Ephemeral || selected is not { } profile || busy || disconnecting || closeRequested || lifetime.IsCancellationRequested) return;
        if (!reconnect && connection.Phase == "Connected" && IsConnectionProfile(profile)) { await Disconnect(); return; }
        var revision = ++connectionRevision;
        busy = true; preparingConnection = true; pendingLocationSwitch = false;
        recovery.ConnectionAttemptStarted();
        ClearFeedback();
        Attempt attempt = default;
        try {
            var raw = Subscription.Profiles(state.Value.Subscription);
            var fragmentation = NativeCarrierBuild.ApplyFragmentation(state.Value.Fragmentation, state.Value.BypassEnabled);
            var intent = NativeLocations.Intent(raw, state.Value.Url, state.Value.Hwid, profile, fragmentation, state.Value.BypassEnabled);
            // The service applies fragmentation to native configurations itself; an ordinary
            // subscription's configuration is sent with it applied.
            var config = intent is null ? FragmentationPolicy.Apply(profile.Config, fragmentation) : profile.Config;
            attempt.Diagnostic = ConnectionAttemptDiagnostics.Normalize(new(ConnectionAttemptDiagnostics.NewId(), profile.Country, SubscriptionClient.AppVersion,
                RuntimeInformation.ProcessArchitecture.ToString(), state.Value.BypassEnabled, state.Value.Fragmentation));
            attempt.Context = ConnectionAttemptDiagnostics.Describe(attempt.Diagnostic, intent, state.Value.Routing, "gui", connection.ServiceVersion,
                await Task.Run(ConnectionAttemptDiagnostics.NetworkType));
            var action = ConnectionPreparation.ActionFor(connection, SubscriptionClient.AppVersion);
            var install = ComponentInstaller(action);
            bool confirmed = false, installed = false;
            if (!await ConnectionPreparation.EnsureAsync(connection, SubscriptionClient.AppVersion, () => confirmed = ConfirmComponent(action),
                    async () => installed = await install(), InspectRuntimePreparation, lifetime.Token)) {
                if (action == ComponentAction.Wait)
                    ShowError(T("VPN-компонент ещё занят предыдущим действием. Подождите немного и повторите подключение.",
                                "The VPN component is still busy with a previous action. Wait a moment and connect again."));
                RecordPreparationStop(action == ComponentAction.Wait ? "component.busy" : !confirmed ? "component.declined"
                    : !installed ? "component.install-failed" : "component.not-ready", ref attempt);
                return;
            }
            if (revision != connectionRevision || lifetime.IsCancellationRequested) return;
            preparingConnection = false; connecting = true;
            RenderConnection();
            journal?.CaptureAttempt(attempt.Context);
            Log("connect; id=" + attempt.Diagnostic.Id);
            var reply = await ControlClient.SendAsync(new ControlRequest(1, "connect", profile.Id, config, state.Value.Routing, intent, attempt.Diagnostic), lifetime.Token);
            // A disconnect or a newer attempt made this one stale: its outcome is not shown.
            if (revision != connectionRevision || lifetime.IsCancellationRequested) return;
            connection = reply;
            var outcome = reply.Ok ? "outcome=connected" : "outcome=failed; code=" + ConnectionAttemptDiagnostics.ErrorCode(reply.Error);
            journal?.CaptureAttempt(attempt.Context.Append("attempt.result; id=" + attempt.Diagnostic.Id + "; " + outcome), !reply.Ok);
            Log("connect; id=" + attempt.Diagnostic.Id + "; " + outcome);
            if (!reply.Ok) ShowError(ConnectionErrors.Message(reply.Error, AppLanguage));
            else if (state.Value.AutoPing) MeasureLatencies();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is NativeRoutingException or FormatException or JsonException or InvalidDataException) {
            Log("connect.prepare; error=" + ex.GetType().Name + "; code=" + ConnectionAttemptDiagnostics.ErrorCode(ex.Message));
            ShowError(ConnectionErrors.Message(ex.Message, AppLanguage));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception) {
            Log("connect.control; error=" + ex.GetType().Name);
            if (revision == connectionRevision)
                ShowError(T("VPN-компонент не ответил. Повторите подключение; если ошибка останется, откройте диагностику.",
                            "The VPN component did not respond. Connect again; if this persists, open Diagnostics."));
        }
        finally {
            busy = false; connecting = false; preparingConnection = false;
            if (!lifetime.IsCancellationRequested) { RenderConnection(); ResumePendingLocationSwitch(); }
        }
    }

    private bool ConfirmComponent(ComponentAction action) => MessageBox.Show(this, action switch {
        ComponentAction.Start => T("VPN-компонент остановлен. Запустить его? Windows попросит разрешение администратора.",
                                   "The VPN component is stopped. Start it? Windows will ask for administrator approval."),
        ComponentAction.Update => T("VPN-компонент нужно обновить до версии приложения. Обновить сейчас? Windows попросит разрешение администратора.",
                                    "The VPN component needs an update to match the app. Update it now? Windows will ask for administrator approval."),
        _ => T("Для подключения нужен VPN-компонент. Установить его? Windows попросит разрешение администратора.",
               "Connecting needs the VPN component. Install it? Windows will ask for administrator approval."),
    }, "CymeTo VPN", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;

    /// <summary>Stops the session; during a connect it aborts the attempt, whose reply is then dropped.</summary>
    private async Task Disconnect() {
        if (state.Ephemeral || disconnecting || busy && !connecting || lifetime.IsCancellationRequested) return;
        disconnecting = true; pendingLocationSwitch = false;
        var revision = ++connectionRevision;
        RenderConnection();
        try {
            var reply = await ControlClient.SendAsync(new ControlRequest(1, "disconnect"), lifetime.Token);
            if (revision == connectionRevision) connection = reply;
            if (reply.Ok) ClearFeedback(); else ShowError(ConnectionErrors.Message(reply.Error, AppLanguage));
            Log("disconnect; phase=" + reply.Phase);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception) {
            Log("disconnect; error=" + ex.GetType().Name);
            ShowError(T("Не удалось отключить VPN: компонент не ответил. Повторите; если ошибка останется, откройте диагностику.",
                        "VPN could not be disconnected: the component did not respond. Retry; if this persists, open Diagnostics."));
        }
        finally {
            disconnecting = false;
            if (!lifetime.IsCancellationRequested) { RenderConnection(); ResumePendingLocationSwitch(); }
        }
    }

    /// <summary>
    /// The status timer's request. An unreachable service becomes ServiceInspection's reply
    /// (NotInstalled, ServiceStopped, NotResponding); a revoked session rechecks the subscription once.
    /// </summary>
    private async Task PollStatus() {
        if (state.Ephemeral || polling || lifetime.IsCancellationRequested) return;
        polling = true;
        var revision = connectionRevision;
        ControlReply reply;
        try {
            try { reply = await ControlClient.SendAsync(new ControlRequest(1, "status"), lifetime.Token); }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception) {
                if (lifetime.IsCancellationRequested) return;
                reply = await Task.Run(ServiceInspection.UnavailableReply);
                // Logged on the change only, not on every tick while the service is away.
                if (reply.Phase != connection.Phase) { Log("status; error=" + ex.GetType().Name); Log(await Task.Run(ServiceInspection.Diagnostic)); }
            }
        }
        finally { polling = false; }
        // A connect or disconnect that started meanwhile owns the state until its own reply.
        if (lifetime.IsCancellationRequested || revision != connectionRevision) return;
        var previous = connection;
        connection = reply;
        if (previous.Phase != reply.Phase) Log("status; phase=" + reply.Phase + "; error=" + ConnectionAttemptDiagnostics.ErrorCode(reply.Error));
        // While this window's own VPN work runs, a trailing frame of an earlier failure is not
        // observed; the work shows its own outcome.
        if (!busy && recovery.ShouldRecheck(reply)) {
            // The provider's answer names the reason (expired, limited, disabled); when the
            // subscription itself is fine, the revocation is shown.
            await ImportAsync(state.Value.Url, false);
            if (error.Text.Length == 0) ShowError(ConnectionErrors.Message(reply.Error, AppLanguage));
        }
        else if (reply.Phase == "Failed" && previous.Phase != "Failed" && !busy) ShowError(ConnectionErrors.Message(reply.Error, AppLanguage));
        RefreshBypassAvailability();
        ResumePendingLocationSwitch();
    }

    /// <summary>Takes the service's maintenance report into Preferences (saved only on a change) and redraws.</summary>
    private void RefreshBypassAvailability() {
        if (connection is { FromService: true, BypassMaintenance: { } maintenance }
            && (maintenance != state.Value.BypassMaintenance || connection.BypassMaintenanceTransport != state.Value.BypassMaintenanceTransport))
            Save(state.Value with { BypassMaintenance = maintenance, BypassMaintenanceTransport = connection.BypassMaintenanceTransport });
        RenderConnection();
    }

    /// <summary>Every control is checked, because this also runs before Locations and Footer built them.</summary>
    private void RenderConnection() {
        var phase = connection.Phase;
        var transition = TransitionRunning();
        connectedAt = phase == "Connected" ? connectedAt ?? DateTime.UtcNow : null;
        var active = profiles.FirstOrDefault(IsConnectionProfile);
        var here = active is not null && IsSelected(active);
        if (connectionLabel is not null) {
            connectionLabel.Text = state.Ephemeral ? T("Предпросмотр", "Preview")
                : disconnecting || phase == "Stopping" ? T("Отключаем…", "Disconnecting…")
                : preparingConnection ? T("Проверяем VPN-компонент…", "Checking the VPN component…")
                : connecting || phase == "Connecting" ? T("Подключаем…", "Connecting…")
                : phase == "Verifying" ? T("Проверяем соединение…", "Verifying…")
                : phase == "Connected" ? (here || active is null ? T("Подключено", "Connected") : T("Подключено: ", "Connected: ") + LocationName(active))
                : phase == "Failed" ? T("Ошибка подключения", "Connection failed")
                : phase == "Disconnected" ? T("Не подключено", "Not connected")
                : phase == "NotInstalled" ? T("VPN-компонент не установлен", "VPN component not installed")
                : phase == "ServiceStopped" ? T("VPN-компонент остановлен", "VPN component stopped")
                : phase == "Unknown" ? "" : T("VPN-компонент недоступен", "VPN component unavailable");
            AutomationProperties.SetName(connectionLabel, connectionLabel.Text);
        }
        if (connectionClock is not null)
            connectionClock.Text = connectedAt is { } at && DateTime.UtcNow - at is var time ? $"{(int)time.TotalHours:00}:{time:mm\\:ss}" : "";
        if (connectionProgress is not null) connectionProgress.Visibility = transition ? Visibility.Visible : Visibility.Collapsed;
        if (connectButton is not null)
            connectButton.IsEnabled = !state.Ephemeral && selected is not null && !transition && !closeRequested && phase != "Unknown" && !(phase == "Connected" && here);
        if (disconnectButton is not null)
            disconnectButton.IsEnabled = !state.Ephemeral && !disconnecting && (connecting || !busy && phase is "Connected" or "Connecting" or "Verifying" or "Failed");
        if (refreshButton is not null) refreshButton.IsEnabled = !busy && !state.Ephemeral;
        if (pingButton is { Content: TextBlock glyph }) {
            glyph.Text = pingCancellation is null ? "\uE9D9" : "\uE711";
            pingButton.ToolTip = pingCancellation is null ? T("Измерить задержку", "Measure latency") : T("Остановить измерение", "Stop measuring");
        }
        if (bypassToggle is not null) bypassToggle.IsEnabled = !transition;
        if (bypassHint is not null) {
            bypassHint.Text = BypassInMaintenance ? T("Обход на техработах.", "Bypass is under maintenance.") : "";
            bypassHint.Visibility = bypassHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (trafficTitle is not null) trafficTitle.Text = T("Трафик", "Traffic");
        if (trafficQuotaHint is not null) {
            var over = state.Value.Usage is { Total: > 0 } usage && (double)usage.Upload + usage.Download >= usage.Total;
            trafficQuotaHint.Text = over ? ConnectionErrors.Message("subscription.limited", AppLanguage) : "";
            trafficQuotaHint.Visibility = over ? Visibility.Visible : Visibility.Collapsed;
        }
        if (requiredUpdateButton is not null)
            requiredUpdateButton.Visibility = error.Text.Length > 0 && ConnectionErrors.Code(connection.Error) == "native.update-required" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs Setup elevated from the app's own folder and waits for it: --owner &lt;SID&gt; installs
    /// or updates (quietly from the connect path), --start --owner &lt;SID&gt; starts a stopped
    /// service, --uninstall removes it. The exit code maps through InstallerOutcome; the trace Setup
    /// wrote goes into the journal.
    /// </summary>
    private async Task<bool> InstallComponent(bool uninstall, bool fromConnect, bool update) {
        if (state.Ephemeral || lifetime.IsCancellationRequested) return false;
        if (!fromConnect && (busy || connecting || disconnecting || preparingConnection)) {
            ShowError(T("Дождитесь завершения текущего действия VPN и повторите.", "Wait for the current VPN action to finish, then retry."));
            return false;
        }
        var start = !uninstall && !update && connection.Phase == "ServiceStopped";
        string owner;
        using (var identity = WindowsIdentity.GetCurrent()) owner = identity.User!.Value;
        var setup = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CymeTo.Setup.exe")) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppContext.BaseDirectory };
        if (uninstall) setup.ArgumentList.Add("--uninstall");
        else {
            if (start) setup.ArgumentList.Add("--start");
            setup.ArgumentList.Add("--owner"); setup.ArgumentList.Add(owner);
            if (fromConnect) setup.ArgumentList.Add("--quiet");
        }
        Log("installer.start; mode=" + (uninstall ? "uninstall" : start ? "start" : update ? "update" : "install"));
        if (!fromConnect) { busy = true; RenderConnection(); }
        var launched = DateTimeOffset.UtcNow;
        int code;
        try {
            using var process = Process.Start(setup) ?? throw new InvalidOperationException("installer.launch");
            await process.WaitForExitAsync(lifetime.Token);
            code = process.ExitCode;
        }
        // 1223 (ERROR_CANCELLED): the administrator prompt was declined.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { code = InstallerOutcome.FailureCode(InstallStage.Privileges); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            Log("installer.launch; error=" + ex.GetType().Name);
            code = InstallerOutcome.FailureCode(InstallStage.Launch);
        }
        catch (OperationCanceledException) { return false; }
        finally { if (!fromConnect) { busy = false; if (!lifetime.IsCancellationRequested) RenderConnection(); } }
        Log(InstallerOutcome.Describe(code));
        var trace = InstallerTrace.Read(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CymeTo VPN", InstallerTrace.FileName));
        if (!uninstall) journal?.Observe(InstallerTrace.DescribeOperation(trace, launched, start));
        if (code != 0) { ShowError(InstallerOutcome.Message(code, AppLanguage)); return false; }
        if (!fromConnect) await PollStatus();
        return true;
    }

    public void ShowFromTray() {
        if (closing) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // A settings window hidden together with this one comes back with it.
        settings?.Show();
        Activate();
    }

    private void OpenTrayMenu() {
        if (closing) return;
        ContextMenu menu = new() { Placement = PlacementMode.MousePoint };
        MenuItem Item(string text, Action click) {
            MenuItem item = new() { Header = text };
            item.Click += (_, _) => click();
            return item;
        }
        menu.Items.Add(Item(T("Открыть CymeTo VPN", "Open CymeTo VPN"), ShowFromTray));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(T("Выход", "Exit"), () => _ = RequestExit()));
        // The popup takes the foreground, so a click anywhere else closes it.
        menu.Opened += (_, _) => { if (PresentationSource.FromVisual(menu) is HwndSource source) SetForegroundWindow(source.Handle); };
        menu.IsOpen = true;
    }

    /// <summary>Exit (Ctrl+Q, tray menu): the session is stopped first, then the window really closes.</summary>
    private async Task RequestExit() {
        if (closeRequested) return;
        closeRequested = true; pendingLocationSwitch = false;
        if (!state.Ephemeral && (connecting || connection.Phase is "Connected" or "Connecting" or "Verifying"))
            try { await Disconnect().WaitAsync(TimeSpan.FromSeconds(10)); }
            catch (TimeoutException) { Log("exit; disconnect=timeout"); }
        closing = true;
        Close();
    }
}
