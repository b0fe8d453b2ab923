/*
 * Launches an xray.exe child process suspended, with its standard output and error piped back and
 * its input bound to NUL, and serves a local named-pipe control channel. NativeLaunchPlan checks a
 * ProcessStartInfo and builds the executable path, quoted command line and sorted Unicode
 * environment block. NativeSuspendedChild.Create passes these to CreateProcessW, after which the
 * caller reads Output and Error, calls Resume once, and later calls StopJoin and Dispose.
 * PipeServer authorizes each client by impersonation against the SID in owner.sid and dispatches
 * its request to a shared Tunnel. SuspendCleanup runs a stop routine synchronously and only logs
 * its failure.
 */
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using CymeTo.Core;
using Microsoft.Win32.SafeHandles;

namespace CymeTo.Service;

/// <summary>
/// Accepts a ProcessStartInfo only in one fixed launch shape and precomputes the strings
/// CreateProcessW needs; any deviation throws IOException "core.launch-contract".
/// </summary>
internal sealed class NativeLaunchPlan
{
    internal readonly string Executable;
    internal readonly string Directory;
    internal readonly string CommandLine;
    internal readonly string EnvironmentBlock;

    internal NativeLaunchPlan(ProcessStartInfo start)
    {
        // Accepts drive-rooted paths such as C:\dir, or UNC paths starting with two backslashes;
        // drive-relative forms like C:dir fail.
        static bool Absolute(string value) => value.Length >= 3 &&
            char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\' ||
            value.StartsWith(@"\\", StringComparison.Ordinal);
        // Empty strings and embedded NULs are rejected, since a NUL would truncate the Win32
        // strings built below.
        static void RequireText(string value)
        {
            if (value.Length == 0 || value.Contains('\0')) throw new IOException("core.launch-contract");
        }
        RequireText(start.FileName);
        RequireText(start.WorkingDirectory);
        var arguments = start.ArgumentList.ToArray();
        // The only shape accepted: no shell, no window, stdout and stderr redirected as UTF-8,
        // stdin not redirected, no raw Arguments or alternate user, an absolute path ending in
        // \xray.exe, and arguments exactly run -c <path> or run -test -c <path>.
        if (start.UseShellExecute || !start.CreateNoWindow ||
            !start.RedirectStandardOutput || !start.RedirectStandardError ||
            start.RedirectStandardInput || start.Arguments.Length != 0 ||
            start.UserName.Length != 0 || start.StandardOutputEncoding?.CodePage != Encoding.UTF8.CodePage ||
            start.StandardErrorEncoding?.CodePage != Encoding.UTF8.CodePage ||
            !Absolute(start.FileName) || !Absolute(start.WorkingDirectory) ||
            !start.FileName.EndsWith(@"\xray.exe", StringComparison.OrdinalIgnoreCase) ||
            !(arguments.Length == 3 && arguments[0] == "run" && arguments[1] == "-c" ||
              arguments.Length == 4 && arguments[0] == "run" && arguments[1] == "-test" && arguments[2] == "-c"))
            throw new IOException("core.launch-contract");
        foreach (var value in arguments)
            RequireText(value);
        // The last argument, the config path, must be absolute; the length checks above guarantee
        // it exists.
        if (!Absolute(arguments[^1]))
            throw new IOException("core.launch-contract");
        Executable = start.FileName;
        Directory = start.WorkingDirectory;
        // The executable is quoted as argv[0] too, so C:\Program Files\x\xray.exe becomes
        // "C:\Program Files\x\xray.exe".
        CommandLine = string.Join(' ', new[] { Executable }.Concat(arguments).Select(Quote));
        // CreateProcessW allows at most 32767 characters including the terminator, so 32767 or
        // more is refused.
        if (CommandLine.Length >= short.MaxValue)
            throw new IOException("core.launch-contract");
        var environment = new StringBuilder();
        // Entries are sorted case-insensitively, the order Windows expects in an environment
        // block; null values are dropped.
        foreach (var (key, value) in start.Environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (value == null) continue;
            RequireText(key);
            // A key may contain '=' only in the per-drive form =C:; any other '=' in a key, or a
            // NUL in a value, would break the key=value\0 layout.
            if ((key.Length != 3 || key[0] != '=' || !char.IsAsciiLetter(key[1]) || key[2] != ':') &&
                key.Contains('=') || value.Contains('\0'))
                throw new IOException("core.launch-contract");
            environment.Append(key).Append('=').Append(value).Append('\0');
            if (environment.Length > 128 * 1024)
                throw new IOException("core.launch-contract");
        }
        // The block ends with an extra NUL; an empty environment would leave just one, so a second
        // forms the required double terminator.
        environment.Append('\0');
        if (environment.Length == 1) environment.Append('\0');
        EnvironmentBlock = environment.ToString();
    }

