/*
 * Hosts the managed side of a native component: six delegates become function pointers that native
 * code calls back into. Each numbered callback is checked against a random HostId and counted in
 * calls under sync. It is wrapped in CheckCurrent, which compares a fresh capture's epoch with the
 * stored snapshot. Cancel marks the host closing and trips the token. Join waits for counted calls
 * and the one-second watcher, and Dispose succeeds only after both.
 */
namespace CymeTo.Service;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed class NativeProtectedHost : INativeProtectedHost, IDisposable
{
    private readonly INativeProtectedAbi abi;
    private readonly INativeRevisionFloor floor;
    private readonly Func<NativePhysicalSnapshot> current;
    private readonly Action<long> bindBorrowed;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> resolve;
    private readonly CancellationTokenSource cancelled = new();
    private readonly object sync = new();
    private readonly Task? watcher;
    /// <summary>
    /// Delegates live in fields so they stay reachable as long as the host does, which keeps the
    /// pointers in Callbacks valid.
    /// </summary>
    private readonly NativeBind bindCallback;
    private readonly NativeResolve resolveCallback;
    private readonly NativeCancel cancelCallback;
    private readonly NativeWait waitCallback;
    private readonly NativeMinimum minimumCallback;
    private readonly NativeSave saveCallback;
    private int calls;
    private bool closing;
    private bool disposed;

    public ulong HostId { get; }
    public NativePhysicalSnapshot Snapshot { get; }
    public NativePhysicalCallbacks Callbacks { get; }

