namespace CymeTo.Core;

public static class DesktopClosePolicy
{
    /// <summary>An exit request (or ephemeral state) exits; otherwise closing hides to the tray, or minimizes without one.</summary>
    public static DesktopCloseAction Decide(bool exitRequested, bool trayAvailable) =>
        exitRequested ? DesktopCloseAction.Exit : trayAvailable ? DesktopCloseAction.HideToTray : DesktopCloseAction.Minimize;
}
