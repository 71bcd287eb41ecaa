using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;

namespace AlveNix.Desktop;

static class Program
{
    // Startup log, written around the app's lifetime so a launch where the first window
    // never paints still leaves a trace of what actually happened.
    // Uses the fixed macOS log location.
    internal static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Logs", "AlveNix Desktop", "startup.log");

    /// <summary>
    /// Calls libc _exit directly, which ends the process without running .NET shutdown, finalizers
    /// or native cleanup handlers.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "_exit")]
    private static extern void NativeExit(int status);

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Must exist before the first Log call, which otherwise fails silently.
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        Log("start " + string.Join(' ', args));
        // A per-user folder that doesn't exist yet reads as an empty path off macOS, which would put
        // the app's files in the working directory.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        // Registered before the UI starts so even startup crashes reach the log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log($"UNHANDLED {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) => Log($"UNOBSERVED {e.Exception}");

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);

            Log("exit");

            // Only returns on non-macOS platforms, letting Main end normally there.
            ExitWithoutNativeTeardown(0);
        }
        catch (InvalidOperationException ioe) when (OperatingSystem.IsMacOS() && ioe.Message.Contains("RenderTimer"))
        {
            // macOS may start the app while the login session is still locked; with no
            // display to attach to, Avalonia's render timer fails. Instead of crashing,
            // relaunch the app after a delay.
            Log("display not available (" + ioe.Message + "); relaunching in 10 s");
            // Main then returns normally, so this process ends while the detached shell waits to
            // reopen the bundle.
            RelaunchSoon();
        }
        catch (Exception ex)
        {
            Log($"FATAL {ex}");
            // Rethrows after logging so the process still terminates with the original error.
            throw;
        }
    }

    // On macOS, flushes Serilog's buffer and exits immediately, skipping the native
    // window teardown at lifetime shutdown.
    private static void ExitWithoutNativeTeardown(int code)
    {
        if (!OperatingSystem.IsMacOS()) return;
        // Must run before NativeExit, since _exit discards any log events still buffered in
        // memory.
        try { Serilog.Log.CloseAndFlush(); } catch { }
        NativeExit(code);
    }

    private static void RelaunchSoon()
    {
        try
        {
            // Assumes the executable sits in Contents/MacOS, so two levels up is the .app bundle;
            // anything else skips the relaunch.
            string? appBundle = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            if (!appBundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return;
            // Detached: survives this process exiting.
            System.Diagnostics.Process.Start("/bin/sh", ["-c", "sleep 10; open -n \"$0\"", appBundle]);
        }
        catch (Exception ex) { Log("relaunch failed: " + ex.Message); }
    }

    // Appends a timestamped line to the startup log; failures are ignored.
    internal static void Log(string message)
    {
        try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"); }
        catch { }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
