using Serilog;
using Serilog.Events;

namespace Telnotor.Logging;

/// <summary>
/// Process-wide Serilog setup shared by the Telnotor desktop clients: one rolling log file per day
/// in the app's log folder, which the support bundle and the diagnostics export read back.
/// </summary>
public static class TelnoTorLogging
{
    /// <summary>Daily files are kept this many days.</summary>
    private const int RetainedDays = 14;
    /// <summary>One file is cut at this size and the day continues in a numbered file.</summary>
    private const long FileSizeLimitBytes = 20L * 1024 * 1024;
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    private static readonly object Gate = new();

    /// <summary>
    /// The log folder for a desktop app whose data folder is <paramref name="appFolderName"/>:
    /// ~/Library/Logs/&lt;name&gt; on macOS, &lt;LocalApplicationData&gt;/&lt;name&gt;/Logs elsewhere.
    /// The folder is not created here.
    /// </summary>
    public static string DefaultDesktopLogFolder(string appFolderName)
    {
        if (OperatingSystem.IsMacOS())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Logs", appFolderName);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // With no local application data folder (a service account, a stripped environment) the
        // temp folder is used, so logging still has somewhere to write.
        if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();
        return Path.Combine(local, appFolderName, "Logs");
    }

    /// <summary>
    /// Replaces the global <see cref="Log.Logger"/> with a file logger for <paramref name="serviceName"/>
    /// writing to <paramref name="logDirectory"/> at <paramref name="minimumLevel"/> and above. The
    /// previous global logger is flushed and disposed.
    /// </summary>
    /// <remarks>
    /// Seq: this build carries no Seq sink, so <paramref name="seqUrl"/> and <paramref name="seqApiKey"/>
    /// are not used; a configured URL is only noted in the log.
    /// </remarks>
    public static void ConfigureClient(
        string serviceName,
        string logDirectory,
        string? seqUrl,
        string? seqApiKey,
        LogEventLevel minimumLevel)
    {
        var config = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.WithProperty("Service", serviceName)
            .Enrich.WithProperty("ProcessId", Environment.ProcessId);

        string? fileError = null;
        try
        {
            Directory.CreateDirectory(logDirectory);
            // shared: both the app and a second instance (or the diagnostics export) may open the
            // file; the date and a sequence number are appended to the name by the sink.
            config = config.WriteTo.File(
                Path.Combine(logDirectory, FileStem(serviceName) + "-.log"),
                outputTemplate: OutputTemplate,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: RetainedDays,
                fileSizeLimitBytes: FileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unwritable log folder must not stop the app; it then runs without a log file.
            fileError = ex.GetType().Name + ": " + ex.Message;
        }

        var logger = config.CreateLogger();
        ILogger previous;
        lock (Gate)
        {
            previous = Log.Logger;
            Log.Logger = logger;
        }
        (previous as IDisposable)?.Dispose();

        if (fileError != null)
            Log.Warning("[Logging] no log file in {Folder}: {Error}", logDirectory, fileError);
        if (!string.IsNullOrWhiteSpace(seqUrl))
            Log.Information("[Logging] a Seq URL is set but this build has no Seq sink; logging to file only");
    }

    /// <summary>The service name with characters that can't be in a file name replaced.</summary>
    private static string FileStem(string serviceName)
    {
        var stem = string.IsNullOrWhiteSpace(serviceName) ? "app" : serviceName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            stem = stem.Replace(c, '_');
        return stem;
    }
}
