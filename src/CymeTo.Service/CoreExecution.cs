using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CymeTo.Core;

namespace CymeTo.Service;

internal static class CoreExecution
{
    /// <summary>
    /// CreateProcessW errors that mean the core was refused by an execute ACL or by policy:
    /// ACCESS_DENIED, VIRUS_INFECTED, VIRUS_DELETED, INVALID_IMAGE_HASH (code integrity),
    /// ACCESS_DISABLED_NO_SAFER_UI_BY_POLICY, ACCESS_DISABLED_BY_POLICY (AppLocker/SRP) and
    /// SYSTEM_INTEGRITY_POLICY_VIOLATION (WDAC).
    /// </summary>
    internal static bool Denied(int win32Error) => win32Error is 5 or 225 or 226 or 577 or 786 or 1260 or 4551;
}

/// <summary>The core could not be executed; the message is the code that Tunnel and the GUI compare.</summary>
internal sealed class CoreExecutionException(int nativeCode, CoreLaunchStage stage) : IOException("core.execution-denied")
{
    internal int NativeCode { get; } = nativeCode;
    internal CoreLaunchStage Stage { get; } = stage;
    /// <summary>Lower-case stage name for diagnostic lines, e.g. configuration-preflight.</summary>
    internal string StageCode => Regex.Replace(Stage.ToString(), "(?<=[a-z])(?=[A-Z])", "-").ToLowerInvariant();
}

internal static class CoreExecutionEvidence
{
    private static readonly XNamespace Event = "http://schemas.microsoft.com/win/2004/08/events/event";
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    /// <summary>Fields that may be reported per source; every other value (paths, users, hashes) stays out.</summary>
    private static readonly Dictionary<string, string[]> Fields = new()
    {
        ["code-integrity"] = ["Status", "Requested Signing Level", "Validated Signing Level", "PolicyName"],
        ["app-locker"] = ["PolicyName", "RuleId"],
        ["defender"] = ["Threat ID", "Severity Name", "Category Name", "Action Name", "ID"],
    };

    /// <summary>
    /// Turns one event into a redacted row when it names this core executable and was written in
    /// the five minutes before cutoff; any other or malformed event yields null.
    /// </summary>
    internal static string? Summarize(string eventXml, string executable, DateTimeOffset cutoff)
    {
        XElement root;
        try { root = XElement.Parse(eventXml); }
        catch (XmlException) { return null; }
        var system = root.Element(Event + "System");
        var provider = system?.Element(Event + "Provider")?.Attribute("Name")?.Value ?? "";
        var source = provider.Contains("CodeIntegrity", StringComparison.OrdinalIgnoreCase) ? "code-integrity"
            : provider.Contains("AppLocker", StringComparison.OrdinalIgnoreCase) ? "app-locker"
            : provider.Contains("Defender", StringComparison.OrdinalIgnoreCase) ? "defender" : null;
        if (source is null || !int.TryParse(system!.Element(Event + "EventID")?.Value, out var id) ||
            !DateTimeOffset.TryParse(system.Element(Event + "TimeCreated")?.Attribute("SystemTime")?.Value,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var created) ||
            created > cutoff || cutoff - created > Window)
            return null;
        // EventData carries Data elements with a Name; AppLocker puts named elements under UserData.
        var values = root.Descendants(Event + "Data").Where(d => d.Attribute("Name") is not null)
            .Select(d => (Name: d.Attribute("Name")!.Value, d.Value))
            .Concat((root.Element(Event + "UserData")?.Descendants() ?? []).Where(e => !e.HasElements)
                .Select(e => (Name: e.Name.LocalName, e.Value)))
            .ToArray();
        if (!values.Any(v => Names(v.Value, executable))) return null;
        var row = $"core.execution-event; source={source}; event={id}; age-s={(long)(cutoff - created).TotalSeconds}";
        foreach (var field in Fields[source])
            if (values.FirstOrDefault(v => v.Name == field).Value is { } value)
                row += $"; {field.Replace(" ", "-").ToLowerInvariant()}={(Regex.IsMatch(value, @"\A[A-Za-z0-9 ._:{}-]{1,64}\z") ? value.Replace(' ', '_') : "redacted")}";
        return row + "; target=core-executable";
    }

    /// <summary>
    /// Event paths come as device paths, %PROGRAMFILES% forms or Defender "file:_" lists, so a value
    /// names the core when one of its entries ends with the last three components of the
    /// executable path (install folder, Core, xray.exe).
    /// </summary>
    private static bool Names(string value, string executable)
    {
        var parts = executable.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return false;
        var tail = "\\" + string.Join('\\', parts[^3..]);
        return value.Split(';').Select(entry => entry.Trim().Replace('/', '\\'))
            .Select(entry => entry.StartsWith("file:_", StringComparison.OrdinalIgnoreCase) ? entry[6..] : entry)
            .Any(entry => entry.EndsWith(tail, StringComparison.OrdinalIgnoreCase));
    }
}
