/*
 * Builds the updates page and runs the whole update flow: checking for an offer, downloading its
 * installer, getting the VPN into a safe state, launching setup and closing the window. The
 * methods share a set of fields: the current offer, the downloaded file path, the checking,
 * downloading and installing flags, the retry flag, the progress fraction and the status message.
 * After each change the code calls RenderUpdates, which rebuilds every control from those fields.
 * UpdateAction takes two clicks: the first downloads the installer; the second runs
 * UpdatePreparation, which uses InspectUpdateService and ConfirmUpdateInstallation, and then
 * starts the installer. A few small profile and connection-preparation helpers follow at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Text.Json;
using System.Windows.Media;
using Microsoft.Win32;
using CymeTo.Core;
using CymeTo.Platform;

namespace CymeTo.Windows;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Stores its controls in fields so RenderUpdates and the async handlers can reach them;
    /// building the page again replaces those references. With embedded set, there is no outer
    /// margin or heading, and the bare panel is returned instead of a ScrollViewer.
    /// </summary>
    private FrameworkElement UpdatesPage(bool embedded = false) {
        StackPanel panel = new() { Margin = new Thickness(embedded ? 0 : 12) };
        if (!embedded) {
            panel.Children.Add(Text(T("Обновления", "Updates"), 26, FontWeights.SemiBold));
        }
        TextBlock installedVersion = Text(T("Установлена версия ", "Installed version ") + SubscriptionClient.AppVersion
                                 + T(" · тестовый канал", " · testing channel"), 14, null);
        installedVersion.Margin = new Thickness(0, 8, 0, 24);
        panel.Children.Add(installedVersion);

        var automatic = new CheckBox {
            Content = T("Автоматически проверять обновления", "Automatically check for updates"),
            IsChecked = state.Value.AutoUpdates };
        // If Save fails, the box goes back to the stored value so the UI does not show a setting
        // that was never saved. Turning the option on also starts a check at once instead of
        // waiting for the next scheduled one.
        automatic.Click += async (_, _) => {
            if (!Save(state.Value with { AutoUpdates = automatic.IsChecked == true })) {
                automatic.IsChecked = state.Value.AutoUpdates;
            } else if (state.Value.AutoUpdates) {
                await CheckUpdates();
            }
        };
        panel.Children.Add(automatic);
        var hint = Text(
            T("Проверяем при запуске и раз в 6 часов. Загрузка и установка — по вашему нажатию. Если VPN подключён, перед установкой предложим отключить его.",
                "Checked at startup and every 6 hours. Download and install when you choose. If VPN is connected, we’ll ask to disconnect it before installing."),
            13, null);
        hint.Margin = new Thickness(24, 8, 0, 24);
        panel.Children.Add(hint);

        updateStatus = Text("", 16, FontWeights.SemiBold);
        panel.Children.Add(updateStatus);
        // A polite live region, so screen readers announce each new status message without
        // interrupting.
        AutomationProperties.SetLiveSetting(updateStatus, AutomationLiveSetting.Polite);
        updateProgress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4,
                                               Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(updateProgress);
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // The task is discarded on purpose; UpdateAction catches its expected exceptions and
        // reports them through updateMessage.
        updateAction = Button("", () => _ = UpdateAction());
        updateAction.SetResourceReference(StyleProperty, "AccentButtonStyle");
        updateAction.Margin = new Thickness(0, 0, 10, 10);
        actions.Children.Add(updateAction);
        updateCheck = Button(T("Проверить обновления", "Check for updates"), () => _ = CheckUpdates());
        updateCheck.Margin = new Thickness(0, 0, 10, 10);
        actions.Children.Add(updateCheck);
        // updateCancellation exists only while a download runs, so this does nothing at other
        // times. The button is also hidden then.
        updateCancel = Button(T("Отменить загрузку", "Cancel download"), () => updateCancellation?.Cancel());
        actions.Children.Add(updateCancel);
        updateDiagnostics = Button(T("Открыть диагностику", "Open Diagnostics"), () => OpenSettingsSection(2));
        actions.Children.Add(updateDiagnostics);
        panel.Children.Add(actions);
        updateNotes = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                                        BorderThickness = new Thickness(0), Padding = new Thickness(0),
                                        MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(updateNotes, T("Список изменений", "Release notes"));
        panel.Children.Add(Section(T("Что нового", "What’s new"), updateNotes));
        var all = Button(T("Все версии на GitHub", "All releases on GitHub"),
                         () => OpenLink("https://github.com/example-owner/cymeto-vpn/releases"));
        all.HorizontalAlignment = HorizontalAlignment.Left;
        all.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(all);

        // Fills the new controls from the current fields, so a page opened during a download shows
        // its progress straight away.
        RenderUpdates();
        if (embedded) return panel;
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                  HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Every control is null-checked because the page may not have been built yet; the method can
    /// run at any time, including from progress callbacks.
    /// </summary>
    private void RenderUpdates() {
        if (updateNotice is not null) {
            // Sets the notice text even when it will be collapsed; it shows only when NewUpdate is
            // true.
            updateNotice.Content = T("Доступно обновление ", "Update available ") + updateOffer?.Version;
            updateNotice.Visibility = NewUpdate ? Visibility.Visible : Visibility.Collapsed;
        }
        if (updateStatus is not null) {
            updateStatus.Text = updateMessage.Length > 0
                ? updateMessage
                : T("Проверьте, появилась ли новая версия.", "Check whether a new version is available.");
        }
        if (updateNotes is not null) {
            updateNotes.Text = updateOffer is null
                ? T("После проверки здесь появятся изменения последнего выпуска.",
                    "The latest release notes will appear here after checking.")
                : updateOffer.Version + "\n\n" + updateOffer.Notes(AppLanguage);
        }
        if (updateAction is not null) {
            // The label is chosen in priority order: installing first, then no file yet (new
            // update or re-download), then retry, then install. Example: if a file is downloaded
            // and updateNeedsRetry is true, the label is "Retry check", and clicking runs the
            // preparation step of UpdateAction again.
            string text = updateInstalling ? T("Подготавливаем установку…", "Preparing installation…")
                : downloadedUpdate is null ? (NewUpdate ? T("Скачать обновление", "Download update")
                                                 : T("Скачать установщик заново", "Download installer again"))
                : updateNeedsRetry ? T("Повторить проверку", "Retry check") : T("Установить обновление…", "Install update…");
            updateAction.Content = text;
            AutomationProperties.SetName(updateAction, text);
            updateAction.Visibility = AvailableInstaller ? Visibility.Visible : Visibility.Collapsed;
            // Disabled while any check, download or install runs, or when state is ephemeral.
            // UpdateAction repeats these guards, so a stale click still does nothing.
            updateAction.IsEnabled = !updateChecking && !updateDownloading && !updateInstalling && !state.Ephemeral;
        }
        if (updateCheck is not null) updateCheck.IsEnabled = !updateChecking && !updateDownloading
                                                            && !updateInstalling && !state.Ephemeral;
        if (updateCancel is not null) updateCancel.Visibility = updateDownloading ? Visibility.Visible : Visibility.Collapsed;
        // Diagnostics is offered only after a failed preparation, and not while a new attempt is
        // running.
        if (updateDiagnostics is not null) updateDiagnostics.Visibility = updateNeedsRetry && !updateInstalling ? Visibility.Visible : Visibility.Collapsed;
        if (updateProgress is not null) {
            // Checking and installing have no known fraction, so the bar is indeterminate. For
            // downloads, updateFraction is scaled by 100 to the bar's 0–100 range, so 0.42 shows
            // 42.
            updateProgress.IsIndeterminate = updateChecking || updateInstalling;
            updateProgress.Value = updateFraction * 100;
            updateProgress.Visibility = updateChecking || updateDownloading || updateInstalling
                                            ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Looks up the offer for this process architecture and stores it in updateOffer. Calls made
    /// while another update operation runs, while state is ephemeral, or after lifetime
    /// cancellation return without a message.
    /// </summary>
    private async Task CheckUpdates() {
        // This is checked before the busy guards, so builds without update support always get an
        // explanation instead of a silent return.
        if (!AppUpdates.SupportsUpdates(SubscriptionClient.AppVersion)) {
            updateMessage = T("Для диагностической сборки обновления отключены.",
                              "Updates are disabled for this diagnostic build.");
            RenderUpdates();
            return;
        }
        if (state.Ephemeral || updateChecking || updateDownloading || updateInstalling
                || lifetime.IsCancellationRequested) {
            return;
        }
        updateChecking = true;
        updateMessage = T("Проверяем обновления…", "Checking for updates…");
        RenderUpdates();
        try {
            // An unlisted architecture throws FormatException, which the catch below turns into
            // the generic failure message.
            string architecture = RuntimeInformation.ProcessArchitecture switch {
                Architecture.X64 => "win-x64", Architecture.Arm64 => "win-arm64",
                Architecture.X86 => "win-x86", _ => throw new FormatException("update.architecture") };
            var found = await updater.CheckAsync(architecture, lifetime.Token);
            // A different offer invalidates the cached installer, so it is deleted before the new
            // offer is stored. If the same offer is found again, the existing download is kept and
            // the user can install without downloading again.
            if (found != updateOffer) {
                DeleteDownloadedUpdate();
                updateOffer = found;
            }
            // Size is shown in MiB to one optional decimal: 52,428,800 bytes gives "50 MB", and
            // 1,572,864 bytes gives "1.5 MB".
            updateMessage = NewUpdate
                ? T("Доступна версия ", "Version available: ") + found.Version
                    + $" · {found.Asset.Size / 1_048_576.0:0.#} MB"
                : T("У вас актуальная версия.", "You’re up to date.");
        } catch (Exception ex) when (ex is HttpRequestException or IOException or FormatException or OperationCanceledException
                                        or UnauthorizedAccessException) {
            updateMessage = T("Не удалось проверить обновления. Проверьте интернет и повторите попытку.",
                              "Could not check for updates. Check your internet connection and retry.");
            Log("update.check: " + ex.GetType().Name);
        } finally {
            updateChecking = false;
            // Skips the UI update once the window lifetime is cancelled, since the window is
            // shutting down.
            if (!lifetime.IsCancellationRequested) RenderUpdates();
        }
    }

    /// <summary>
    /// The field is cleared even if deletion fails, so the UI offers a new download. A locked file
    /// may stay on disk; the failure is only logged.
    /// </summary>
    private void DeleteDownloadedUpdate() {
        if (downloadedUpdate is null) return;
        try { File.Delete(downloadedUpdate); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Log("update.cache: " + ex.GetType().Name); }
        downloadedUpdate = null;
    }

    /// <summary>
    /// First click, with no file: downloads and returns. Later click: stops or checks the VPN
    /// through UpdatePreparation, asks for confirmation, starts the installer and closes the
    /// window. Any outcome other than a launch leaves the app open with an explanatory message.
    /// </summary>
    private async Task UpdateAction() {
        if (state.Ephemeral || !AvailableInstaller || updateChecking || updateDownloading
                || updateInstalling) {
            return;
        }
        // A local snapshot of the offer, used for the download and later for
        // OpenVerifiedInstaller.
        UpdateOffer? offer = updateOffer;
        if (downloadedUpdate is null) {
            updateDownloading = true;
            updateFraction = 0;
            // Linked to the window lifetime, so both the Cancel button and shutdown stop the
            // download. It is disposed and cleared in finally.
            updateCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            updateMessage = T("Загружаем обновление…", "Downloading update…");
            RenderUpdates();
            try {
                // Progress<T> posts callbacks to the context it was created on (here the UI
                // thread), so updating fields and controls in the callback is allowed.
                var progress = new Progress<double>(value => {
                    updateFraction = value;
                    if (!lifetime.IsCancellationRequested) RenderUpdates();
                });
                // downloadedUpdate is set only when DownloadAsync completes. After any exception
                // it stays null and the next click downloads again.
                downloadedUpdate = await updater.DownloadAsync(offer,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraleLio", "Updates"),
                    progress, updateCancellation.Token);
                updateMessage = T("Обновление загружено и проверено. Нажмите «Установить обновление» — приложение подготовит VPN к установке.",
                                  "Update downloaded and verified. Choose Install update — the app will prepare VPN for installation.");
            } catch (OperationCanceledException) {
                updateMessage = T("Загрузка отменена или превышено время ожидания. Можно повторить.",
                                  "Download cancelled or timed out. You can retry.");
            } catch (Exception ex) when (ex is IOException or HttpRequestException or FormatException
                                            or UnauthorizedAccessException) {
                updateMessage = T("Загрузить и проверить обновление не удалось. Повторите попытку; установка не запускалась.",
                                  "The update could not be downloaded and verified. Retry; installation was not started.");
                Log("update.download: " + ex.GetType().Name);
            } finally {
                updateDownloading = false;
                updateCancellation.Dispose();
                updateCancellation = null;
                if (!lifetime.IsCancellationRequested) RenderUpdates();
            }
            // Installation always needs a separate click after the download finishes.
            return;
        }
        // Refuses to install while a VPN action is running, closing is underway, or a connection
        // is being prepared. It sets a message but not the retry flag.
        if (busy || connecting || disconnecting || preparingConnection || closeRequested) {
            updateMessage = T("Дождитесь завершения текущего действия VPN, затем повторите установку.",
                              "Wait for the current VPN action to finish, then retry installation.");
            RenderUpdates();
            return;
        }
        updateInstalling = true;
        // busy blocks other VPN actions until finally. The render calls below show that locked
        // state in both areas.
        busy = true;
        updateNeedsRetry = false;
        connectionRevision++;
        pingCancellation?.Cancel();
        updateMessage = T("Проверяем состояние VPN перед установкой…", "Checking VPN before installation…");
        RenderUpdates();
        RenderConnection();
        try {
            // The disconnect callback runs only when preparation decides the VPN must stop. It
            // updates the status and stores the service's reply in connection, like the status
            // inspection does.
            var result = await UpdatePreparation.PrepareAsync(InspectUpdateService, ConfirmUpdateInstallation, async () => {
                    updateMessage = T("Завершаем работу VPN перед установкой…", "Stopping VPN before installation…");
                    RenderUpdates();
                    connection = await ControlClient.SendAsync(new ControlRequest(1, "disconnect", null, null, null, null, null), lifetime.Token);
                }, lifetime.Token);
            // Only Ready continues to launch. Cancelled means the user declined, so no retry
            // state is set; every other result asks for a retry check.
            if (result is not UpdatePreparationResult.Ready) {
                updateNeedsRetry = result is not UpdatePreparationResult.Cancelled;
                updateMessage = result switch {
                    UpdatePreparationResult.Cancelled => T("Установка отложена. Обновление сохранено, VPN не изменён.",
                        "Installation postponed. The download is saved and VPN is unchanged."),
                    UpdatePreparationResult.Wait => T("VPN ещё подключается или отключается. Дождитесь завершения и нажмите «Повторить проверку».",
                        "VPN is still connecting or disconnecting. Wait for it to finish, then choose Retry check."),
                    UpdatePreparationResult.Changed => T("Состояние VPN изменилось. Установка не начата. Нажмите «Повторить проверку».",
                        "VPN status changed. Installation has not started. Choose Retry check."),
                    UpdatePreparationResult.DisconnectUnconfirmed => T("Не удалось подтвердить отключение VPN. Приложение осталось открытым. Повторите проверку; если это не поможет, откройте диагностику.",
                        "VPN disconnection could not be confirmed. The app stayed open. Retry the check; if this persists, open Diagnostics."),
                    _ => T("VPN-компонент не отвечает, поэтому пока нельзя подтвердить, что обновление безопасно. Нажмите «Повторить проверку» или откройте диагностику. Скачанный файл сохранён.",
                        "The VPN component is not responding, so it is not yet safe to update. Retry the check or open Diagnostics. The downloaded file is saved.")
                };
                return;
            }
            // Declared with using, so the returned object stays alive through Process.Start and is
            // disposed only when the try block ends.
            using var verified = AppUpdates.OpenVerifiedInstaller(downloadedUpdate, offer);
            var startInfo = new ProcessStartInfo(downloadedUpdate) { UseShellExecute = true };
            // Passes this process's id to the installer as a /UPDATEPID= argument.
            startInfo.ArgumentList.Add("/UPDATEPID=" + Environment.ProcessId);
            // A null result from Process.Start becomes an IOException, so it goes through the same
            // retry path as other launch failures.
            using var start = Process.Start(startInfo) ?? throw new IOException("update.launch");
            // Set before Close, so the finally block skips rendering into a window that is
            // closing.
            closing = true;
            Close();
        } catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException
                                         or UnauthorizedAccessException
                                         or System.ComponentModel.Win32Exception or InvalidOperationException) {
            // Every launch failure leaves the downloaded file in place and switches the action
            // button to "Retry check".
            updateNeedsRetry = true;
            updateMessage = T("Установка не начата. Приложение осталось открытым, файл обновления сохранён. Нажмите «Повторить проверку»; подробности доступны в диагностике.",
                              "Installation has not started. The app stayed open and the update is saved. Choose Retry check; details are available in Diagnostics.");
            Log("update.install: " + ex.GetType().Name);
        } finally {
            updateInstalling = false;
            busy = false;
            // Both areas are re-rendered because busy was also shown in the connection UI.
            if (!closing) { RenderUpdates(); RenderConnection(); }
        }
    }

    private async Task<ControlReply> InspectUpdateService() {
        lifetime.Token.ThrowIfCancellationRequested();
        try {
            connection = await ControlClient.SendAsync(new ControlRequest(1, "status", null, null, null, null, null), lifetime.Token);
        } catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException
                                         or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
            lifetime.Token.ThrowIfCancellationRequested();
            connection = ServiceInspection.UnavailableReply();
            Log("update.service: " + ex.GetType().Name);
            Log(ServiceInspection.Diagnostic());
        }
        return connection;
    }

    /// <summary>
    /// A modal dialog owned by the settings window if there is one, otherwise by this window. Its
    /// wording and confirm label depend on whether preparation would disconnect the VPN. It returns
    /// true only for the confirm button; Cancel, Escape or closing the dialog give false.
    /// </summary>
    private bool ConfirmUpdateInstallation(ControlReply current) {
        var willDisconnect = UpdatePreparation.ActionFor(current) == UpdateServiceAction.Disconnect;
        var dialog = new Window {
            Owner = settings ?? this, Title = T("Установить обновление", "Install update"),
            Width = Math.Min(500, SystemParameters.WorkArea.Width),
            MaxHeight = SystemParameters.WorkArea.Height, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, UseLayoutRounding = true
        };
        WindowAppearance.Attach(dialog);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Text(willDisconnect
            ? T("Завершим работу VPN, закроем приложение и откроем установщик. Подписка и настройки сохранятся. VPN-компонент обновится при следующем нажатии «Подключиться» с вашим разрешением.",
                "We’ll stop VPN, close the app and open setup. Your subscription and settings will be kept. The VPN component will be updated, with your approval, the next time you choose Connect.")
            : T("VPN не подключён. Закроем приложение и откроем установщик. Подписка и настройки сохранятся. Если понадобится обновить VPN-компонент, приложение предложит это при следующем подключении.",
                "VPN is not connected. We’ll close the app and open setup. Your subscription and settings will be kept. If the VPN component needs an update, the app will offer it at the next connection."),
            14, null));
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
        var cancel = Button(T("Отмена", "Cancel"), () => dialog.DialogResult = false);
        cancel.IsCancel = true;
        var confirm = Button(willDisconnect ? T("Завершить VPN и установить", "Stop VPN and install")
                                             : T("Установить обновление", "Install update"), () => dialog.DialogResult = true);
        confirm.SetResourceReference(StyleProperty, "AccentButtonStyle");
        confirm.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(cancel);
        actions.Children.Add(confirm);
        panel.Children.Add(actions);
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// A font fallback list: the second family is used where the first is not installed.
    /// </summary>
    private static readonly FontFamily SymbolFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private bool IsSelected(Profile p) => p.Id == selected?.Id;
    private bool IsConnectionProfile(Profile p) => p.Id == connection.ProfileId;
    private void ResumePendingLocationSwitch() => ApplyPendingLocation();

    /// <summary>
    /// Adds an "attempt.result" line with outcome preparation-stopped and the given code to the
    /// attempt's context lines, and records them. If there is no journal, nothing is recorded.
    /// </summary>
    private void RecordPreparationStop(string code, ref Attempt attempt) =>
        journal?.CaptureAttempt(attempt.Context.Concat(new[] { "attempt.result; id=" + attempt.Diagnostic.Id + "; outcome=preparation-stopped; code=" + code }), true);
    /// <summary>
    /// Asks the service for status and stores the reply. If the service is not ready for this app
    /// version, it shows an error but still returns the reply, so the caller decides whether to
    /// stop. Transport exceptions are not caught here.
    /// </summary>
    private async Task<ControlReply> InspectRuntimePreparation() {
        connection = await ControlClient.SendAsync(new ControlRequest(1, "status", null, null, null, null, null), lifetime.Token);
        if (!ConnectionPreparation.Ready(connection, SubscriptionClient.AppVersion)) {
            ShowError(T("Компонент пока не готов. Повторите подключение; если ошибка останется, откройте диагностику.", "The component is not ready yet. Retry connecting; if it persists, open Diagnostics."));
        }
        return connection;
    }
}
