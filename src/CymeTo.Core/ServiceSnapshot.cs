/*
 * Decodes a little-endian service status buffer into six 32-bit fields and formats them as one
 * diagnostic line. Parse checks the length before reading, and Diagnostic maps the state number to
 * a name through StateName.
 */
using System.Buffers.Binary;
using System.IO;

namespace CymeTo.Core;

public sealed record ServiceSnapshot(uint State, uint ExitCode,
    uint SpecificExitCode, uint Checkpoint, uint WaitHint, uint ProcessId)
{
    /// <summary>
    /// Reads offsets 4, 12, 16, 20, 24 and 28. The words at 0, 8 and 32 are skipped, but the check
    /// still demands all 36 bytes.
    /// </summary>
    public static ServiceSnapshot Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 36) throw new IOException("service.status-truncated");
        return new(BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[20..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[28..]));
    }

    /// <summary>
    /// Example: state 4, exit 1066 and specific 5 give "state=Running; windows-exit=0x0000042A;
    /// service-exit=0x00000005; …". For other exit codes the service-exit part is left out.
    /// </summary>
    public string Diagnostic => "service.scm; state=" + StateName(State) +
        $"; windows-exit=0x{ExitCode:X8}" +
        (ExitCode == 1066 ? $"; service-exit=0x{SpecificExitCode:X8}" : "") +
        $"; checkpoint={Checkpoint}; wait-hint-ms={WaitHint}";

    /// <summary>
    /// Values outside 1–7 become Unknown(n), so formatting never throws.
    /// </summary>
    private static string StateName(uint state) => state switch
    {
        1 => "Stopped",
        2 => "StartPending",
        3 => "StopPending",
        4 => "Running",
        5 => "ContinuePending",
        6 => "PausePending",
        7 => "Paused",
        _ => $"Unknown({state})"
    };
}
