/*
 * Keeps a revision floor that only rises, in an append-only file of fixed-size records, each
 * chained by sequence and guarded by a hash. Every Read and Raise revalidates the whole file under
 * one lock. Any bad record makes Read return -1 and Raise return false.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace CymeTo.Service;

internal sealed class NativeRevisionFloor : INativeRevisionFloor,IDisposable
{
    /// <summary>
    /// 1048576 bytes holds 18724 whole 56-byte records.
    /// </summary>
    private const int RecordSize=56,MaximumBytes=1048576;
    private readonly FileStream file;
    private bool disposed;
    private readonly object sync=new();
    internal NativeRevisionFloor(FileStream provisionedFile){file=provisionedFile;}
    /// <summary>
    /// Windows only. The state directory and the file must pass the protection checks, and reparse
    /// points are refused. FileShare.Read keeps other writers out, and WriteThrough writes straight
    /// to disk. The handle is closed if validation fails.
    /// </summary>
    internal static NativeRevisionFloor OpenExisting(string stateDirectory)
    {
        if(!OperatingSystem.IsWindows())throw NativeProtectedAbi.Unavailable();
        string path=Path.Combine(stateDirectory,"protected-revision.bin");
        NativeProtectedFiles.RequireProtectedDirectory(stateDirectory);
        if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw NativeProtectedAbi.Unavailable();
        var opened=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,
            FileShare.Read,4096,FileOptions.WriteThrough);
        try
        {
            NativeProtectedFiles.RequireProtectedFile(path);
            var floor=new NativeRevisionFloor(opened);
            if(floor.Read()<0)throw NativeProtectedAbi.Unavailable();
            return floor;
        }
        catch{opened.Dispose();throw;}
    }
    /// <summary>
    /// Layout: magic in bytes 0–7, then the sequence and the revision in little-endian. Bytes 24–55
    /// hold the SHA-256 of bytes 0–23. For example, Record(3,10) puts 3 at offset 8 and 10 at
    /// offset 16.
    /// </summary>
    internal static byte[] Record(long sequence,long revision)
    {
        if(sequence<1||revision<0)throw NativeProtectedAbi.Unavailable();
        byte[] record=new byte[RecordSize];
        "SVFLOOR1"u8.CopyTo(record);
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(8),sequence);
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(16),revision);
        SHA256.HashData(record.AsSpan(0,24)).CopyTo(record,24);
        return record;
    }
    private (long Sequence,long Revision) ReadLocked()
    {
        // The file must be non-empty, a whole number of records and at most 1 MiB.
        if(disposed||file.Length<RecordSize||file.Length>MaximumBytes||
            file.Length%RecordSize!=0)throw NativeProtectedAbi.Unavailable();
        file.Position=0;
        byte[] record=new byte[RecordSize];
        long count=0,previous=-1;while(file.Position<file.Length)
        {
            file.ReadExactly(record);
            long sequence=BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(8));
            long revision=BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(16));
            // Sequences must run 1, 2, 3 in order, and each revision must be higher than the one
            // before. The hash check takes fixed time.
            if (!record.AsSpan(0, 8).SequenceEqual("SVFLOOR1"u8) || sequence != count + 1
            || revision < 0 || (count != 0 && revision <= previous)
            || !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(record.AsSpan(0, 24)), record.AsSpan(24)))
                throw NativeProtectedAbi.Unavailable();
            // Returns the last sequence and revision, the current floor.
            count=sequence;previous=revision;
        }return (count,previous);
    }
    public long Read(){lock(sync){
            try { return ReadLocked().Revision; }
            catch { return -1; }}}
    /// <summary>
    /// A revision at or below the floor returns true and writes nothing. For example, with floor
    /// 10, Raise(7) appends nothing, while Raise(12) appends record count+1.
    /// </summary>
    public bool Raise(long revision){lock(sync){try
        {
            if(revision<1)return false;
            (long count,long current)=ReadLocked();
            if(revision>current)
            {
                // Refuses to append once one more record would exceed MaximumBytes.
                if(file.Length>MaximumBytes-RecordSize)return false;
                file.Position=file.Length;
                file.Write(Record(count+1,revision));
            }
            // Flush(true) asks the OS to commit to disk before reporting success.
            file.Flush(true);return true;
        }catch{return false;}}}
    /// <summary>
    /// After Dispose, ReadLocked throws on disposed, so Read returns -1 and Raise returns false.
    /// </summary>
    public void Dispose(){lock(sync){if(disposed)return;disposed=true;file.Dispose();}}
    public override string ToString()=>"NativeRevisionFloor(redacted)";
}