    /// <summary>
    /// Quotes one argument for the standard Windows command-line parser: text without whitespace or
    /// quotes passes through unchanged, anything else is wrapped in quotes.
    /// </summary>
    internal static string Quote(string value)
    {
        if (value.Contains('\0'))
            throw new IOException("core.launch-contract");
        if (value.Length != 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"'))
            return value;
        var text = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in value)
        {
            // Backslashes are only counted here, because their meaning depends on the character
            // after them.
            if (character == '\\') { slashes++; continue; }
            // Before a quote the run of backslashes is doubled plus one: a"b becomes "a\"b" and
            // a\"b becomes "a\\\"b"; before other characters the run is copied as is.
            text.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            text.Append(character);
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote: C:\x y\
        // becomes "C:\x y\\"; an empty string becomes "".
        return text.Append('\\', slashes * 2).Append('"').ToString();
    }
}

/// <summary>
/// Creates one child through CreateProcessW with an explicit inherited-handle list, exposes its
/// pipes as readers, and owns every raw handle until Dispose.
/// </summary>
internal sealed class NativeSuspendedChild : INativeSuspendedChild
{
    /// <summary>
    /// CREATE_SUSPENDED, CREATE_UNICODE_ENVIRONMENT, EXTENDED_STARTUPINFO_PRESENT and
    /// CREATE_NO_WINDOW: the main thread waits for Resume and the environment is read as UTF-16.
    /// </summary>
    internal const uint Flags = 0x00000004 | 0x00000400 | 0x00080000 | 0x08000000;
    private Information information;
    /// <summary>
    /// Read ends stay with this process; the write ends and input are the child's copies, closed
    /// once creation succeeds.
    /// </summary>
    private nint outputRead;
    private nint outputWrite;
    private nint errorRead;
    private nint errorWrite;
    private nint input;
    private StreamReader? output;
    private StreamReader? error;
    private Process? observer;
    private bool attempted;
    private bool resumed;

