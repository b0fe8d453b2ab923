/*
 * Writes and reads a small installer diagnostic log made only of whitelisted one-line records, and
 * labels a log by whether it belongs to the current launch. Every record passes IsSafe, a
 * 240-character cap plus an anchored regex, both when written and when read back, so free text
 * never reaches the file or its readers. Begin builds the operation record that DescribeScope
 * later searches for to date the trace.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CymeTo.Core;

public static class InstallerTrace
{
    public const string FileName = "setup-diagnostic.log";
    public const int MaxBytes = 8192;
    /// <summary>
    /// \A and \z force the whole record to match one of five shapes. The status field is limited to
    /// 0–6, and the hex and timestamp fields have fixed widths.
    /// </summary>
    static readonly Regex Safe = new(@"\A(?:driver\.trust; status=[0-6]; kind=(?:Authenticode|Catalog|None|Unknown); bytes=pinned|installer\.failure; stage=[A-Za-z]+; error=[A-Za-z0-9]+; hresult=0x[0-9A-F]{8}|installer\.result; stage=[A-Za-z]+; outcome=(?:pending|complete)|installer\.child; stage=[A-Za-z]+; exit=0x[0-9A-F]{8}|installer\.operation; id=[0-9a-f]{16}; operation=(?:install|start); version=[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,5}(?:-[A-Za-z0-9.]{1,40})?; started=[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z)\z");

    public static string Begin(string operation, string version, DateTimeOffset at, string id)
    {
        var record = $"installer.operation; id={id}; operation={operation}; version={version}; " +
            $"started={at.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}";
        // Throws when the id or version breaks the pattern, for example an id that is not 16
        // lowercase hex digits.
        return IsSafe(record) ? record : throw new ArgumentException("installer.trace-context");
    }

    public static string DescribeScope(string text, DateTimeOffset? launched = null)
    {
        var operation = text.Split('\n').FirstOrDefault(line =>
            line.StartsWith("installer.operation;", StringComparison.Ordinal) && IsSafe(line));
        DateTimeOffset started = default;
        // Splitting with a count of 2 keeps everything after the first "started=", which the regex
        // guarantees is a UTC timestamp ending the line.
        var parsed = operation is not null && DateTimeOffset.TryParse(
            operation.Split("started=", 2)[1], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out started);
        // The trace counts as current only if the recorded start lies between one second before
        // launch and one second after now. For a launch at 10:00:05, a start of 10:00:04 passes
        // but 10:00:03 does not.
        var current = parsed && launched is not null &&
            started >= launched.Value.AddSeconds(-1) &&
            started <= DateTimeOffset.UtcNow.AddSeconds(1);
        // Without a launch time, a found operation record is only ever labelled
        // last-recorded-operation.
        var scope = current ? "current-operation" : operation is null ? "historical-unidentified" : "last-recorded-operation";
        return $"installer.trace; scope={scope}; not-current-exit-result\n{text}";
    }

    public static string DescribeOperation(string text, DateTimeOffset launched, bool startOnly) =>
        startOnly
            ? "installer.trace; scope=start-only; persisted=false; previous-trace=historical; use-current-exit-result"
            : DescribeScope(text, launched);

    public static void Write(string path, IEnumerable<string> records)
    {
        // Unsafe records are dropped silently, and only the last 32 are kept before the size
        // check.
        var text = string.Join("\n", records.Where(IsSafe).TakeLast(32));
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
            throw new InvalidDataException("installer.trace-too-large");
        // Writes UTF-8 without a byte-order mark.
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    public static bool IsSafe(string record) => record.Length <= 240 && Safe.IsMatch(record);

    public static string Read(string path)
    {
        // A missing file or folder yields an empty string. Other I/O or access errors return a
        // marker record instead of throwing.
        try
        {
            // FileShare.ReadWrite allows reading while another process still has the log open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length > MaxBytes) return "installer.trace; state=too-large";
            // The buffer is one byte larger than MaxBytes, so a file that grew after the Length
            // check is still caught as oversized.
            var bytes = new byte[MaxBytes + 1];
            int count = 0;
            while (count < bytes.Length)
            {
                var read = stream.Read(bytes, count, bytes.Length - count);
                if (read == 0) break;
                count += read;
            }
            if (count > MaxBytes) return "installer.trace; state=too-large";
            var text = Encoding.UTF8.GetString(bytes, 0, count);
            // Read-back lines are filtered again, so a hand-edited file still yields at most 32
            // whitelisted records.
            return string.Join("\n", text.Split('\n').Where(IsSafe).TakeLast(32));
        }
        catch (FileNotFoundException) { return ""; }
        catch (DirectoryNotFoundException) { return ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "installer.trace; state=unavailable"; }
    }
}
