using System;
using System.Collections.Concurrent;
using System.Net.Http;
using AlveNix.Core.AppData;
using AlveNix.Core.Diagnostics;
using AlveNix.Core.Interfaces;
using Telnotor.Logging;
using Serilog;
using Serilog.Events;

namespace AlveNix.Core.Services;

/// <summary>
/// Logger implementation based on Serilog. It writes to the desktop log folder
/// and passes the optional Seq URL and API key from the environment
/// (<c>ALVENIX_SEQ_URL</c>, <c>ALVENIX_SEQ_APIKEY</c>).
/// Messages are redacted before they are logged.
/// </summary>
public class AppLogger : ILoggerService
{
    public AppLogger() : this("AlveNix.WPF") { }

    public AppLogger(string serviceName)
    {
        // Both Seq variables may be unset; they are passed through as null.
        var logDir = TelnoTorLogging.DefaultDesktopLogFolder(AppBranding.LocalFolderName);
        var seqUrl = Environment.GetEnvironmentVariable("ALVENIX_SEQ_URL");
        var seqApiKey = Environment.GetEnvironmentVariable("ALVENIX_SEQ_APIKEY");
        // Logging is configured globally inside this constructor, so constructing a second
        // instance reconfigures it for the whole process.
        TelnoTorLogging.ConfigureClient(serviceName, logDir, seqUrl, seqApiKey, LogEventLevel.Information);

        Log.Information("[App] logging started: service={Service} version={Version} os={Os}",
            serviceName, typeof(AppLogger).Assembly.GetName().Version, Environment.OSVersion);
    }

    /// <summary>
    /// The masked text goes in as a property value, never as the template, so braces in a message
    /// are not parsed as placeholders.
    /// </summary>
    public void LogInformation(string message) => Log.Information("{Msg}", LogRedaction.Mask(message));
    public void LogWarning(string message) => Log.Warning("{Msg}", LogRedaction.Mask(message));
    public void LogError(string message, Exception? ex = null)
    {
        // Only the message is masked; the exception and its message are logged unchanged.
        message = LogRedaction.Mask(message);
        if (ex != null) Log.Error(ex, "{Msg}", message);
        else Log.Error("{Msg}", message);
    }
}