    /// <summary>
    /// These mirror SECURITY_ATTRIBUTES, STARTUPINFOW, STARTUPINFOEXW and PROCESS_INFORMATION;
    /// field order and sizes must match for marshaling.
    /// </summary>
    internal struct Security { public int Length; public nint Descriptor; public int Inherit; }
    internal struct Startup
    {
        public int Size; public nint Reserved, Desktop, Title;
        public uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
        public ushort Show, ReservedSize; public nint ReservedBytes, Input, Output, Error;
    }
    internal struct StartupEx { public Startup Startup; public nint Attributes; }
    internal struct Information { public nint Process, Thread; public uint ProcessID, ThreadID; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CreatePipe(out nint read, out nint write, ref Security security, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetHandleInformation(nint handle, uint mask, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateFileW(string path, uint access, uint share, ref Security security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nuint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UpdateProcThreadAttribute(nint list, uint flags, nuint attribute, nint value, nuint size, nint previous, nint returned);
    [DllImport("kernel32.dll")]
    static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessW(string executable, StringBuilder command, nint processSecurity, nint threadSecurity, bool inherit, uint flags, nint environment, string directory, ref StartupEx startup, out Information information);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(nint process, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool TerminateProcess(nint process, uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    public nint ProcessHandle => information.Process;
    public StreamReader Output => output ??= Reader(outputRead);
    public StreamReader Error => error ??= Reader(errorRead);

    /// <summary>
    /// ownsHandle is false, so disposing the reader leaves the pipe handle for Close in Dispose.
    /// </summary>
    private static StreamReader Reader(nint handle) =>
        new(new FileStream(new SafeFileHandle(handle, false), FileAccess.Read, 4096, false), Encoding.UTF8, true);

    public void Create(ProcessStartInfo start)
    {
        // Set before validation, so even a rejected plan makes this instance unusable for another
        // Create.
        if (attempted) throw new IOException("core.launch-state");
        attempted = true;
        var plan = new NativeLaunchPlan(start);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var security = new Security { Length = Marshal.SizeOf<Security>(), Inherit = 1 };
        // Clearing HANDLE_FLAG_INHERIT on each read end keeps it out of the child; only the write
        // ends stay inheritable.
        if (!CreatePipe(out outputRead, out outputWrite, ref security, 0) ||
            !SetHandleInformation(outputRead, 1, 0)) throw new Win32Exception();
        if (!CreatePipe(out errorRead, out errorWrite, ref security, 0) ||
            !SetHandleInformation(errorRead, 1, 0)) throw new Win32Exception();
        // Stdin is the NUL device, opened for reading with the same inheritable descriptor, so the
        // child reads end-of-file immediately.
        input = CreateFileW("NUL", 0x80000000, 3, ref security, 3, 0x00000080, nint.Zero);
        // On INVALID_HANDLE_VALUE the field is reset to 0 so Dispose does not try to close -1.
        if (input == new IntPtr(-1)) { input = 0; throw new Win32Exception(); }
        var attributes = nint.Zero;
        var handles = nint.Zero;
        var environment = nint.Zero;
        var initialized = false;
        try
        {
            nuint size = 0;
            // This first call only queries the buffer size for one attribute and is expected to
            // fail; size is then bounded to 64 KiB.
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            if (size == 0 || size > 64 * 1024) throw new IOException("core.launch-state");
            attributes = Marshal.AllocHGlobal(checked((int)size));
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)) throw new Win32Exception();
            initialized = true;
            // PROC_THREAD_ATTRIBUTE_HANDLE_LIST limits inheritance to these three handles,
            // although CreateProcessW is called with inherit true.
            handles = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteIntPtr(handles, 0, input);
            Marshal.WriteIntPtr(handles, IntPtr.Size, outputWrite);
            Marshal.WriteIntPtr(handles, 2 * IntPtr.Size, errorWrite);
            if (!UpdateProcThreadAttribute(attributes, 0, 0x00020002, handles,
                (nuint)(3 * IntPtr.Size), nint.Zero, nint.Zero)) throw new Win32Exception();
            environment = Marshal.StringToHGlobalUni(plan.EnvironmentBlock);
            // STARTF_USESTDHANDLES makes the child use the three handles given; Size must be that
            // of the extended structure.
            var startup = new StartupEx
            {
                Startup = new Startup
                {
                    Size = Marshal.SizeOf<StartupEx>(), Flags = 0x100,
                    Input = input, Output = outputWrite, Error = errorWrite
                },
                Attributes = attributes
            };
            // A fresh StringBuilder is passed because CreateProcessW may write into the
            // command-line buffer.
            if (!CreateProcessW(plan.Executable, new StringBuilder(plan.CommandLine),
                nint.Zero, nint.Zero, true, Flags, environment, plan.Directory, ref startup, out information))
            {
                // The error is captured before any other call can overwrite it, and information is
                // cleared so Dispose closes nothing from the failed call.
                var code = Marshal.GetLastWin32Error();
                information = default;
                throw CreationError(code);
            }
            // Closing the parent's copies of the child-side ends lets the read pipes report end of
            // stream once the child's handles are gone.
            Close(ref outputWrite);
            Close(ref errorWrite);
            Close(ref input);
        }
        finally
        {
            if (initialized) DeleteProcThreadAttributeList(attributes);
            if (attributes != 0) Marshal.FreeHGlobal(attributes);
            if (handles != 0) Marshal.FreeHGlobal(handles);
            if (environment != 0) Marshal.FreeHGlobal(environment);
        }
    }

    /// <summary>
    /// Codes that CoreExecution.Denied accepts become CoreExecutionException at stage Unknown;
    /// others stay Win32Exception.
    /// </summary>
    internal static Exception CreationError(int code) =>
        CoreExecution.Denied(code) ? new CoreExecutionException(code, CoreLaunchStage.Unknown) : new Win32Exception(code);

    /// <summary>
    /// Cached Process for the same child; the checked cast throws OverflowException for an ID above
    /// int.MaxValue.
    /// </summary>
    public Process Observe() => observer ??= Process.GetProcessById(checked((int)information.ProcessID));

    public void Resume()
    {
        if (information.Thread == 0 || resumed) throw new IOException("core.launch-state");
        // ResumeThread returns the previous suspend count or uint.MaxValue on failure; the last
        // error is read right away.
        var count = ResumeThread(information.Thread);
        CheckResumeResult(count, count == uint.MaxValue ? Marshal.GetLastWin32Error() : 0);
        resumed = true;
    }

    /// <summary>
    /// A previous count of exactly 1 proves the thread was suspended once and now runs; 0 or 2 and
    /// above throw, leaving resumed false.
    /// </summary>
    internal static void CheckResumeResult(uint count, int error)
    {
        if (count == uint.MaxValue) throw new Win32Exception(error);
        if (count != 1) throw new IOException("core.launch-unproven");
    }

    public bool StopJoin(TimeSpan budget)
    {
        var watch = Stopwatch.StartNew();
        if (information.Process == 0) return true;
        // A zero timeout polls: 0 means already exited, 0x102 (WAIT_TIMEOUT) still running,
        // anything else is an error.
        var normalWait = WaitForSingleObject(information.Process, 0);
        if (normalWait == 0) return true;
        if (normalWait != 0x00000102) throw new Win32Exception();
        // A termination error is kept and reported only if the following wait also fails.
        var terminated = TerminateProcess(information.Process, 1);
        var terminationError = terminated ? 0 : Marshal.GetLastWin32Error();
        return JoinTermination(terminated, terminationError, budget - watch.Elapsed, milliseconds =>
        {
            var wait = WaitForSingleObject(information.Process, milliseconds);
            return (wait, wait == uint.MaxValue ? Marshal.GetLastWin32Error() : 0);
        });
    }

    internal static bool JoinTermination(bool terminated, int terminationError,
        TimeSpan remaining, Func<uint, (uint Wait, int Error)> wait)
    {
        if (remaining <= TimeSpan.Zero) return false;
        // The wait is rounded up and clamped to 1–4000 ms: 250.3 ms remaining waits 251 ms, 0.2 ms
        // waits 1 ms, and 10 s waits 4000 ms, then a timeout returns false.
        var bounded = wait((uint)Math.Clamp(Math.Ceiling(remaining.TotalMilliseconds), 1, 4000));
        // An exit counts as success even when TerminateProcess failed, for example because the
        // child had already ended.
        if (bounded.Wait == 0) return true;
        if (bounded.Wait == 0x00000102) return false;
        throw new Win32Exception(terminated ? bounded.Error : terminationError);
    }

    /// <summary>
    /// Zero means already closed; on failure the field keeps its value and Win32Exception
    /// propagates.
    /// </summary>
    private static void Close(ref nint handle)
    {
        if (handle == 0) return;
        if (!CloseHandle(handle)) throw new Win32Exception();
        handle = 0;
    }

    /// <summary>
    /// Readers and the Process go first because they do not own the raw handles; each Close zeroes
    /// its field, so repeated calls skip closed handles.
    /// </summary>
    public void Dispose()
    {
        output?.Dispose(); error?.Dispose(); observer?.Dispose();
        Close(ref outputRead); Close(ref outputWrite);
        Close(ref errorRead); Close(ref errorWrite);
        Close(ref input); Close(ref information.Thread); Close(ref information.Process);
    }
}

internal static class PipeServer
{
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle handle, out uint pid);

    public static async Task RunAsync(Tunnel tunnel, CancellationToken token)
    {
        // The SID string of the user granted pipe access alongside administrators; a missing or
        // malformed file throws before any pipe exists.
        var owner = new SecurityIdentifier(File.ReadAllText(Path.Combine(Tunnel.StateDirectory, "owner.sid")).Trim());
        var security = new PipeSecurity();
        // With inheritance blocked only the rules below apply: NETWORK is denied, SYSTEM gets full
        // control, and administrators and the owner get read, write and attribute access without
        // rights to change permissions.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // At most four handlers run at once; a slot is taken before each instance is created.
        using var capacity = new SemaphoreSlim(4);
        var handlers = new List<Task>();
        try
        {
        while (!lifetime.IsCancellationRequested)
        {
            await capacity.WaitAsync(lifetime.Token);
            NamedPipeServerStream pipe = null!;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create("BraleLio.Control.v1", PipeDirection.InOut, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16 * 1024, 16 * 1024, security, HandleInheritability.None, (PipeAccessRights)0);
                await pipe.WaitForConnectionAsync(lifetime.Token);
            }
            catch
            {
                // Any failure here, cancellation included, releases the slot and ends the loop by
                // rethrowing into the finally.
                pipe?.Dispose();
                capacity.Release();
                throw;
            }
            // Only successfully finished handlers are pruned, so the final WhenAll still observes
            // the rest.
            handlers.RemoveAll(task => task.IsCompletedSuccessfully);
            async Task Handle(NamedPipeServerStream connection)
            {
                try { await HandleAsync(connection, owner, tunnel, lifetime.Token); }
                finally { capacity.Release(); }
            }
            handlers.Add(Handle(pipe));
            // Ownership has passed to the handler, which disposes the stream.
            pipe = null!;
        }
        }
        finally
        {
            // Cancelling first makes running handlers stop instead of waiting out their timeouts.
            lifetime.Cancel();
            await Task.WhenAll(handlers);
        }
    }

    private static async Task HandleAsync(NamedPipeServerStream pipe, SecurityIdentifier owner, Tunnel tunnel, CancellationToken lifetime)
    {
        // Each request gets 50 seconds overall unless connect replaces the limit below.
        using var session = pipe; using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        timeout.CancelAfter(TimeSpan.FromSeconds(50)); var started = false;
        try
        {
            // The request must be read first, since Windows allows impersonating a named pipe
            // client only after data has been read from the pipe.
            var request = await ControlProtocol.ReadAsync<ControlRequest>(pipe, timeout.Token);
            SecurityIdentifier? actual = null; var administrator = false;
            pipe.RunAsClient(() =>
            {
                // GetCurrent(true) returns null when not impersonating, leaving actual null and
                // administrator false.
                using var identity = WindowsIdentity.GetCurrent(true);
                actual = identity?.User; administrator = identity != null && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            });
            if (!ControlAuthorization.Allows(owner.Value, actual?.Value,
                administrator, request.Command))
                throw new UnauthorizedAccessException();
            if (!GetNamedPipeClientProcessId(session.SafePipeHandle, out var pid))
                throw new UnauthorizedAccessException();
            // Checked after authorization, so unauthorized callers never learn the version rule.
            if (request.Version != 1) throw new InvalidDataException("control.version");
            // CancelAfter restarts the timer, so connect gets ConnectTimeout seconds from now
            // instead of what remains of 50.
            if (request.Command == "connect")
                timeout.CancelAfter(TimeSpan.FromSeconds(ControlProtocol.ConnectTimeout(request.Native)));
            switch (request.Command)
            {
                case "connect":
                    // ProfileId must be 1 to 128 characters; null fails the pattern too.
                    if (request.Config == null || request.ProfileId?.Length is not (>= 1 and <= 128)) throw new InvalidDataException("control.profile");
                    await tunnel.ConnectAsync(request.Config, request.ProfileId, checked((int)pid), timeout.Token,
                        request.Routing, request.Native, request.Attempt);
                    // started is set only after ConnectAsync returns, so the catch stops the
                    // tunnel only when a later step such as writing the reply fails.
                    started = true; break;
                case "disconnect": await tunnel.StopAsync(); break;
                case "status": break;
                case "logs": break;
                // Writes the regular reply plus the ordinary-route result and returns, skipping
                // the shared write below.
                case "check-ordinary":
                    var ordinaryWorking = await tunnel.CheckOrdinaryRoute(timeout.Token);
                    await ControlProtocol.WriteAsync(pipe, tunnel.Reply() with
                    {
                        OrdinaryRouteWorking = ordinaryWorking
                    }, timeout.Token);
                    return;
                default: throw new InvalidDataException("control.command");
            }
            await ControlProtocol.WriteAsync(pipe, tunnel.Reply(request.Command == "logs"), timeout.Token);
        }
        catch (Exception error)
        {
            // Unauthorized callers get no reply and no log entry.
            if (error is UnauthorizedAccessException) return;
            if (started) try { await tunnel.StopAsync(); }
                catch (Exception cleanup) { tunnel.Log("Lost client cleanup: " + cleanup.Message); }
            tunnel.Log(error is UnauthorizedAccessException ? "control.unauthorized" : error.GetType().Name + ": " + error.Message);
            var code = ConnectionErrors.Code(error.Message);
            // Socket errors go through SocketCode; messages with a network. or core. code,
            // NativeRoutingException, and connection.busy pass through verbatim; anything else
            // becomes connection.failed.
            var message = error is SocketException socket ? ConnectionErrors.SocketCode(socket.SocketErrorCode) :
                code.StartsWith("network.", StringComparison.Ordinal) || code.StartsWith("core.", StringComparison.Ordinal) ||
                error is NativeRoutingException || code == "connection.busy" ? error.Message : "connection.failed";
            // Best effort: the client may be gone or the timeout already spent.
            try { await ControlProtocol.WriteAsync(pipe, tunnel.Reply() with { Ok = false, Error = message }, timeout.Token); }
            catch { }
        }
    }
}

internal static class SuspendCleanup
{
    internal static void Run(Func<Task> stop, Action<string> log)
    {
        // Blocks until the stop task completes; a throw from stop itself and a faulted task are
        // caught alike.
        try { stop().GetAwaiter().GetResult(); }
        catch (Exception error)
        {
            // A failing logger is ignored too, so no exception escapes Run.
            try { log("power.suspend-cleanup-failed; " + error.GetType().Name + ": " + error.Message); }
            catch { }
        }
    }
}
