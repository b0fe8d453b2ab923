namespace CymeTo.Core;
public static class ServiceBinaryPath {
    // SCM returns the command line exactly as stored. Rejecting non-Core
    // trailing arguments prevents a quoted-executable prefix match from accepting
    // an arbitrary worker command as the trusted elevated service.
    public static bool Matches(string? actualCommand,string expectedExecutable)=>!string.IsNullOrWhiteSpace(expectedExecutable) && !expectedExecutable.Any(c=>c is '"' || char.IsControl(c)) && string.Equals(actualCommand,'"'+expectedExecutable+'"',StringComparison.OrdinalIgnoreCase);
}
