using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CymeTo.Core;
using CymeTo.Platform;

namespace CymeTo.Windows;

public sealed partial class MainWindow : Window
{
    private string updateMessage = "";
    private UpdateOffer? updateOffer;
    private string? downloadedUpdate;
    private bool updateChecking, updateDownloading, updateInstalling, updateNeedsRetry;
    private double updateFraction;
    private CancellationTokenSource? updateCancellation;
    /// <summary>The last DNS check, for the exported report.</summary>
    private string networkDiagnosticReport = "";
    private Window? settings;
    private TextBlock? updateStatus, serviceVersion, componentHint;
    private TextBox? updateNotes;
    private Button? updateAction, updateCheck, updateCancel, updateDiagnostics, installButton, uninstallButton;
    /// <summary>The main window's "Update available" notice, placed by Render; RenderUpdates shows it.</summary>
    private ContentControl? updateNotice;
    private ProgressBar? updateProgress;
    private Expander? updatesSection;

    /// <summary>An offer newer than this build.</summary>
    [MemberNotNullWhen(true, nameof(updateOffer))]
    private bool NewUpdate => updateOffer is not null && AppUpdates.OfferIsAvailable(updateOffer.Version, SubscriptionClient.AppVersion, false);

    /// <summary>An offer that can be downloaded at all: a newer one, or this build's own installer again.</summary>
    [MemberNotNullWhen(true, nameof(updateOffer))]
    private bool AvailableInstaller => updateOffer is not null && AppUpdates.OfferIsAvailable(updateOffer.Version, SubscriptionClient.AppVersion, true);

