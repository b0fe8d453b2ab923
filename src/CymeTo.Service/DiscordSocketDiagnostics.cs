/*
 * Lists the TCP and UDP sockets owned by running Discord processes, using the IP Helper owner-PID
 * tables. Snapshot gathers PIDs by process name, then for each of four tables calls Rows, which
 * sizes and fills an unmanaged buffer, and Parse, which decodes the raw bytes into tuples.
 * Snapshot keeps only rows whose PID is in its set. The lines built are held in static fields
 * guarded by one lock, so callers within the ten-second window share one result.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CymeTo.Service;

internal static class DiscordSocketDiagnostics
{
    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedUdpTable")]
    private static extern uint GetExtendedUdpTable(nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
    private static extern uint GetExtendedTcpTable(nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);

    /// <summary>
    /// Sync guards next and cached; next is the earliest moment a new snapshot will be taken.
    /// </summary>
    private static readonly object Sync = new();
    private static DateTime next;
    private static string[] cached = Array.Empty<string>();

    /// <summary>
    /// Unsorted results; the table classes select the owner-PID layouts that Parse decodes.
    /// </summary>
    private static uint Read(nint ptr, ref uint length, bool tcp, uint family)
        => tcp ? GetExtendedTcpTable(ptr, ref length, false, family, 5, 0) : GetExtendedUdpTable(ptr, ref length, false, family, 1, 0);

    /// <summary>
    /// Sockets owned by Discord processes, from the owner-PID TCP and UDP tables of both families:
    /// one summary line, then detail lines keyed "discord.socket family/protocol pid=". Cached
    /// for ten seconds.
    /// </summary>
    internal static string[] Snapshot()
    {
        lock (Sync)
        {
            if (DateTime.UtcNow < next) return cached;
            // The deadline is set before the query runs, so an unavailable result is also served
            // from the cache for ten seconds.
            next = DateTime.UtcNow.AddSeconds(10);
            var pids = new HashSet<int>();
            foreach (var name in new[] { "Discord", "DiscordPTB", "DiscordCanary" })
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                    using (process) pids.Add(process.Id);
            var lines = new List<string>();
            var counts = new List<string>();
            try
            {
                // 2 and 23 are the Winsock values for IPv4 and IPv6; for example (true, 23u) is
                // labelled tcp6.
                foreach (var (tcp, family) in new[] { (true, 2u), (true, 23u), (false, 2u), (false, 23u) })
                {
                    var label = (tcp ? "tcp" : "udp") + (family == 2 ? "4" : "6");
                    // With no Discord process running the set is empty, so every count is zero and
                    // no detail lines follow.
                    var rows = Rows(tcp, family).Where(row => pids.Contains(row.Pid)).ToArray();
                    counts.Add($"{label}={rows.Length}");
                    // Detail lines are capped per table; ObserveRuntime samples them further.
                    foreach (var row in rows.Take(8))
                        lines.Add($"discord.socket {label} pid={row.Pid}; local-port={row.LocalPort}" +
                            (tcp ? $"; remote={row.Remote}; state={row.State}" : ""));
                }
                // The summary goes first only after all four tables succeed, e.g. "discord.sockets
                // processes=2; tcp4=5; tcp6=0; udp4=3; udp6=0".
                lines.Insert(0, $"discord.sockets processes={pids.Count}; {string.Join("; ", counts)}");
            }
            catch (Exception error) when (error is IOException or DllNotFoundException or EntryPointNotFoundException)
            {
                // A failure in any table discards the detail lines already built for earlier
                // tables.
                lines = ["discord.sockets unavailable type=" + error.GetType().Name];
            }
            return cached = [.. lines];
        }
    }

    private static IEnumerable<(int Pid, int LocalPort, string Remote, string State)> Rows(bool tcp, uint family)
    {
        uint size = 0;
        // A null buffer with size 0 asks only for the needed size, which comes back in size.
        var status = Read(0, ref size, tcp, family);
        // The table can grow between the probe and the read; a second 122 leaves the new size in
        // size and the loop retries with a larger buffer, freeing the old one in finally.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // 122 is ERROR_INSUFFICIENT_BUFFER, the answer to the size probe; 4 MiB bounds the table.
            if (status != 122 || size < 4 || size > 4194304u) throw new IOException("discord.sockets-query");
            // Kept to reject a reported size larger than what was allocated.
            var reserved = size;
            var table = Marshal.AllocHGlobal((int)reserved);
            try
            {
                status = Read(table, ref size, tcp, family);
                if (status == 122) continue;
                if (status != 0 || size > reserved) throw new IOException("discord.sockets-query");
                // The rows are copied into managed memory and parsed eagerly, so nothing reads the
                // buffer after finally frees it.
                var bytes = new byte[size];
                Marshal.Copy(table, bytes, 0, bytes.Length);
                return Parse(bytes, tcp, family);
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        throw new IOException("discord.sockets-query");
    }

    /// <summary>
    /// MIB_TCPROW_OWNER_PID (24 bytes), MIB_TCP6ROW_OWNER_PID (56), MIB_UDPROW_OWNER_PID (12) and
    /// MIB_UDP6ROW_OWNER_PID (28) follow a 4-byte count; ports sit in network order in a DWORD.
    /// </summary>
    private static List<(int Pid, int LocalPort, string Remote, string State)> Parse(byte[] bytes, bool tcp, uint family)
    {
        var v4 = family == 2;
        var size = tcp ? v4 ? 24 : 56 : v4 ? 12 : 28;
        var count = BitConverter.ToInt32(bytes, 0);
        // The check is done in long so a large count cannot overflow before being compared with
        // the buffer length.
        if (count < 0 || 4L + (long)count * size > bytes.Length) throw new IOException("discord.sockets-query");
        var rows = new List<(int, int, string, string)>();
        for (var index = 0; index < count; index++)
        {
            var row = bytes.AsSpan(4 + index * size, size);
            // The port's high byte comes first: bytes 0x01 0xBB give 443.
            static int Port(ReadOnlySpan<byte> value) => value[0] << 8 | value[1];
            if (!tcp)
                rows.Add((BitConverter.ToInt32(row[(v4 ? 8 : 24)..]), Port(row[(v4 ? 4 : 20)..]), "", ""));
            else if (v4)
                rows.Add((BitConverter.ToInt32(row[20..]), Port(row[8..]),
                    $"{new System.Net.IPAddress(row.Slice(12, 4))}:{Port(row[16..])}", State(BitConverter.ToInt32(row))));
            else
                rows.Add((BitConverter.ToInt32(row[52..]), Port(row[20..]),
                    $"[{new System.Net.IPAddress(row.Slice(24, 16))}]:{Port(row[44..])}", State(BitConverter.ToInt32(row[48..]))));
        }
        return rows;
    }

    /// <summary>
    /// Values outside 1 to 12 come out as "state-N".
    /// </summary>
    private static string State(int value) => value switch
    {
        1 => "closed", 2 => "listen", 3 => "syn-sent", 4 => "syn-received", 5 => "established", 6 => "fin-wait-1",
        7 => "fin-wait-2", 8 => "close-wait", 9 => "closing", 10 => "last-ack", 11 => "time-wait", 12 => "delete-tcb",
        _ => "state-" + value
    };
}
