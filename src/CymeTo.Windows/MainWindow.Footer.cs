using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CymeTo.Core;
using CymeTo.Platform;
namespace CymeTo.Windows;

public sealed partial class MainWindow : Window
{
    private static CheckBox Switch(string label, bool value)
    {
        var item = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = value, MinHeight = 40, HorizontalContentAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(item, label);
        const string track = "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\">\n  <Grid Background=\"Transparent\"><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions>\n    <ContentPresenter VerticalAlignment=\"Center\" Margin=\"0,0,16,0\"/>\n    <Border x:Name=\"Track\" Grid.Column=\"1\" Width=\"42\" Height=\"24\" CornerRadius=\"12\" Background=\"{DynamicResource {x:Static SystemColors.ControlDarkBrushKey}}\">\n      <Ellipse x:Name=\"Thumb\" Width=\"18\" Height=\"18\" Margin=\"3\" HorizontalAlignment=\"Left\" Fill=\"{DynamicResource {x:Static SystemColors.WindowBrushKey}}\"><Ellipse.RenderTransform><TranslateTransform/></Ellipse.RenderTransform></Ellipse>\n    </Border>\n  </Grid>\n  <ControlTemplate.Triggers>\n    <Trigger Property=\"IsChecked\" Value=\"True\">\n      <Setter TargetName=\"Track\" Property=\"Background\" Value=\"{DynamicResource {x:Static SystemColors.HighlightBrushKey}}\"/>\n      <Trigger.EnterActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName=\"Thumb\" Storyboard.TargetProperty=\"(UIElement.RenderTransform).(TranslateTransform.X)\" To=\"18\" Duration=\"MOTION_DURATION\"/></Storyboard></BeginStoryboard></Trigger.EnterActions>\n      <Trigger.ExitActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName=\"Thumb\" Storyboard.TargetProperty=\"(UIElement.RenderTransform).(TranslateTransform.X)\" To=\"0\" Duration=\"MOTION_DURATION\"/></Storyboard></BeginStoryboard></Trigger.ExitActions>\n    </Trigger>\n    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger>\n  </ControlTemplate.Triggers>\n</ControlTemplate>";
        // The placeholder is replaced before parsing; when client area animation is turned off in
        // Windows the thumb jumps instead of sliding.
        item.Template = (ControlTemplate)XamlReader.Parse(track.Replace("MOTION_DURATION", SystemParameters.ClientAreaAnimation ? "0:0:0.16" : "0:0:0"));
        return item;
    }
    private DockPanel Footer(bool welcome)
    {
        // With the language picker the right-docked buttons sit beside it and nothing fills;
        // without it the last child, the summary or an empty Border, fills the space left of the
        // bypass controls.
        var footer = new DockPanel { Margin = new Thickness(0, 24, 0, 0), LastChildFill = !welcome };
        if (welcome)
        {
            var picker = LanguagePicker();
            DockPanel.SetDock(picker, Dock.Left);
            footer.Children.Add(picker);
        }
        if (welcome)
        {
            var support = Button(T("Получить ссылку в боте", "Get link from bot"), () => OpenLink("https://t.me/example_support_bot"));
            DockPanel.SetDock(support, Dock.Right);
            footer.Children.Add(support);
            var chat = Button(T("Поддержка", "Support"), () => OpenLink("https://t.me/example_support")); chat.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(chat, Dock.Right);
            footer.Children.Add(chat);
            var diagnostics = Button(T("Диагностика", "Diagnostics"), () => OpenSettingsSection(2));
            diagnostics.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(diagnostics, Dock.Right);
            footer.Children.Add(diagnostics);
        }
        else
        {
            var controls = new StackPanel { Width = 230, VerticalAlignment = VerticalAlignment.Center };
            bypassToggle = Switch(T("Обход белых списков", "Allowlist bypass"), state.Value.BypassEnabled);
            bypassToggle.FontWeight = FontWeights.SemiBold;
            AutomationProperties.SetName(bypassToggle, T("Обход белых списков", "Allowlist bypass"));
            bypassToggle.Click += async (_, _) =>
            {
                var enabled = bypassToggle.IsChecked == true;
                // The box is reset to the saved value at once; it only shows the new state after
                // the save succeeds, so a cancelled warning, a maintenance block or a failed save
                // leaves the switch as it was.
                bypassToggle.IsChecked = state.Value.BypassEnabled;
                if (enabled && BypassInMaintenance)
                {
                    ShowError(ConnectionErrors.Message("native.bypass-maintenance", state.Value.Language));
                    return;
                }
                if (enabled && connection.Phase == "Connected")
                {
                    // The check runs only when the native layer reports no restriction and the
                    // state is persisted; otherwise bypass is enabled without asking.
                    if (connection.Native?.Restricted == false && !state.Ephemeral)
                    {
                        var revision = connectionRevision;
                        var account = state.Value.Url;
                        var works = false;
                        // Busy is cleared in finally so the connection view never stays locked if
                        // the request throws or is cancelled.
                        busy = true;
                        RenderConnection();
                        try
                        {
                            var ordinary = await ControlClient.SendAsync(new ControlRequest(1, "check-ordinary", null, null, null, null, null), lifetime.Token);
                            // Any listed failure leaves works false, so a failed check never
                            // blocks enabling bypass; it only skips the warning.
                            works = ordinary.Ok && ordinary.OrdinaryRouteWorking == true;
                        }
                        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
                        finally { busy = false; RenderConnection(); }
                        // The await above can outlive the state it checked: the connection may
                        // have been redone, the account switched or the window closed, so the
                        // result is dropped unless all three still match the values captured
                        // before the request.
                        if (revision != connectionRevision || account != state.Value.Url || lifetime.IsCancellationRequested) return;
                        // No is the default button, so dismissing the warning keeps bypass off.
                        if (works && MessageBox.Show(this, T("Проверка VPN без обхода прошла успешно. Сейчас обход не требуется и может снизить скорость. Всё равно включить?", "The VPN check without bypass succeeded. Bypass is not needed right now and may reduce speed. Enable it anyway?"), T("Обычное подключение работает", "Your regular connection works"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                        // Checked again because the modal dialog pumps messages, so the same
                        // changes, or a transition that has started, can happen while the user is
                        // deciding.
                        if (revision != connectionRevision || account != state.Value.Url || lifetime.IsCancellationRequested || TransitionRunning()) return;
                    }
                }
                if (!Save(state.Value with { BypassEnabled = enabled })) { bypassToggle.IsChecked = state.Value.BypassEnabled; return; }
                bypassToggle.IsChecked = enabled;
                RenderConnection();
                // A live connection is rebuilt so the new bypass setting takes effect; when
                // disconnected the setting waits for the next connect.
                if (connection.Phase == "Connected") await ToggleConnection(true);
            };
            controls.Children.Add(bypassToggle);
            bypassHint = Text("");
            controls.Children.Add(bypassHint);
            DockPanel.SetDock(controls, Dock.Right);
            footer.Children.Add(controls);
        }
        if (!welcome && state.Value.Usage is { } usage)
        {
            var summary = new StackPanel { Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
            // Converted to double before adding so large long counters cannot overflow the sum.
            var used = (double)usage.Upload + usage.Download;
            var header = new DockPanel();
            trafficTitle = Text("", 14, FontWeights.SemiBold);
            DockPanel.SetDock(trafficTitle, Dock.Left);
            header.Children.Add(trafficTitle);
            // A total of zero or less is treated as no quota: only the used amount is shown and no
            // bar is added.
            var amount = Text(usage.Total > 0 ? T(Bytes(used) + " из " + Bytes(usage.Total), Bytes(used) + " of " + Bytes(usage.Total)) : Bytes(used), 14);
            amount.HorizontalAlignment = HorizontalAlignment.Right;
            amount.Margin = new Thickness(12, 0, 0, 0);
            header.Children.Add(amount);
            summary.Children.Add(header);
            // The percentage is clamped, so usage over quota shows a full bar, e.g. 120 GB of 100
            // GB gives 100.
            if (usage.Total > 0)
                summary.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = Math.Clamp(100d * used / usage.Total, 0, 100), Height = 6, Margin = new Thickness(0, 8, 0, 0) });
            trafficQuotaHint = Text("");
            trafficQuotaHint.Visibility = Visibility.Collapsed;
            summary.Children.Add(trafficQuotaHint);
            var expiry = SubscriptionPresentation.Expiry(usage, AppLanguage);
            if (expiry != null)
            {
                var expiryText = Text(expiry);
                expiryText.Margin = new Thickness(0, 6, 0, 0);
                summary.Children.Add(expiryText);
            }
            DockPanel.SetDock(summary, Dock.Left);
            footer.Children.Add(summary);
        }
        else if (!welcome) footer.Children.Add(new Border());
        if (!welcome) RenderConnection();
        return footer;
    }

    /// <summary>
    /// Values below 1 TB are always shown in GB with one optional decimal, e.g. 1_500_000_000 gives
    /// 1.5 GB and 2_000_000_000_000 gives 2 TB.
    /// </summary>
    private string Bytes(double value) => value >= 1_000_000_000_000 ? $"{value / 1_000_000_000_000:0.#} {T("ТБ", "TB")}" : $"{value / 1_000_000_000:0.#} {T("ГБ", "GB")}";
    private ComboBox LanguagePicker()
    {
        var picker = new ComboBox { ItemsSource = new[] { "Русский", "English" }, SelectedIndex = AppLanguage == "en" ? 1 : 0, MinWidth = 130, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(picker, T("Язык", "Language"));
        picker.SelectionChanged += (_, _) =>
        {
            // A failed save keeps the current language and does not re-render, though the picker
            // still shows the new choice.
            if (!Save(state.Value with { Language = picker.SelectedIndex == 1 ? "en" : "ru" })) return;
            // The settings window is closed since Render rebuilds the UI in the new language.
            settings?.Close();
            Render();
        };
        return picker;
    }
}
