using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CymeTo.Windows;

/// <summary>
/// Theme-aware window chrome for every window of the app: the app icon and a dark or light title
/// bar that follows Application.ThemeMode (the Fluent theme itself restyles the client area).
/// </summary>
public static class WindowAppearance
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE (Windows 10 1809+ reads 19, later builds 20).</summary>
    private const int DarkModeAttribute = 20, DarkModeAttributeBefore20H1 = 19;
    private static ImageSource? icon;

    /// <summary>
    /// The art for the app icon is missing: this is a blank placeholder, a plain 32×32 square in a
    /// neutral blue, frozen and shared by every window and the tray icon.
    /// </summary>
    public static ImageSource WindowIcon()
    {
        if (icon is not null) return icon;
        var pixels = new byte[32 * 32 * 4];
        for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = 0xB0; pixels[i + 1] = 0x6C; pixels[i + 2] = 0x2B; pixels[i + 3] = 0xFF; }
        var bitmap = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgra32, null, pixels, 32 * 4);
        bitmap.Freeze();
        return icon = bitmap;
    }

    public static void Attach(Window window)
    {
        window.Icon ??= WindowIcon();
        // The title bar can be set only once the window has a handle.
        if (new WindowInteropHelper(window).Handle == 0) window.SourceInitialized += (_, _) => Apply(window);
        else Apply(window);
    }

    /// <summary>Re-applies the chrome to every window of the app after Application.ThemeMode changed.</summary>
    public static void RefreshAll()
    {
        foreach (Window window in Application.Current.Windows) Apply(window);
    }

    private static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        var dark = (Application.Current?.ThemeMode ?? ThemeMode.Dark) != ThemeMode.Light ? 1 : 0;
        // A failing call (older builds) leaves the system title bar as it is.
        if (DwmSetWindowAttribute(handle, DarkModeAttribute, ref dark, sizeof(int)) != 0)
            DwmSetWindowAttribute(handle, DarkModeAttributeBefore20H1, ref dark, sizeof(int));
        window.InvalidateVisual();
    }
}
