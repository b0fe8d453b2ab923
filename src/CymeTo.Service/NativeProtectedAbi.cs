/*
 * Loads a native library from a fixed install folder and exposes its C exports as typed managed
 * calls. LoadRelease checks the folder, the file's SHA-256 against a pinned value, its PE header
 * and two data files before loading it; the constructor then binds every export and requires an
 * exact version reply. The public methods pass text in as zero-terminated UTF-8 buffers and read
 * text replies back, each within a byte limit. Any failure at any step is reported as the same
 * IOException from Unavailable.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CymeTo.Core;

namespace CymeTo.Service;

internal sealed class NativeProtectedAbi : INativeProtectedAbi
{
    /// <summary>
    /// Holds the open DLL stream and each loaded instance for the rest of the process; no shown
    /// code removes entries.
    /// </summary>
    private static readonly List<object> ProcessLifetimeModules = [];
    /// <summary>
    /// Strict encoder: throws on invalid UTF-16 or UTF-8 instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly Invoke invoke;
    private readonly Free free;
    private readonly Copy copy;
    private readonly CreateCall create;
    private readonly StartCall start;
    private readonly TextCall control;
    private readonly EndpointCall bootstrap;
    private readonly TimedCall close;
    private readonly TimedCall stop;
    private readonly RunningCall running;
    private readonly Func<string, nint> exports;
    private readonly RunCall runCore;

    /// <summary>
    /// Each delegate type matches one Cdecl export; nint arguments are pointers to zero-terminated
    /// UTF-8 buffers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint Invoke(nint request);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Free(nint response);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint Copy(nint text, long length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate ulong CreateCall(ulong host, ref NativePhysicalCallbacks callbacks);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int StartCall(ulong handle, nint envelope, nint token, nint installation);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint TextCall(ulong handle, nint text);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint EndpointCall(ulong handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int TimedCall(ulong handle, long milliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int RunningCall(ulong handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int RunCall(ulong handle, nint text);

    internal NativeProtectedAbi(Func<string, nint> exports)
    {
        this.exports = exports;
        // All eleven exports are bound up front, so a missing one fails construction rather than a
        // later call.
        invoke = Export<Invoke>("CGoInvoke");
        free = Export<Free>("CGoFree");
        copy = Export<Copy>("CGoProtectedCopyResolverText");
        create = Export<CreateCall>("CGoProtectedCreate");
        start = Export<StartCall>("CGoProtectedStart");
        control = Export<TextCall>("CGoProtectedControl");
        runCore = Export<RunCall>("CGoProtectedRunCore");
        bootstrap = Export<EndpointCall>("CGoProtectedOpenBootstrap");
        close = Export<TimedCall>("CGoProtectedCloseCore");
        stop = Export<TimedCall>("CGoProtectedStop");
        running = Export<RunningCall>("CGoProtectedRunning");
        // Version handshake: the reply must be parsed, carry success true and an empty error, and
        // report exactly the expected version, or construction throws.
        using var request = new Input("{\"apiVersion\":3,\"method\":\"xrayVersion\"}", 4096);
        var data = NativeRoutingPolicy.Parse(Utf8.GetBytes(Response(invoke(request.Pointer), 4096)));
        NativeRoutingPolicy.Keys(data, ["success", "data", "error"]);
        var payload = NativeRoutingPolicy.Object(data["data"]);
        NativeRoutingPolicy.Keys(payload, ["version"]);
        if (data["success"]?.GetValue<bool>() != true || NativeRoutingPolicy.Text(data["error"]) != "" || NativeRoutingPolicy.Text(payload["version"]) != "26.9.30") throw Unavailable();
    }

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryExW(string path, nint file, uint flags);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    private T Export<T>(string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(exports(name));

    internal static NativeProtectedAbi LoadRelease()
    {
        if (!OperatingSystem.IsWindows()) throw Unavailable();
        // The pinned hash is chosen per process architecture; an architecture without one fails
        // here.
        var expected = NativeCarrierBuild.PinnedDll(RuntimeInformation.ProcessArchitecture) ?? throw Unavailable();
        var bin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CymeTo VPN", "Core");
        var path = Path.Combine(bin, "cymeto-native.dll");
        NativeProtectedFiles.RequireProtectedDirectory(bin);
        NativeProtectedFiles.RequireProtectedFile(path);
        // Opened with FileShare.Read and kept open on success, so other handles cannot open the
        // file for writing while it is hashed, loaded and used.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Rejects reparse points, sizes outside 256 bytes to 256 MiB, and any hash mismatch;
            // hex comparison ignores case.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || stream.Length is < 256 or > 268_435_456 || !Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw Unavailable();
            stream.Position = 0;
            // Hashing left the stream at its end, so it is rewound first; only the first 64 KiB or
            // less is read for the header check.
            var header = new byte[Math.Min(stream.Length, 65536)];
            stream.ReadExactly(header);
            if (!PeMatches(header, RuntimeInformation.ProcessArchitecture)) throw Unavailable();
            foreach (var name in new[] { "geoip.dat", "geosite.dat" }) NativeProtectedFiles.RequireProtectedFile(Path.Combine(bin, name));
            // Points the library's asset lookup at the checked folder that holds geoip.dat and
            // geosite.dat.
            Environment.SetEnvironmentVariable("XRAY_LOCATION_ASSET", bin);
            // LOAD_LIBRARY_SEARCH_SYSTEM32 plus LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR limit dependency
            // lookup to System32 and the DLL's own folder.
            const uint allowedDependencySearch = 0x00000800 | 0x00000100;
            var module = LoadLibraryExW(path, 0, allowedDependencySearch);
            if (module == 0) throw Unavailable();
            lock (ProcessLifetimeModules) ProcessLifetimeModules.Add(stream);
            // The resolver lambda turns a missing export into Unavailable, which the constructor's
            // Export calls rely on.
            var loaded = new NativeProtectedAbi(name => { var pointer = GetProcAddress(module, name); return pointer == 0 ? throw Unavailable() : pointer; });
            lock (ProcessLifetimeModules) ProcessLifetimeModules.Add(loaded);
            return loaded;
        }
        catch
        {
            if (!ProcessLifetimeModules.Contains(stream)) stream.Dispose();
            throw Unavailable();
        }
    }

    internal static bool PeMatches(ReadOnlySpan<byte> bytes, Architecture architecture)
    {
        // Reads the PE offset from bytes 60–63 of the DOS header.
        if (bytes.Length < 64 || bytes[0] != 'M' || bytes[1] != 'Z') return false;
        var offset = BitConverter.ToInt32(bytes[60..]);
        // offset must leave 26 bytes so the magic read at offset+24 stays inside the span; e.g. a
        // 200-byte header allows offset up to 174.
        if (offset < 64 || offset > bytes.Length - 26 || !bytes.Slice(offset, 4).SequenceEqual("PE\0\0"u8)) return false;
        var machine = BitConverter.ToUInt16(bytes[(offset + 4)..]);
        var characteristics = BitConverter.ToUInt16(bytes[(offset + 22)..]);
        var magic = BitConverter.ToUInt16(bytes[(offset + 24)..]);
        // Requires the DLL characteristics bit, then machine and optional-header magic per
        // architecture: x64 0x8664/PE32+, Arm64 0xaa64/PE32+, x86 0x14c/PE32; any other
        // architecture returns false.
        return (characteristics & 0x2000) != 0 && (architecture == Architecture.X64 ? machine == 0x8664 && magic == 0x20b : architecture == Architecture.Arm64 ? machine == 0xaa64 && magic == 0x20b : architecture == Architecture.X86 && machine == 0x14c && magic == 0x10b);
    }

    internal static IOException Unavailable() => new("native.library-unavailable");

    /// <summary>
    /// Rejects null, empty, embedded NUL, unencodable text and more than maximum bytes; the limit
    /// counts UTF-8 bytes, so "é" uses two.
    /// </summary>
    internal static byte[] Text(string text, int maximum)
    {
        if (string.IsNullOrEmpty(text) || text.Contains('\0')) throw Unavailable();
        try { var bytes = Utf8.GetBytes(text); return bytes.Length > maximum ? throw Unavailable() : bytes; }
        catch (EncoderFallbackException) { throw Unavailable(); }
    }

    /// <summary>
    /// Scans indices 0 through maximum, so a reply of up to maximum bytes plus its terminator is
    /// accepted; no terminator in range, an empty reply or invalid UTF-8 throws.
    /// </summary>
    internal static string ReadText(nint pointer, int maximum)
    {
        if (pointer == 0) throw Unavailable();
        var bytes = new List<byte>();
        for (var i = 0; i <= maximum; i++)
        {
            var value = Marshal.ReadByte(pointer, i);
            if (value == 0)
            {
                if (bytes.Count == 0) throw Unavailable();
                try { return Utf8.GetString([.. bytes]); }
                catch (DecoderFallbackException) { throw Unavailable(); }
            }
            bytes.Add(value);
        }
        throw Unavailable();
    }

    /// <summary>
    /// The reply is freed through the library even when reading it throws; KeepAlive keeps the
    /// export resolver reachable until after the free.
    /// </summary>
    private string Response(nint pointer, int maximum)
    {
        try { return ReadText(pointer, maximum); }
        finally { if (pointer != 0) free(pointer); GC.KeepAlive(exports); }
    }

    private static ulong Handle(ulong value) => value == 0 ? throw Unavailable() : value;

    /// <summary>
    /// Timeouts must be 1 to 60,000 milliseconds.
    /// </summary>
    private static long Time(long value) => value is < 1 or > 60_000 ? throw Unavailable() : value;

    /// <summary>
    /// The host value also goes through Handle, so zero is rejected.
    /// </summary>
    public ulong Create(ulong host, ref NativePhysicalCallbacks callbacks) => create(Handle(host), ref callbacks);
    public int Start(ulong handle, string envelope, string token, string installation)
    {
        // Byte limits: envelope 64 KiB, token 2,048, installation 128; all three buffers live
        // until Start returns.
        using var envelopePointer = new Input(envelope, 65_536);
        using var tokenPointer = new Input(token, 2_048);
        using var installationPointer = new Input(installation, 128);
        return start(Handle(handle), envelopePointer.Pointer, tokenPointer.Pointer, installationPointer.Pointer);
    }
    public string Control(ulong handle, string text)
    {
        using var request = new Input(text, 2_048);
        return Response(control(Handle(handle), request.Pointer), 4_096);
    }
    /// <summary>
    /// The bootstrap reply may be at most 128 bytes.
    /// </summary>
    public string OpenBootstrap(ulong handle) => Response(bootstrap(Handle(handle)), 128);
    public int RunCore(ulong handle, string text)
    {
        using var request = new Input(text, 16_777_216);
        return runCore(Handle(handle), request.Pointer);
    }
    public int CloseCore(ulong handle, long milliseconds) => close(Handle(handle), Time(milliseconds));
    public int Running(ulong handle) => running(Handle(handle));
    public int Stop(ulong handle, long milliseconds) => stop(Handle(handle), Time(milliseconds));

    public nint CopyResolverText(byte[] text)
    {
        // Accepts 1 to 4,096 bytes with no NUL; decoding only checks UTF-8 validity and the result
        // is discarded.
        if (text.Length is < 1 or > 4096 || text.Contains((byte)0)) throw Unavailable();
        try { Utf8.GetString(text); }
        catch (DecoderFallbackException) { throw Unavailable(); }
        using var request = new Input(text);
        var pointer = copy(request.Pointer, text.Length);
        // The returned pointer is handed to the caller unread and is not freed here.
        return pointer == 0 ? throw Unavailable() : pointer;
    }

    /// <summary>
    /// Returns fixed text so logging the object shows no delegates or pointers.
    /// </summary>
    public override string ToString() => "NativeProtectedAbi(redacted)";

    /// <summary>
    /// Owns one unmanaged copy of text plus a zero terminator, sized length + 1.
    /// </summary>
    private sealed class Input : IDisposable
    {
        private readonly int size;
        internal nint Pointer { get; }
        internal Input(string text, int maximum) : this(Text(text, maximum)) { }
        internal Input(byte[] text)
        {
            size = text.Length + 1;
            Pointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(text, 0, Pointer, text.Length);
            Marshal.WriteByte(Pointer, text.Length, 0);
        }
        public void Dispose()
        {
            // Overwrites the whole buffer with zeros before freeing it, so request text does not
            // stay in freed memory.
            for (var i = 0; i < size; i++) Marshal.WriteByte(Pointer, i, 0);
            Marshal.FreeHGlobal(Pointer);
        }
    }
}
