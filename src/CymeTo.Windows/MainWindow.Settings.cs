/*
 * Handles the main window's lifecycle events and keyboard shortcuts, and builds the settings
 * window in code. A close request goes through a close policy that either exits, hides to the tray
 * or minimizes; the Closed handler then stops timers, cancels pending work and disposes clients.
 * OpenSettings builds one settings window. Its setting controls write through Save and put the
 * control back to the stored value when Save returns false. It also assigns several shared fields
 * for the component and update controls, and clears them when the window closes, so other code
 * sees them only while the window is open.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using CymeTo.Core;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace CymeTo.Windows;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Pending ping and update work is cancelled first, then lifetime is cancelled before the
    /// updater and subscription client are disposed, so work tied to its token sees cancellation
    /// before those objects go away; lifetime itself is disposed last.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) {
        tray?.Dispose();
        statusTimer.Stop();
        updateTimer.Stop();
        pingCancellation?.Cancel();
        updateCancellation?.Cancel();
        lifetime.Cancel();
        updater.Dispose();
        subscriptionClient.Dispose();
        lifetime.Dispose();
    }

    /// <summary>
    /// Ephemeral runs get no tray icon, so tray stays null and OnClosing passes false for tray
    /// availability.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e) {
        if (!state.Ephemeral) tray = new TrayIcon(this, ShowFromTray, OpenTrayMenu);
    }

    private void OnClosing(object? sender, CancelEventArgs e) {
        // The first argument is true when a real exit is wanted (the closing flag or an ephemeral
        // run); the second is whether a tray icon exists and reports itself available.
        DesktopCloseAction action = DesktopClosePolicy.Decide(
            closing || state.Ephemeral, tray?.IsAvailable() ?? false);
        if (action == DesktopCloseAction.Exit) return;
        // Any action other than Exit cancels the close, so the window and its state stay alive.
        e.Cancel = true;
        // Settings is hidden rather than closed, so a later OpenSettings shows the same instance
        // again with its state intact.
        settings?.Hide();
        if (action == DesktopCloseAction.HideToTray) Hide();
        else WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The order matters: status is polled before bypass availability is refreshed, and only then
    /// is a due subscription refresh attempted.
    /// </summary>
    private async void OnLoaded(object? sender, EventArgs e) {
        await PollStatus();
        RefreshBypassAvailability();
        await RefreshSubscriptionIfDue();
    }

    private async void OnActivated(object? sender, EventArgs e) {
        // Until startupHandled is true, activation does nothing.
        if (startupHandled) await RefreshSubscriptionIfDue();
    }

    private bool IsSelectedProfile(Profile p) => p.Id == state.Value.SelectedId;

    /// <summary>
    /// Returns a deferred call rather than running it; the third argument is true only for the
    /// Update action, while the first stays false, which is the value the Install button uses.
    /// </summary>
    private Func<Task<bool>> ComponentInstaller(ComponentAction action) =>
        () => InstallComponent(false, true, action == ComponentAction.Update);

    /// <summary>
    /// Each Ctrl shortcut is checked separately. Comma, O and D need at least one profile, E works
    /// when idle or while connecting, and Q always works. The started tasks are discarded, so the
    /// handler does not wait for them.
    /// </summary>
    private void OnKey(object? sender, System.Windows.Input.KeyEventArgs e) {
        if (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.OemComma && profiles.Count > 0)
        { OpenSettings(); e.Handled = true; }
        if (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.O && profiles.Count > 0)
        { _ = ImportAsync(state.Value.Url, false); e.Handled = true; }
        if (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.D && profiles.Count > 0)
        { _ = ToggleConnection(false); e.Handled = true; }
        if (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.E && (!busy || connecting))
        { _ = Disconnect(); e.Handled = true; }
        if (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && e.Key == System.Windows.Input.Key.Q)
        { _ = RequestExit(); e.Handled = true; }
    }

    private void OpenSettings() {
        // Only one settings window at a time. An open one, even one hidden with the main window, is
        // shown and brought forward instead.
        if (settings is not null) { settings.Show(); settings.Activate(); return; }
        // The window is owned by the main window and opens centered on it.
        Window window = new()
        {
            Title = T("Настройки", "Settings"), Width = 480, Height = 720,
            MinWidth = 420, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, Icon = WindowAppearance.WindowIcon(),
        };
        // The field is set before the controls are built, so another OpenSettings call during
        // construction reuses this window.
        settings = window;
        ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        StackPanel panel = new() { Margin = new Thickness(18, 18, 18, 16) };

        ComboBox theme = new() { Width = 196, IsReadOnly = true, Margin = new Thickness(0, 4, 0, 0) };
        theme.Items.Add(T("Тёмная", "Dark")); theme.Items.Add(T("Светлая", "Light"));
        // Any stored Appearance other than "light" maps to index 0, Dark.
        theme.SelectedIndex = state.Value.Appearance == "light" ? 1 : 0;
        theme.SelectionChanged += (_, _) => {
            // On a failed save the selection is restored from the stored state, and the theme and
            // chrome are left unchanged.
            if (!Save(state.Value with { Appearance = theme.SelectedIndex == 1 ? "light" : "dark" })) {
                theme.SelectedIndex = state.Value.Appearance == "light" ? 1 : 0;
                return;
            }
            Application.Current.ThemeMode = state.Value.Appearance == "light"
                ? System.Windows.ThemeMode.Light : System.Windows.ThemeMode.Dark;
            // WindowChrome hit-testing is resolved at window creation; refresh AFTER
            // the theme set so the Background brush it reads is the fresh one.
            WindowAppearance.RefreshAll();
        };
        CheckBox compact = new()
        {
            Content = T("Компактный режим", "Compact mode"),
            IsChecked = state.Value.Compact, Margin = new Thickness(0, 12, 0, 0),
        };
        // Render runs only after a successful save, so the layout never reflects a compact value
        // that was not stored.
        compact.Click += (_, _) => {
            if (Save(state.Value with { Compact = compact.IsChecked == true })) Render();
            else compact.IsChecked = state.Value.Compact;
        };
        // Disabled in ephemeral runs, like the server check option below.
        CheckBox autoConnect = new()
        {
            Content = T("Подключать после запуска", "Connect after launch"),
            IsChecked = state.Value.AutoConnect, Margin = new Thickness(0, 12, 0, 0),
            IsEnabled = !state.Ephemeral,
        };
        autoConnect.Click += (_, _) => {
            if (!Save(state.Value with { AutoConnect = autoConnect.IsChecked == true }))
                autoConnect.IsChecked = state.Value.AutoConnect;
        };
        CheckBox autoPing = new()
        {
            Content = T("Проверять сервер после подключения", "Check the server after connecting"),
            IsChecked = state.Value.AutoPing, Margin = new Thickness(0, 12, 0, 0),
            IsEnabled = !state.Ephemeral,
        };
        autoPing.Click += (_, _) => {
            if (!Save(state.Value with { AutoPing = autoPing.IsChecked == true }))
                autoPing.IsChecked = state.Value.AutoPing;
        };

        // dnsPending belongs to this window only, so a second settings window starts with no check
        // in flight.
        bool dnsPending = false;
        // Linked to lifetime, so diagnostics work stops either when the app shuts down or when
        // this window closes and cancels it.
        CancellationTokenSource diagnosticsLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken diagnosticsToken = diagnosticsLifetime.Token;

        WrapPanel networkButtons = new() { Margin = new Thickness(0, 4, 0, 0) };
        Button routing = Button("Маршруты", "Routing");
        routing.Click += (_, _) => {
            // The editor saves through the callback, which returns Save's result so the editor can
            // tell whether the routing was stored.
            RoutingEditor editor = new(state.Value.Routing, state.Value.Language == "ru",
                next => Save(state.Value with { Routing = next }))
            { Owner = settings };
            WindowAppearance.Attach(editor);
            editor.ShowDialog();
        };
        CheckBox fragmentation = new()
        {
            Content = T("Фрагментация TLS-рукопожатия", "TLS handshake fragmentation"),
            IsChecked = state.Value.Fragmentation, Margin = new Thickness(0, 8, 0, 0),
        };
        fragmentation.Click += (_, _) => {
            if (!Save(state.Value with { Fragmentation = fragmentation.IsChecked == true }))
                fragmentation.IsChecked = state.Value.Fragmentation;
        };
        Button dns = Button("Проверить DNS", "Check DNS");
        dns.Click += async (_, _) => {
            // Ignores repeated clicks while a check runs, and ignores every click in ephemeral
            // runs.
            if (dnsPending || state.Ephemeral) return;
            dnsPending = true; dns.IsEnabled = false;
            // The report is kept in a field as well as logged, so it outlives this window.
            try { networkDiagnosticReport = await NetworkPathDiagnostics.CollectAsync(diagnosticsToken); Log(networkDiagnosticReport); }
            catch (OperationCanceledException) { }
            finally { dnsPending = false; if (!diagnosticsToken.IsCancellationRequested) dns.IsEnabled = true; }
        };
        networkButtons.Children.Add(routing);
        networkButtons.Children.Add(dns);
        panel.Children.Add(SettingLabel("Тема интерфейса", "Theme")); panel.Children.Add(theme);
        panel.Children.Add(compact);
        panel.Children.Add(autoConnect);
        panel.Children.Add(autoPing);
        panel.Children.Add(SettingLabel("Сеть и DNS", "Network and DNS"));
        panel.Children.Add(networkButtons);
        panel.Children.Add(fragmentation);
        // These text blocks are stored in fields that RenderComponent fills, so they must exist
        // before the RenderComponent call below.
        serviceVersion = Text("", 14, FontWeights.SemiBold);
        serviceVersion.Margin = new Thickness(0, 16, 0, 4);
        componentHint = Text("", 13);
        panel.Children.Add(serviceVersion);
        panel.Children.Add(componentHint);

        WrapPanel componentButtons = new() { Margin = new Thickness(0, 12, 0, 0) };
        installButton = Button("Установить", "Install");
        installButton.Click += (_, _) => InstallComponent(false, false, false);
        uninstallButton = Button("Удалить", "Uninstall");
        uninstallButton.Click += (_, _) => InstallComponent(true, false, false);
        componentButtons.Children.Add(installButton);
        componentButtons.Children.Add(uninstallButton);
        panel.Children.Add(componentButtons);
        // Called only after the version text, hint and both buttons are assigned.
        RenderComponent();
        // The language flag here is true for anything but "en", while the routing editor checks
        // for "ru". Profiles are passed as a lambda, so the panel reads the current list each
        // time.
        panel.Children.Add(new Expander
        {
            Header = T("Совместимость: Radmin и zapret", "Compatibility: Radmin and zapret"),
            Margin = new Thickness(0, 22, 0, 0),
            Content = new CompatibilityPanel(window, AppLanguage != "en", () => profiles, diagnosticsToken, preview),
        });

        ComboBox historyPicker = new()
        {
            Margin = new Thickness(0, 10, 0, 2),
            IsReadOnly = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 240,
        };
        // Index 0 is always the live logs; a history item at index i maps to journal.Previous[i -
        // 1].
        historyPicker.Items.Add(T("Текущие логи", "Current diagnostics"));
        // Preview runs keep no journal, so the picker then offers only the live logs.
        for (int i = 0; i < (journal?.Count ?? 0); i++) historyPicker.Items.Add(journal!.Label(i));
        historyPicker.SelectedIndex = 0;

        // Only the console text box from the diagnostics tabs is used here.
        TabControl tabs = Diagnostics(lines, false, window, out TextBox console, out _);
        // reading stops overlapping log loads; received marks that a load has finished since the
        // picker last changed.
        bool reading = false;
        bool received = false;

        Button export = IconButton("\uE8C8", T("Сохранить журнал файлом", "Save diagnostics file"));
        TextBlock exportGlyph = (TextBlock)export.Content;
        export.Click += async (_, _) => {
            SaveFileDialog dialog = new()
            {
                FileName = "CymeTo-Windows-diagnostics.txt", DefaultExt = ".txt",
                Filter = "Text files (*.txt)|*.txt",
            };
            // Cancelling the dialog returns before the button is disabled.
            if (dialog.ShowDialog(settings) != true) return;
            export.IsEnabled = false;
            try {
                // History entries are stored already redacted — exporting one
                // is byte-identical to its on-disk copy.
                int sourceIndex = historyPicker.SelectedIndex;
                // Index 0 reads the live report, bounded by the window's token; any other index
                // reads a stored entry.
                string report = sourceIndex > 0 ? journal!.Previous[sourceIndex - 1]
                    : await ReadDiagnosticReport(false).WaitAsync(diagnosticsToken);
                // Startup diagnostics are appended only to the live report, and never in ephemeral
                // runs.
                if (sourceIndex == 0 && !state.Ephemeral) {
                    string startup = await Task.Run(DiscordStartupDiagnostics.Capture, diagnosticsToken).WaitAsync(diagnosticsToken);
                    report += Environment.NewLine + startup;
                }
                // Redact runs on every export, whether the report is live or a history entry.
                await File.WriteAllTextAsync(dialog.FileName, DiagnosticHistory.Redact(report),
                    Encoding.UTF8, diagnosticsToken);
                exportGlyph.Text = "\uE73E";
                export.ToolTip = T("Сохранено", "Saved");
                // The saved state is shown for 1.2 seconds; if the window closes first, the delay
                // throws and the icon is not reset.
                await Task.Delay(1200, diagnosticsToken);
                exportGlyph.Text = "\uE8C8";
                export.ToolTip = T("Сохранить журнал файлом", "Save diagnostics file");
            }
            catch (OperationCanceledException) { }
            catch (IOException) { MessageBox.Show(settings, T("Не удалось сохранить журнал.", "Could not save diagnostics."), "CymeTo VPN"); }
            catch (UnauthorizedAccessException) { MessageBox.Show(settings, T("Нет доступа к выбранному файлу.", "Cannot write the selected file."), "CymeTo VPN"); }
            catch (System.Runtime.InteropServices.COMException) { MessageBox.Show(settings, T("Буфер обмена занят. Попробуйте ещё раз.", "Clipboard is busy. Try again."), "CymeTo VPN"); }
            finally { export.IsEnabled = true; }
        };

        // Shows a history entry directly, without a service read. Live logs load only when the
        // third tab (index 2) is selected, no load is running, the run is not ephemeral and the
        // window's token is still live.
        async Task Refresh() {
            if (historyPicker.SelectedIndex > 0) {
                string entry = journal!.Previous[historyPicker.SelectedIndex - 1];
                if (console.Text != entry) console.Text = entry;
                return;
            }
            if (reading || state.Ephemeral || tabs.SelectedIndex != 2
                || diagnosticsToken.IsCancellationRequested) return;
            // Skips a reload while text is selected, or after a first load while the view is above
            // the bottom. Example: with extent 1000 and viewport 300, offset 690 gives 992 < 1000
            // and skips, while offset 698 reloads.
            if (console.SelectionLength > 0 || received
                && console.VerticalOffset + console.ViewportHeight + 2 < console.ExtentHeight) return;
            reading = true;
            try {
                // The predicate lets the loader check that the picker is still on live logs.
                await LoadServiceLogs(console, diagnosticsToken, () => historyPicker.SelectedIndex == 0);
                received = true;
            }
            finally { reading = false; }
        }

        StackPanel logsContent = new();
        logsContent.Children.Add(historyPicker);
        logsContent.Children.Add(export);
        logsContent.Children.Add(tabs);
        Expander logs = new()
        {
            Header = T("Журнал подключений и сетевые службы", "Diagnostics and service logs"),
            Margin = new Thickness(0, 22, 0, 0),
            Content = logsContent,
            Tag = 2,
        };
        panel.Children.Add(logs);
        updatesSection = new Expander
        {
            Header = T("Обновления", "Updates"),
            Margin = new Thickness(0, 22, 0, 0),
            Content = UpdatesPage(true),
            Tag = 3,
        };
        panel.Children.Add(updatesSection);

        // Every two seconds the component section is re-rendered and the logs refreshed; Refresh's
        // guards make most ticks return early.
        DispatcherTimer diagnosticsTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        diagnosticsTimer.Tick += async (_, _) => { RenderComponent(); await Refresh(); };
        historyPicker.SelectionChanged += async (_, _) => {
            // Clearing received and the selection keeps a stale scroll position or selection from
            // blocking the reload for the new choice.
            received = false;
            console.Select(0, 0);
            await Refresh();
        };
        tabs.SelectionChanged += async (_, _) => await Refresh();
        // Cancelling the diagnostics token ends any DNS check, export or log load. The fields are
        // nulled so OpenSettings builds a fresh window and other code sees no settings controls.
        window.Closed += (_, _) => {
            diagnosticsTimer.Stop();
            diagnosticsLifetime.Cancel();
            diagnosticsLifetime.Dispose();
            settings = null;
            updatesSection = null;
            installButton = null;
            uninstallButton = null;
            serviceVersion = null;
            componentHint = null;
            updateStatus = null;
            updateNotes = null;
            updateAction = null;
            updateCheck = null;
            updateProgress = null;
            updateCancel = null;
        };
        window.PreviewKeyDown += (_, e) => {
            if (e.Key == System.Windows.Input.Key.Escape) settings?.Close();
        };

        Button removeSubscription = Button("Удалить подписку с этого ПК", "Remove subscription from this PC");
        removeSubscription.Click += (_, _) => {
            // The subscription can't be removed while the app is busy or a connection is starting,
            // verifying, running or stopping.
            if (busy || connection.Phase is "Connected" or "Connecting" or "Verifying" or "Stopping") {
                MessageBox.Show(settings, T("Сначала отключите VPN.", "Disconnect the VPN first."), "CymeTo VPN");
                return;
            }
            // No is the default button, so only an explicit Yes continues.
            if (MessageBox.Show(settings, T("Убрать подписку с этого ПК? Подписка в боте останется активной.",
                "Remove the subscription from this PC? It stays active in the bot."), T("Удалить подписку?", "Remove subscription?"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // If the cleared state can't be saved, nothing in memory is changed.
            if (!Save(state.Value with { Url = "", Subscription = "", SelectedId = "", Usage = null })) return;
            subscriptionDraft = "";
            ClearFeedback();
            // Pings in flight are cancelled before latencies and profiles are cleared, so they
            // don't write results into the emptied lists.
            pingCancellation?.Cancel();
            latencies.Clear();
            profiles = [];
            selected = null;
            // Closing settings runs its Closed cleanup before the main window re-renders without
            // profiles.
            settings?.Close();
            Render();
        };

        Button telegram = Button("Telegram-канал", "Telegram channel");
        telegram.Click += (_, _) => OpenLink("https://t.me/example_vpn_channel");
        Button support = Button("Связь с поддержкой", "Contact support");
        support.Click += (_, _) => OpenLink("https://t.me/example_vpn_support_bot");
        panel.Children.Add(removeSubscription);
        panel.Children.Add(telegram);
        panel.Children.Add(support);

        scroll.Content = panel;
        window.Content = scroll;
        // Appearance is attached and the timer started before the window is shown.
        WindowAppearance.Attach(window);
        diagnosticsTimer.Start();
        window.Show();
    }
}
