using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using CymeTo.Core;

namespace CymeTo.Platform;

/// <summary>Reads the GUI's token for ElevatedLaunch: an individual account that is not running elevated.</summary>
public static class ProcessElevation
{
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);
    const int TokenElevationType = 18;

    public static bool CanRun(WindowsIdentity identity)
    {
        // The same account shape Setup accepts for --owner, so the GUI never runs as a user it could not install for.
        bool individual = !identity.IsGuest &&
            identity.User?.Value is { } sid && Regex.IsMatch(sid, @"^S-1-(5-21|12-1)-[0-9-]+$");
        bool administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        int? elevation = GetTokenInformation(identity.Token, TokenElevationType, out var type, sizeof(int), out _) ? type : null;
        return ElevatedLaunch.CanRun(individual, administrator, elevation);
    }
}
