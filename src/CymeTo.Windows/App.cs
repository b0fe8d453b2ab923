/*
 * Starts the app after two gates, a Windows build of at least 17763 and ProcessElevation.CanRun
 * for the current identity, then keeps one instance per user with a named mutex. A later launch
 * signals the running instance to show its window from the tray and exits with 0. The owning
 * instance loads LocalState, applies the saved appearance and runs MainWindow. Storage, format,
 * crypto or JSON failures are reported in a message box with exit code 1.
 */
#pragma warning disable WPF0001
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using CymeTo.Platform;

namespace CymeTo.Windows;

public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
        {
            MessageBox.Show("Нужна Windows 10 версии 1809 или новее.", "CymeTo VPN");
            return 1;
        }
        var app = new App { ThemeMode = ThemeMode.Dark, ShutdownMode = ShutdownMode.OnMainWindowClose };
        using var identity = WindowsIdentity.GetCurrent();
        if (!ProcessElevation.CanRun(identity))
        {
            app.Run(new LaunchRecoveryWindow());
            return 1;
        }
        var preview = args.Contains("--preview") || args.Contains("--welcome-preview");
        // The user SID makes the names per user, and preview runs add the process id, so they
        // never collide with each other or with a normal instance.
        var name = "Local\\BraleLio." + identity.User!.Value + (preview ? ".preview." + Environment.ProcessId.ToString() : "");
        using var mutex = new Mutex(false, name);
        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".activate");
        bool owned;
        // An abandoned mutex still passes ownership to this thread, so a previous owner that died
        // without releasing it does not block startup.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            activate.Set();
            return 0;
        }
        // Set once LocalState is built, so the message can say whether saved data failed to load
        // or a later step failed.
        var loaded = false;
        try
        {
            var state = new LocalState(preview);
            loaded = true;
            app.ThemeMode = state.Value.Appearance == "light" ? ThemeMode.Light : ThemeMode.Dark;
            var window = new MainWindow(state, args.Contains("--preview"));
            // With an infinite timeout and repeated waits, every signal from another launch shows
            // the window again. The call is marshalled to the UI thread unless shutdown has begun.
            var registration = ThreadPool.RegisterWaitForSingleObject(activate, (_, _) =>
            {
                if (!app.Dispatcher.HasShutdownStarted)
                    app.Dispatcher.BeginInvoke(new Action(window.ShowFromTray));
            }, null, -1, false);
            try
            {
                return app.Run(window);
            }
            finally
            {
                registration.Unregister(null);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or CryptographicException or JsonException)
        {
            MessageBox.Show(
                (loaded
                    ? "Ошибка приложения. Обратитесь в поддержку.\n\nApplication error. Please contact support."
                    : "Не удалось прочитать сохранённые данные. Они не изменены. Обратитесь в поддержку.\n\nSaved data could not be read and has not been changed. Please contact support.")
                + $"\n\n{error.GetType().Name} / 0x{error.HResult:X8}",
                "CymeTo VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 1;
        }
        finally
        {
            // Only the instance that won WaitOne reaches this try, so this release always matches
            // that acquisition.
            mutex.ReleaseMutex();
        }
    }
}