    internal NativeProtectedHost(INativeProtectedAbi abi,
        INativeRevisionFloor floor, NativePhysicalSnapshot snapshot,
        Func<NativePhysicalSnapshot>? current = null,
        Action<long>? bindBorrowed = null,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null,
        bool monitor = true)
    {
        this.abi = abi;
        this.floor = floor;
        Snapshot = snapshot;
        this.current = current ?? NativePhysicalSnapshot.Capture;
        this.bindBorrowed = bindBorrowed ?? BindBorrowed;
        this.resolve = resolve ?? ((name, ct) => NativePhysicalDns.Resolve(name,
            Snapshot.DnsServers,
            socket => Snapshot.Bind(socket, true),
            CheckCurrent,
            ct));
        // Zero is rerolled, so no host ever has id zero.
        do
        {
            HostId = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        } while (HostId == 0);

        bindCallback = Bind;
        resolveCallback = Resolve;
        // Cancel and Wait bypass Callback, so they still act while the host is closing. Ids from
        // another host are ignored, or answered with 0.
        cancelCallback = id =>
        {
            if (id == HostId)
            {
                Cancel();
            }
        };
        waitCallback = (id, ms) => id == HostId && Join(ms) ? 1 : 0;
        // Refusals are -1 for Minimum and 0 for Save, which also refuses revisions below one.
        minimumCallback = id => Callback<long>(id, -1,
            () => floor.Read(), true);
        saveCallback = (id, revision) =>
            Callback<int>(id, 0, () => revision >= 1 && floor.Raise(revision)
                ? 1 : 0, true);
        Callbacks = new NativePhysicalCallbacks
        {
            Bind = Marshal.GetFunctionPointerForDelegate(bindCallback),
            Resolve = Marshal.GetFunctionPointerForDelegate(resolveCallback),
            Cancel = Marshal.GetFunctionPointerForDelegate(cancelCallback),
            Wait = Marshal.GetFunctionPointerForDelegate(waitCallback),
            Minimum = Marshal.GetFunctionPointerForDelegate(minimumCallback),
            Save = Marshal.GetFunctionPointerForDelegate(saveCallback),
        };
        if (monitor)
        {
            // Any exit from the loop, whether an epoch mismatch or cancellation ending the timer
            // wait, reaches the catch and calls Cancel again, which is harmless.
            watcher = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                try
                {
                    while (await timer.WaitForNextTickAsync(cancelled.Token))
                    {
                        CheckCurrent();
                    }
                }
                catch { Cancel(); }
            });
        }
    }

    public void CheckCurrent()
    {
        cancelled.Token.ThrowIfCancellationRequested();
        // Kernel and service have separate tables with no durable generation;
        // replacing a WLAN with the same index/addresses can be invisible to us.
        if (current().Epoch != Snapshot.Epoch)
        {
            // Cancelling before throwing makes every later callback refuse, not only this one.
            Cancel();
            throw NativeProtectedAbi.Unavailable();
        }
        cancelled.Token.ThrowIfCancellationRequested();
    }

    private T Callback<T>(ulong id, T refusal, Func<T> operation,
        bool checkAfter = true)
    {
        // A raw safe handle is borrowed by native ABI only for this callback.
        // An unmapped address faults, and Cancel/Join cannot close it under us.
        lock (sync)
        {
            // New calls are refused once closing, but calls already counted run to the end, and
            // Join waits on this count.
            if (id != HostId || closing || disposed)
            {
                return refusal;
            }
            ++calls;
        }
        // Any exception, including Unavailable from CheckCurrent, becomes the refusal value, so
        // nothing reaches native code.
        try
        {
            CheckCurrent();
            var result = operation();
            if (checkAfter)
            {
                CheckCurrent();
            }
            return result;
        }
        catch { return refusal; }
        finally
        {
            // Always decrementing and pulsing wakes a waiting Join to recheck calls.
            lock (sync)
            {
                --calls;
                Monitor.PulseAll(sync);
            }
        }
    }

    private int Bind(ulong id, long socket) => Callback(id, 0, () =>
    {
        // In a 32-bit process the handle must fit in 32 bits.
        if (socket < 0 || IntPtr.Size == 4 && socket > uint.MaxValue)
        {
            throw NativeProtectedAbi.Unavailable();
        }
        // Native owns socket/protocol selection; borrow OS state synchronously.
        bindBorrowed(socket);
        return 1;
    });

    private void BindBorrowed(long socket)
    {
        if (!OperatingSystem.IsWindows() || socket < 0 ||
            IntPtr.Size == 4 && socket > uint.MaxValue)
        {
            throw NativeProtectedAbi.Unavailable();
        }
        // Native owns/closes the handle; never close it here or in service.
        using var handle = new SafeSocketHandle((nint)socket, false);
        // Because the handle does not own the socket, disposing both here leaves the native socket
        // open.
        using var borrowed = new Socket(handle);
        Snapshot.Bind(borrowed, false);
    }

    private nint Resolve(ulong id, nint name) => Callback(id, 0, () =>
    {
        var hostname = NativeProtectedAbi.ReadText(name, 253);
        if (!NativePhysicalDns.ValidName(hostname))
        {
            throw NativeProtectedAbi.Unavailable();
        }
        var addresses = resolve(hostname, cancelled.Token).GetAwaiter().GetResult();
        // Results must be one to sixteen distinct public addresses. For example, two copies of one
        // address fail the Distinct count and return 0.
        if (addresses.Length is < 1 or > 16 ||
            addresses.Distinct().Count() != addresses.Length ||
            addresses.Any(a => !NativePhysicalDns.Public(a)))
        {
            throw NativeProtectedAbi.Unavailable();
        }
        // The epoch is checked here before the copy, which is why this callback passes false for
        // checkAfter.
        CheckCurrent();
        return abi.CopyResolverText(JsonSerializer.SerializeToUtf8Bytes(
            addresses.Select(a => a.ToString()).ToArray()));
    }, false);

    public void Cancel()
    {
        lock (sync)
        {
            closing = true;
            Monitor.PulseAll(sync);
        }
        try
        {
            // Dispose may already have disposed the source, so a late Cancel ignores that.
            cancelled.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    public bool Join(long milliseconds)
    {
        // Out-of-range waits, and hosts not yet closing, return false at once.
        if (milliseconds is < 1 or > 60_000)
        {
            return false;
        }
        var timer = Stopwatch.StartNew();
        lock (sync)
        {
            if (!closing)
            {
                return false;
            }
            while (calls > 0)
            {
                // One budget covers both waits. With 500 ms and a call ending after 200 ms, about
                // 300 ms remain for the watcher.
                var rest = TimeSpan.FromMilliseconds(milliseconds) - timer.Elapsed;
                if (rest <= TimeSpan.Zero)
                {
                    return false;
                }
                Monitor.Wait(sync, rest);
            }
        }
        var remaining = TimeSpan.FromMilliseconds(milliseconds) - timer.Elapsed;
        return remaining > TimeSpan.Zero &&
            (watcher == null || ((IAsyncResult)watcher).AsyncWaitHandle.WaitOne(remaining));
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            // A second Dispose returns quietly. Otherwise disposal needs Cancel to have run, no
            // counted calls and a finished watcher.
            if (!closing || calls != 0 || watcher is { IsCompleted: false })
            {
                throw NativeProtectedAbi.Unavailable();
            }
            disposed = true;
            cancelled.Dispose();
            (floor as IDisposable)?.Dispose();
        }
    }

    public override string ToString() => "NativeProtectedHost(redacted)";
}
