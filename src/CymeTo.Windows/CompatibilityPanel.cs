/*
 * Builds a settings panel of bilingual hints and two actions. The check action runs off the UI
 * thread, counting running processes from a fixed name list and looking for an active network
 * adapter by name. The export action validates a user-picked .bat and its lists folder, gathers
 * endpoint hosts from the current profiles, finds an interface with WindowsLatencyRoute.Find and
 * resolves the hosts through DNS. It passes the results to ZapretCompatibility.Create and writes
 * an address list, a readme and the new strategy as fresh files. Both actions stop touching the UI
 * once the owner window closes.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;
using CymeTo.Core;
using Microsoft.Win32;

namespace CymeTo.Windows;

internal sealed class CompatibilityPanel : StackPanel
{
    private readonly bool russian;
    /// <summary>
    /// Read at call time, so Export sees the profiles current at that moment rather than those at
    /// construction.
    /// </summary>
    private readonly Func<IReadOnlyList<Profile>> profiles;
    /// <summary>
    /// Linked to the caller's token and cancelled when the owner window closes, so pending work and
    /// status updates stop with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly TextBlock status;
    private readonly Button create;
    private readonly Button inspect;

    private string T(string ru, string en) => russian ? ru : en;

    private TextBlock Hint(string value) => new() { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };

    public CompatibilityPanel(Window owner, bool russian, Func<IReadOnlyList<Profile>> profiles, CancellationToken token, bool preview)
    {
        this.russian = russian;
        this.profiles = profiles;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        owner.Closed += (_, _) => lifetime.Cancel();
        Children.Add(Hint(T(
            "Radmin, Tailscale и другие виртуальные LAN могут оставаться включёнными, если не перехватывают весь интернет. Их адаптеры и маршруты приложение не удаляет.",
            "Radmin, Tailscale and other virtual LANs can stay on if they do not capture the entire internet. The app does not delete their adapters or routes.")));
        Children.Add(Hint(T(
            "zapret: экспериментальная совместимость со стратегиями Flowseal 1.10.1 (включая general EXP). Создаётся отдельная копия .bat и список IP VPN-серверов. Исходник и служба zapret не меняются.",
            "zapret: experimental compatibility with Flowseal 1.10.1 strategies (including general EXP). Creates a separate .bat and VPN endpoint IP list. The original and the zapret service stay unchanged.")));
        var actions = new WrapPanel();
        Children.Add(actions);
        inspect = ActionButton(T("Проверить окружение", "Check environment"), Inspect);
        actions.Children.Add(inspect);
        create = ActionButton(T("Подготовить стратегию zapret…", "Prepare zapret strategy…"), () => Export(owner));
        create.IsEnabled = !preview;
        actions.Children.Add(create);
        status = Hint(T(
            "Проверка ничего не отключает. После создания копии её нужно выбрать в менеджере zapret; автоматически она не запускается.",
            "The check disconnects nothing. After exporting, select the copy in the zapret manager; it is not started automatically."));
        // The polite live setting lets screen readers announce each new status message without
        // interrupting.
        status.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Polite);
        Children.Add(status);
        Children.Add(Hint(T(
            "После смены Wi-Fi ↔ кабель, обновления локаций или адресов серверов создайте копию заново. Это не гарантия совместимости со всеми сборками и стратегиями zapret.",
            "Regenerate after changing Wi-Fi ↔ Ethernet, refreshing locations or server addresses. This is not a compatibility guarantee for every zapret build and strategy.")));
    }

    private Button ActionButton(string name, Func<Task> action)
    {
        var button = new Button
        {
            Content = name,
            Padding = new(12, 7, 12, 7),
            Margin = new(0, 0, 10, 10),
            Cursor = Cursors.Hand
        };
        AutomationProperties.SetName(button, name);
        // The handler awaits the action, so each button's async method resumes on the UI thread
        // between its awaits.
        button.Click += async (_, _) => await action();
        return button;
    }

    private async Task Inspect()
    {
        // Disabled during the check so it cannot overlap itself; the finally block re-enables it
        // on every path.
        inspect.IsEnabled = false;
        try
        {
            var report = await Task.Run(() =>
            {
                var processes = 0;
                foreach (var name in new[] { "winws", "winws2" })
                    foreach (var process in Process.GetProcessesByName(name))
                        using (process) processes++;
                // Only adapters that are up count, matched case-insensitively on their name and
                // description joined together.
                var radmin = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    (n.Name + n.Description).Contains("Radmin", StringComparison.OrdinalIgnoreCase));
                return (processes, radmin);
            }, lifetime.Token);
            // The window may have closed while the background work ran; in that case the status is
            // left alone.
            if (lifetime.IsCancellationRequested) return;
            status.Text = T(
                $"Процессов winws/winws2: {report.processes}. Radmin: {(report.radmin ? "адаптер активен" : "активный адаптер не найден")}. Наличие процесса само по себе не доказывает конфликт.",
                $"winws/winws2 processes: {report.processes}. Radmin: {(report.radmin ? "adapter active" : "no active adapter found")}. A running process alone does not prove a conflict.");
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is NetworkInformationException or Win32Exception or InvalidOperationException)
        {
            status.Text = T("Не удалось прочитать окружение. Никакие настройки не менялись.", "Could not read the environment. No settings were changed.");
        }
        finally { inspect.IsEnabled = true; }
    }

    private async Task Export(Window owner)
    {
        var created = new List<string>();
        // With no profiles there are no endpoints to exclude, so export stops before the dialog
        // opens.
        if (profiles().Count == 0)
        {
            status.Text = T("Сначала добавьте подписку: нужны адреса всех VPN-серверов.", "Import a subscription first: all VPN endpoint addresses are needed.");
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = T("Выберите используемый general*.bat из папки zapret", "Select your general*.bat from the zapret folder"),
            Filter = "Flowseal strategy (*.bat)|*.bat",
            CheckFileExists = true
        };
        // Cancelling the dialog returns before the button is disabled, so nothing needs restoring.
        if (dialog.ShowDialog(owner) != true) return;
        create.IsEnabled = false;
        status.Text = T("Проверяем стратегию и адреса серверов… VPN остаётся подключённым.", "Checking the strategy and server addresses… The VPN stays connected.");
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(dialog.FileName))!;
            var lists = Path.Combine(folder, "lists");
            // Walks from the lists folder up to the drive root and rejects the export if any level
            // is missing or is a reparse point. For C:\z\general.bat it checks C:\z\lists, C:\z
            // and C:\, so files are only written through real directories.
            for (var parent = new DirectoryInfo(lists); parent is not null; parent = parent.Parent)
                if (!parent.Exists || parent.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("compatibility.folder");
            var presetInfo = new FileInfo(dialog.FileName);
            // Presets above 32768 bytes, or presets that are themselves reparse points, are
            // refused before any bytes are read.
            if (presetInfo.Length > 32 * 1024 || File.GetAttributes(dialog.FileName).HasFlag(FileAttributes.ReparsePoint)) throw new FormatException("compatibility.preset");
            var source = await File.ReadAllBytesAsync(dialog.FileName, lifetime.Token);
            var hosts = ZapretCompatibility.EndpointHosts(profiles().Select(p => p.Config));
            // The interface lookup runs on the thread pool; its Index is the value passed to
            // Create and shown in the guide.
            var excludedInterface = await Task.Run(WindowsLatencyRoute.Find, lifetime.Token);
            // Resolution receives the DNS call as a delegate along with the lifetime token. A
            // cancellation not caused by the window closing is reported below as a resolution
            // timeout.
            var addresses = await ZapretCompatibility.ResolveAsync(
                hosts,
                (host, ct) => Dns.GetHostAddressesAsync(host, ct),
                lifetime.Token);
            // Sixteen of the GUID's 32 hex digits give a per-export suffix shared by the list,
            // guide and strategy names, so repeated exports never reuse a name.
            var nonce = Guid.NewGuid().ToString("N")[..16];
            var fileName = "cymeto-" + nonce + ".txt";
            // Create receives the source bytes, the interface index, the resolved addresses, the
            // list's file name and the folder. It returns the strategy bytes, the address list
            // text and the count of excluded profiles.
            var result = ZapretCompatibility.Create(source, excludedInterface.Index, addresses, fileName, folder);
            var strategyName = "general (CymeTo-" + nonce + ").bat";
            var guideName = "CymeTo-" + nonce + "-README.txt";
            // The guide repeats the interface index, address count and excluded profile count so
            // the user can match it to this export.
            var guide = T($"""
CymeTo: совместимая копия для Flowseal zapret

1. В service.bat выберите Install Service и новую стратегию {strategyName}. Менеджер заменит прежнюю стратегию. Если запускали .bat вручную, сначала закройте его, затем запустите новую копию от администратора. Не запускайте обе одновременно.
2. Подключите CymeTo и проверьте сайты и игру. Исходный .bat сохранён: к нему можно вернуться через менеджер.
3. Не удаляйте lists\{fileName}: файл нужен стратегии. После смены интернет-адаптера или адресов серверов заново создайте копию и выберите её в менеджере.

Интерфейс: {excludedInterface.Index}. IP-адресов: {addresses.Length}. Профилей с исключением: {result.Profiles}.
Исключаются целиком IP серверов, включая другие сервисы на том же IP. Ссылка подписки и ключи в файлы не включены.
CymeTo не запускал этот .bat и не менял службу zapret. Совместимость экспериментальная; проверьте её на своём ПК.

""",
$"""
CymeTo: Flowseal zapret compatibility copy

1. In service.bat choose Install Service and {strategyName}. The manager replaces the previous strategy. For manual BAT use, close the previous instance first, then run the new copy as administrator. Never run both simultaneously.
2. Connect CymeTo and test websites and your game. The original BAT remains available in the manager.
3. Keep lists\{fileName}. Regenerate and select the new copy after changing the internet adapter or server addresses.

Interface: {excludedInterface.Index}. IPs: {addresses.Length}. Excluded profiles: {result.Profiles}.
Entire server IPs are excluded, including other services on those IPs. No subscription URL or keys are included.
CymeTo did not execute this BAT or change the zapret service. Experimental compatibility: verify on your PC.

""");
            // The list is written first and the strategy last; the list is encoded as ASCII and
            // the guide as UTF-8.
            await WriteCreatedAsync(Path.Combine(lists, fileName), Encoding.ASCII.GetBytes(result.Addresses));
            await WriteCreatedAsync(Path.Combine(folder, guideName), Encoding.UTF8.GetBytes(guide));
            await WriteCreatedAsync(Path.Combine(folder, strategyName), result.Strategy);
            // Clearing the tracking list after all three writes succeed keeps the finally block
            // from deleting them; any earlier failure removes every file this export created.
            created.Clear();
            status.Text = T(
                $"Готово: {strategyName}\nПапка: {folder}\nВ service.bat → Install Service выберите эту копию. Инструкция — {guideName}. Приложение ничего не перезапускало.",
                $"Created: {strategyName}\nFolder: {folder}\nSelect it in service.bat → Install Service. Instructions: {guideName}. The app restarted nothing.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation caused by closing the window stays silent; any other cancellation is
            // shown as a timeout.
            if (!lifetime.IsCancellationRequested)
                status.Text = T("Не удалось разрешить все адреса за 12 секунд. Файлы не созданы; попробуйте ещё раз.", "Could not resolve all endpoints in 12 seconds. No files were created; retry.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or System.Net.Sockets.SocketException or Win32Exception or ArgumentException)
        {
            status.Text = T(
                "Копия не создана: неподдерживаемая стратегия, не удалось разрешить все IP или нет доступа к папке. Нужен Flowseal general*.bat, короткий путь латиницей и папка lists. Исходные файлы не изменены.",
                "No copy created: unsupported strategy, incomplete DNS answers or inaccessible folder. Use a Flowseal general*.bat in a short ASCII path with a lists folder. Originals were not changed.");
        }
        finally
        {
            // Delete failures are ignored, so one locked file does not stop removal of the rest.
            foreach (var path in created)
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            create.IsEnabled = true;
        }

        async Task WriteCreatedAsync(string path, byte[] bytes)
        {
            // CreateNew throws if the file already exists, so an export never overwrites a file;
            // in that case the path is not recorded and the existing file is not deleted.
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
            // The path is recorded right after opening and before writing, so a failed or
            // cancelled write still has its partial file removed.
            created.Add(path);
            await file.WriteAsync(bytes, lifetime.Token);
            await file.FlushAsync(lifetime.Token);
        }
    }
}
