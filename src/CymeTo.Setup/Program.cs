/*
 * Installs, starts or removes the BraleLio Windows service, running elevated and choosing the
 * action from the command-line arguments. Main checks administrator rights, dispatches to Install,
 * StartInstalled or Uninstall, and turns any exception into a diagnostic line, a message box and a
 * stage-specific exit code. Install verifies the package beside the setup executable by
 * architecture, file hashes and driver signature, then claims the destination and state folders
 * through an InstallationAuthority, copies the payload, registers the service with sc.exe and
 * polls it until it answers. The shared static stage field is set before each step so a failure
 * reports where it happened; buffered trace lines reach disk only after traceEnabled is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CymeTo.Core;
using CymeTo.Platform;
namespace CymeTo.Setup;
static class Program
{
    /// <summary>
    /// Used for lookup in FindService, registration in sc.exe and deletion on uninstall.
    /// </summary>
    private const string ServiceName = "BraleLio";
    /// <summary>
    /// The type argument uses standard flags: 0x40 is an information box with OK, 0x10 an error
    /// box, and 0x24 a Yes/No question.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBox(nint window, string text, string caption, uint type);
    private static readonly string Destination =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CymeTo VPN");
    private static readonly string State =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleLio");
    /// <summary>
    /// Holds the last step begun; the catch in Main reports it and passes it to
    /// InstallerOutcome.FailureCode for the exit code.
    /// </summary>
    private static InstallStage stage = InstallStage.Launch;
    /// <summary>
    /// Lines collect here from the start of a run, but SaveTrace ignores them until traceEnabled is
    /// true; the first save after that writes everything buffered so far.
    /// </summary>
    private static readonly List<string> trace = [];
    private static bool traceEnabled;
    private static string TracePath => Path.Combine(Destination, "setup-diagnostic.log");
    /// <summary>
    /// Writes the whole buffer through the current authority and does nothing when none exists yet;
    /// IO and access errors are swallowed so a logging problem never replaces the exception being
    /// reported.
    /// </summary>
    private static void SaveTrace()
    { if (!traceEnabled)
        return; try
        { installation?.WriteTrace(trace); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        { } }
    private static InstallationAuthority? installation;

    [STAThread]
    public static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return 1;
        // The flag is only recognised as the last argument and is stripped first, so "--owner
        // S-1-5-21-… --quiet" is matched as the two-argument install form.
        bool quiet = args.Length != 0 && args[^1] == "--quiet";
        if (quiet) args = args[..^1];
        try
        {
            // The administrator check runs before every action, uninstall included.
            stage = InstallStage.Privileges;
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Administrator approval is required.");
            if (args is [var one] && one == "--uninstall")
            { stage = InstallStage.Uninstall; Uninstall(quiet); return 0; }
            if (args is [var flag, var ownerFlag, var sid] && flag == "--start" && ownerFlag == "--owner")
            { StartInstalled(sid); return 0; }
            if (args is not [var option, var value] || option != "--owner")
                throw new ArgumentException("Start installation from CymeTo VPN → Settings → Network.");
            // The constructor throws on a malformed SID; the pattern then admits only S-1-5-21 and
            // S-1-12-1 prefixes, so well-known accounts such as S-1-5-18 are refused.
            var owner = new SecurityIdentifier(value);
            if (!Regex.IsMatch(owner.Value, @"^S-1-(5-21|12-1)-[0-9-]+$"))
                throw new ArgumentException("An individual user account is required.");
            Install(owner);
            if (!quiet) MessageBox(0, "Системный компонент установлен. Вернитесь в CymeTo VPN.\n\nService installed. Return to CymeTo VPN.", "CymeTo VPN", 0x40);
            return 0;
        }
        catch (Exception problem)
        {
            // Only the exception type and the HRESULT in eight hex digits go to the trace and
            // stderr; the message appears only in the box.
            var line = $"installer.failure; stage={stage}; error={problem.GetType().Name}; hresult=0x{problem.HResult:X8}";
            trace.Add(line); SaveTrace();
            Console.Error.WriteLine(line);
            if (!quiet)
                MessageBox(0, "Установка не завершена / Installation did not complete.\n\n" + problem.Message + $"\n\nStage: {stage}; {problem.GetType().Name} / 0x{problem.HResult:X8}\n{ServiceInspection.Diagnostic()}" + "\n\nНе отключайте защиту Windows. / Do not disable Windows protection.", "CymeTo VPN", 0x10);
            return InstallerOutcome.FailureCode(stage);
        }
        finally { installation?.Dispose(); installation = null; traceEnabled = false; }
    }

    private static void Install(SecurityIdentifier owner)
    {
        // The package is read from the setup executable's own folder; the trailing separator is
        // trimmed before it is combined with manifest paths.
        string source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        stage = InstallStage.Ownership;
        RejectLinks(source);
        stage = InstallStage.Package;
        string manifestText = File.ReadAllText(Path.Combine(source, "package-manifest.json"));
        var package = InstallationPackage.Parse(manifestText, true);
        // Uses the OS architecture, not the process's, so an x64 setup running emulated on Arm64
        // still demands the win-arm64 package.
        string rid = RuntimeInformation.OSArchitecture switch { Architecture.X64 => "win-x64", Architecture.Arm64 => "win-arm64", Architecture.X86 => "win-x86", _ => "unsupported" };
        if (package.rid != rid) throw new InvalidDataException($"Use the native {rid} package.");
        // Case-insensitive set of payload names, consulted after the folders are claimed to decide
        // whether the native store is prepared.
        var payloadNames = new HashSet<string>(package.files.Select(entry => InstallationPathPolicy.PayloadName(entry.path)), StringComparer.OrdinalIgnoreCase);
        // Every listed file is hashed before anything on the machine changes.
        foreach (var entry in package.files)
        { Verify(Path.Combine(source, entry.path), entry.sha256); }
        stage = InstallStage.Driver;
        VerifyDriver(Path.Combine(source, "Core", "wintun.dll"), rid);
        stage = InstallStage.Ownership;
        // Whether a service already exists decides both the authority's fresh-install flag and
        // create versus config later.
        using var existing = FindService();
        installation = new InstallationAuthority(source, Destination, State, owner.Value, existing is null);
        // Inserted at index 0 so the begin record precedes lines already buffered, such as the
        // driver trust message from VerifyDriver.
        trace.Insert(0, InstallerTrace.Begin("install", SubscriptionClient.AppVersion, DateTimeOffset.UtcNow, ConnectionAttemptDiagnostics.NewId()));
        stage = InstallStage.StopService;
        if (existing is not null)
        {
            // An existing service is reused only if the authority owns the installation and its
            // binary path points at this destination.
            if (!installation.Owned) throw new IOException("The service name is already in use.");
            if (!ServiceBinaryPath.Matches(ServiceInspection.ReadBinaryPath(), Path.Combine(Destination, "BraleLio.Service.exe"))) throw new IOException("Service path does not match this application.");
            if (existing.Status != ServiceControllerStatus.Stopped) existing.Stop();
            // Throws if the service has not stopped within 15 seconds, before any file is
            // replaced.
            existing.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        }
        stage = InstallStage.ProtectFolders;
        if (installation.RecoversMissingPayload)
        {
            using var recreated = FindService();
            if (recreated is not null) throw new IOException("The service name is already in use.");
        }
        installation.ProtectAndClaim(owner.Value);
        if (payloadNames.Contains("Core/cymeto-native.dll"))
            using (var floorTrust = new NativeFloorInstallerStore(State))
                ProtectedRevisionProvisioning.Ensure(floorTrust);
        // Logging starts only once the folders are protected; the pending marker is replaced by a
        // complete marker if every later step succeeds.
        traceEnabled = true; trace.Add("installer.result; stage=ProtectFolders; outcome=pending"); SaveTrace();
        stage = InstallStage.CopyPayload;
        InstallationFiles.Copy(installation, owner.Value, package.files.Select(entry => (entry.path, entry.sha256)));
        stage = InstallStage.InstalledDriver;
        // The copied driver is checked again at the destination, so a file changed between
        // verification and copy is caught.
        VerifyDriver(Path.Combine(Destination, "Core", "wintun.dll"), rid);
        // StartInstalled later reads this manifest to re-verify the installed files.
        installation.WriteManifest(manifestText);
        // Quoted because the Program Files path contains spaces.
        string servicePath = "\"" + Path.Combine(Destination, "BraleLio.Service.exe") + "\"";
        stage = InstallStage.RegisterService;
        // sc.exe takes "binPath=", "start=" and "obj=" as separate tokens followed by their
        // values; the service runs as LocalSystem and starts automatically.
        Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), [existing is null ? "create" : "config", ServiceName, "binPath=", servicePath, "start=", "auto", "obj=", "LocalSystem"], TimeSpan.FromSeconds(15));
        using var service = new ServiceController(ServiceName);
        try
        {
            stage = InstallStage.StartService;
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
            stage = InstallStage.Readiness;
            // Blocks on the async readiness check because Main is synchronous.
            VerifyReadyAsync().GetAwaiter().GetResult();
            stage = InstallStage.Shortcut;
            RemoveLegacyShortcut();
            trace.Add("installer.result; stage=Shortcut; outcome=complete"); SaveTrace();
        }
        finally { service.Dispose(); }
    }

    private static void RemoveLegacyShortcut()
    {
        // Looks in the all-users Start menu folder.
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "CymeTo VPN.lnk");
        RejectLinks(shortcut);
        if (!File.Exists(shortcut)) return;
        // Deletes the shortcut only when its target equals the Preview executable in Destination
        // (case-insensitive -ieq); Quote doubles single quotes for PowerShell literals.
        RunPowerShell("$p='" + Quote(shortcut) + "'; $s=New-Object -ComObject WScript.Shell; $l=$s.CreateShortcut($p); if ($l.TargetPath -ieq '" + Quote(Path.Combine(Destination, "BraleLio.Preview.exe")) + "') { Remove-Item -LiteralPath $p -Force }");
    }

    private static void StartInstalled(string ownerSid)
    {
        stage = InstallStage.Ownership;
        var owner = new SecurityIdentifier(ownerSid);
        if (!Regex.IsMatch(owner.Value, @"^S-1-(5-21|12-1)-[0-9-]+$")) throw new ArgumentException("An individual user account is required.");
        // The installed folder serves as both source and destination; installed files are checked
        // against the stored manifest before the service starts.
        installation = new InstallationAuthority(Destination, Destination, State, owner.Value, false);
        stage = InstallStage.Package;
        var installed = InstallationPackage.Parse(installation.ReadInstalledManifest(), false);
        InstallationFiles.VerifyInstalled(installation, installed.files.Select(entry => (entry.path, entry.sha256)));
        if (!ServiceBinaryPath.Matches(ServiceInspection.ReadBinaryPath(), Path.Combine(Destination, "BraleLio.Service.exe"))) throw new IOException("Service path does not match this application.");
        using var service = FindService() ?? throw new IOException("Service was not found.");
        stage = InstallStage.StartService;
        // A stopped service is started, a running or starting one is just awaited, and any other
        // state (stopping, paused) is refused.
        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
        else if (service.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
            throw new IOException("Service is changing state. Retry later.");
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45));
        stage = InstallStage.Readiness;
        // The version check is skipped here, so any answering service counts as ready.
        VerifyReadyAsync(requireMatchingVersion: false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Polls "status" every 500 ms for up to 25 seconds; the first good reply returns, the listed
    /// exception types are retried, and any other exception propagates at once.
    /// </summary>
    private static async Task VerifyReadyAsync(bool requireMatchingVersion = true)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        Exception? failure = null;
        while (!deadline.IsCancellationRequested) try
        {
            var reply = await ControlClient.SendAsync(new ControlRequest(1, "status", null, null, null, null, null), deadline.Token);
            if (!reply.Ok || requireMatchingVersion && reply.ServiceVersion != SubscriptionClient.AppVersion) throw new IOException("Service version/readiness mismatch.");
            return;
        }
        catch (Exception problem) when (problem is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or Win32Exception)
        {
            failure = problem;
            // A delay cut off by the deadline ends the loop instead of throwing.
            try { await Task.Delay(500, deadline.Token); } catch (OperationCanceledException) { break; }
        }
        string log = Path.Combine(State, "service-startup.log");
        // Prefers the last four lines of the service's startup log over the last exception
        // message.
        string? detail = File.Exists(log) ? string.Join('\n', File.ReadLines(log).TakeLast(4)) : failure?.Message;
        throw new IOException("Компонент запущен, но не отвечает / Service started but is not ready.\n" + detail);
    }

    private static void Uninstall(bool quiet)
    {
        RejectLinks(Destination); RejectLinks(State);
        // The marker file must exist before anything is stopped or deleted.
        if (!File.Exists(Path.Combine(Destination, ".cymeto-installed"))) throw new IOException("CymeTo installation was not found.");
        // 6 is IDYES for this Yes/No question box (0x24); any other answer leaves everything in
        // place. A quiet run asks nothing and shows no done box.
        if (!quiet && MessageBox(0, "Удалить системный компонент CymeTo VPN?\nRemove the CymeTo VPN service?", "CymeTo VPN", 0x24) != 6) return;
        using var service = FindService();
        if (service is not null)
        {
            if (service.Status != ServiceControllerStatus.Stopped) service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), [
                "delete", ServiceName
            ], TimeSpan.FromSeconds(15));
        }
        RemoveLegacyShortcut();
        // The destination folder and state data are left in place.
        if (!quiet) MessageBox(0, "Компонент остановлен и удалён из служб. После закрытия установщика можно удалить папку:\n\n" + Destination + "\n\nЛичная подписка сохранена.", "CymeTo VPN", 0x40);
    }

    /// <summary>
    /// Keeps the controller whose name matches ordinally and disposes every other one; returns null
    /// when none matches.
    /// </summary>
    private static ServiceController? FindService()
    {
        ServiceController? found = null;
        foreach (var item in ServiceController.GetServices())
        {
            if (item.ServiceName == ServiceName) found = item;
            else item.Dispose();
        }
        return found;
    }

    /// <summary>
    /// Walks from the full path up to its root, skipping parts that do not exist; for C:\A\B\f.dll
    /// it checks f.dll, B, A and C:\, and any reparse point throws.
    /// </summary>
    private static void RejectLinks(string path)
    {
        string full = Path.GetFullPath(path);
        for (var item = full; item is not null; item = Path.GetDirectoryName(item))
        {
            if (!File.Exists(item) && !Directory.Exists(item)) continue;
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked installation paths are not supported.");
        }
    }
    private static void Verify(string path, string digest)
    {
        RejectLinks(path);
        using var stream = File.OpenRead(path);
        // ToHexString yields uppercase hex, hence the case-insensitive comparison with the
        // manifest digest.
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!actual.Equals(digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Damaged package: " + Path.GetFileName(path));
    }

    private static string Quote(string text) => text.Replace("'", "''");

    /// <summary>
    /// Two checks: DriverTrust.VerifyBytes on the file's bytes, then the Authenticode status and
    /// signature type from PowerShell as compact JSON, parsed into a verdict and a trace message.
    /// </summary>
    private static void VerifyDriver(string path, string rid)
    {
        RejectLinks(path);
        DriverTrust.VerifyBytes(path, rid);
        var (valid, message) = DriverTrust.Parse(RunPowerShell(
            "$s=Get-AuthenticodeSignature -LiteralPath '" + Quote(path) + "'; " +
            "@{status=[int]$s.Status; kind=[string]$s.SignatureType} | ConvertTo-Json -Compress"));
        trace.Add(message); SaveTrace();
        if (!valid) throw new IOException("driver.trust-rejected");
    }
    private static string RunPowerShell(string script)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting; the Stop preference makes any error end the script
        // with a non-zero exit.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "$ErrorActionPreference='Stop'; " + script));
        return Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe"), ["-NoProfile", "-NonInteractive",
            "-EncodedCommand", encoded], TimeSpan.FromSeconds(30), systemPowerShell: true);
    }

    /// <summary>
    /// Both output streams are read asynchronously before waiting so a child filling one pipe
    /// cannot stall; on timeout the whole process tree is killed, and a non-zero exit is traced in
    /// hex and thrown.
    /// </summary>
    private static string Run(string exe, string[] arguments, TimeSpan timeout,
        bool systemPowerShell = false)
    {
        var start = new ProcessStartInfo(exe)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        if (systemPowerShell) WindowsPowerShellEnvironment.Configure(start);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start installation operation.");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        { process.Kill(true); throw new TimeoutException("Installation operation timed out."); }
        Task.WaitAll(output, error);
        if (process.ExitCode != 0)
        { trace.Add($"installer.child; stage={stage}; exit=0x{process.ExitCode:X8}"); SaveTrace(); throw new IOException("Windows rejected an installation operation."); }
        return output.Result;
    }
}
internal static class WindowsPowerShellEnvironment
{
    // powershell.exe/PowerShell 7 have distinct module-autoload
    // namespaces; inheriting pwsh.exe's path breaks this fixed Windows
    // PowerShell host even for a helpers-only signature query.
    internal static void Configure(ProcessStartInfo start)
    {
        // Only an absolute path whose file name is powershell.exe is accepted.
        if (!Path.IsPathFullyQualified(start.FileName) ||
            !Path.GetFileName(start.FileName)
                .Equals("powershell.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("installer.powershell-host-invalid");
        // Replaces the inherited module path with the Modules folder beside the executable, e.g.
        // ...\WindowsPowerShell\v1.0\Modules.
        start.Environment["PSModulePath"] =
            Path.Combine(Path.GetDirectoryName(start.FileName)!, "Modules");
    }
}
