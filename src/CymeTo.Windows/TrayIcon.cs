using System.Runtime.InteropServices;
using System.Windows;
using Forms = System.Windows.Forms;

namespace CymeTo.Windows;

/// <summary>
/// The notification-area icon: a left click shows the window, a right click opens the app's menu.
/// The shell re-adds it after an Explorer restart (NotifyIcon handles TaskbarCreated).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string className, string? windowName);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool DestroyIcon(nint icon);
    private readonly Forms.NotifyIcon icon;
    private readonly System.Drawing.Icon image;
    private bool disposed;

    public TrayIcon(Window owner, Action show, Action menu)
    {
        // The same blank placeholder as WindowAppearance.WindowIcon, as a 16×16 GDI icon.
        using (var bitmap = new System.Drawing.Bitmap(16, 16))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.Clear(System.Drawing.Color.FromArgb(0x2B, 0x6C, 0xB0));
            var handle = bitmap.GetHicon();
            using (var borrowed = System.Drawing.Icon.FromHandle(handle)) image = (System.Drawing.Icon)borrowed.Clone();
            DestroyIcon(handle);
        }
        icon = new Forms.NotifyIcon { Icon = image, Text = "CymeTo VPN", Visible = true };
        // The menu brings its own popup to the foreground (OpenTrayMenu), so a click elsewhere
        // closes it.
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) show();
            else if (e.Button == Forms.MouseButtons.Right) menu();
        };
    }

    /// <summary>
    /// True when the icon is shown and a taskbar exists to hold it, so hiding the window to the
    /// tray cannot leave it unreachable.
    /// </summary>
    public bool IsAvailable()
    {
        if (disposed) return false;
        return FindWindow("Shell_TrayWnd", null) != 0;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        icon.Visible = false;
        icon.Dispose();
        image.Dispose();
    }
}