    /// <summary>
    /// Settings is one scrolling page; its sections that callers open by number (2 Diagnostics, 3
    /// Updates) are expanders tagged with it, expanded and scrolled to once the page is laid out.
    /// </summary>
    private void OpenSettingsSection(int number)
    {
        OpenSettings();
        if (settings?.Content is not ScrollViewer { Content: Panel panel }) return;
        if (panel.Children.OfType<Expander>().FirstOrDefault(section => section.Tag is int index && index == number) is not { } target) return;
        target.IsExpanded = true;
        settings.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(target.BringIntoView));
    }

    /// <summary>
    /// The settings page's service lines and component buttons, from the last service reply. A
    /// no-op while settings is closed; the settings timer re-runs it as the status poll updates
    /// the reply.
    /// </summary>
    private void RenderComponent()
    {
        if (serviceVersion is null || componentHint is null || installButton is null || uninstallButton is null) return;
        ComponentAction action = ConnectionPreparation.ActionFor(connection, SubscriptionClient.AppVersion);
        serviceVersion.Text = T("Служба VPN: ", "VPN service: ") + connection.Phase switch
        {
            "NotInstalled" => T("не установлена", "not installed"),
            "ServiceStopped" => T("остановлена", "stopped"),
            _ => connection.ServiceVersion ?? T("не отвечает", "not responding")
        };
        componentHint.Text = action switch
        {
            ComponentAction.None => T("Версия службы совпадает с приложением.", "The service matches the app version."),
            ComponentAction.Install => T("Установите службу, чтобы подключаться. Windows попросит разрешение администратора.", "Install the service to connect. Windows will ask for administrator approval."),
            ComponentAction.Start => T("Служба остановлена: «Установить» запустит её снова.", "The service is stopped: Install starts it again."),
            ComponentAction.Update => T("Версия службы отличается от приложения: «Установить» обновит её.", "The service version differs from the app: Install updates it."),
            _ => T("Служба занята или не отвечает. Дождитесь завершения текущего действия.", "The service is busy or not responding. Wait for the current action to finish.")
        };
        // Both buttons start Setup elevated, so neither is offered while a VPN action runs or in
        // preview.
        bool idle = !busy && !connecting && !disconnecting && !preparingConnection && !state.Ephemeral;
        installButton.IsEnabled = idle && action is ComponentAction.Install or ComponentAction.Start or ComponentAction.Update;
        uninstallButton.IsEnabled = idle && connection.Phase != "NotInstalled";
    }

    /// <summary>
    /// Tab 0 is the app's live log (the lines Log appends to), tab 1 this session's journal as the
    /// export holds it, tab 2 the service's log, which the settings timer fills through
    /// LoadServiceLogs.
    /// </summary>
    private TabControl Diagnostics(ObservableCollection<string> source, bool wrap, Window owner, out TextBox console, out ListBox events)
    {
        TabControl tabs = new() { Height = 360, Margin = new Thickness(0, 8, 0, 0) };
        FontFamily mono = new("Cascadia Mono, Consolas");
        ListBox log = new() { ItemsSource = source, FontFamily = mono, FontSize = 12, BorderThickness = new Thickness(0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(log, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(log, T("События приложения", "Application events"));
        events = log;

        TextBox Console(string name) {
            TextBox box = new()
            {
                IsReadOnly = true, FontFamily = mono, FontSize = 12, BorderThickness = new Thickness(0),
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            AutomationProperties.SetName(box, name);
            return box;
        }
        TextBox session = Console(T("Журнал сеанса", "Session journal"));
        console = Console(T("Журнал службы", "Service log"));
        console.Text = state.Ephemeral ? T("В режиме предпросмотра служба не опрашивается.", "Preview mode does not contact the service.")
            : T("Загружаем журнал службы…", "Loading the service log…");
        tabs.Items.Add(new TabItem { Header = T("Приложение", "App"), Content = log });
        tabs.Items.Add(new TabItem { Header = T("Сеанс", "Session"), Content = session });
        tabs.Items.Add(new TabItem { Header = T("Служба", "Service"), Content = console });
        // The journal is read when its tab is opened; selection changes bubbling from the log
        // list are not the tab's own.
        tabs.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource != tabs || tabs.SelectedIndex != 1) return;
            session.Text = journal?.Snapshot() ?? string.Join("\n", source);
            session.ScrollToEnd();
        };
        tabs.SelectedIndex = 0;
        return tabs;
    }

    /// <summary>
    /// Fills the console with the service's log through RequestServiceLogs, which also journals the reply;
    /// a failure shows why instead. The result is dropped when the settings window closed or the
    /// user picked a history entry meanwhile.
    /// </summary>
    private async Task LoadServiceLogs(TextBox console, CancellationToken token, Func<bool> stillWanted)
    {
        string text;
        try
        {
            ControlReply reply = await RequestServiceLogs().WaitAsync(token);
            text = reply.Logs is { Length: > 0 } logs ? string.Join(Environment.NewLine, logs)
                : reply.Ok ? T("Служба пока ничего не записала.", "The service has not logged anything yet.")
                : ConnectionErrors.Message(reply.Error, AppLanguage);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception)
        {
            text = T("Служба не ответила: ", "The service did not answer: ") + exception.GetType().Name + Environment.NewLine + ServiceInspection.Diagnostic();
        }
        if (token.IsCancellationRequested || !stillWanted() || console.Text == text) return;
        console.Text = text;
        // Kept at the end, so the next read is not taken for a user who scrolled up.
        console.ScrollToEnd();
    }

    /// <summary>
    /// The live export: a header, this session's journal with a fresh service snapshot (unless
    /// cached, or in preview, where the service is never asked), the last DNS check and the trace
    /// Setup left in the install folder. The caller redacts the whole text before writing it.
    /// </summary>
    private async Task<string> ReadDiagnosticReport(bool cached)
    {
        StringBuilder report = new();
        report.AppendLine($"CymeTo VPN {SubscriptionClient.AppVersion}; os={RuntimeInformation.OSDescription}; arch={RuntimeInformation.ProcessArchitecture}; language={AppLanguage}; ephemeral={state.Ephemeral}; captured={DateTimeOffset.Now:O}");
        if (!cached && !state.Ephemeral)
        {
            try
            {
                // RequestServiceLogs stores the reply in the journal, whose snapshot below carries it.
                await RequestServiceLogs();
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception)
            {
                report.AppendLine("service.logs; unavailable=" + exception.GetType().Name).AppendLine(ServiceInspection.Diagnostic());
            }
        }
        report.AppendLine(journal?.Snapshot() ?? string.Join("\n", lines));
        if (networkDiagnosticReport.Length > 0) report.AppendLine("[network path check]").AppendLine(networkDiagnosticReport);
        string trace = InstallerTrace.Read(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CymeTo VPN", InstallerTrace.FileName));
        if (trace.Length > 0) report.AppendLine(InstallerTrace.DescribeScope(trace));
        return report.ToString();
    }

    /// <summary>Journals what Discord's logs gained, in the background; the capture itself is serialised.</summary>
    private void QueueDiscordCapture() => _ = CaptureDiscordIncrementalAsync();

    /// <summary>
    /// Checks at startup and then every 6 hours while Preferences.AutoUpdates is on. The timer (6
    /// hours, made in the constructor) runs either way and reads the setting on each tick, so
    /// switching it on needs no restart.
    /// </summary>
    private void StartUpdateChecks()
    {
        updateTimer.Start();
        if (state.Value.AutoUpdates) _ = CheckUpdates();
    }
}
