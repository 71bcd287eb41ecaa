using System;
using System.Threading.Tasks;
using Serilog;

namespace Telnotor.Logging
{
    /// <summary>
    /// Records crashes in the app's log: exceptions nothing caught on any thread, and tasks whose
    /// failure nobody observed. The log file is what the diagnostics export (Ctrl+Shift+L) hands to
    /// support, so a crash report is a Fatal entry with the full exception there.
    /// </summary>
    public static class CrashHandler
    {
        private static readonly object Gate = new();
        private static bool _installed;

        /// <summary>
        /// Hooks the process-wide handlers once; later calls do nothing. UI-thread exceptions are the
        /// host's to route here (WPF: Application.DispatcherUnhandledException).
        /// </summary>
        public static void Install(string appName)
        {
            lock (Gate)
            {
                if (_installed) return;
                _installed = true;
            }

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                var ex = e.ExceptionObject as Exception
                         ?? new Exception("Non-exception object thrown: " + e.ExceptionObject);
                ReportFatal(appName, ex, "AppDomain.UnhandledException");
                if (e.IsTerminating)
                {
                    // The process ends right after this handler; write out what is buffered.
                    Log.CloseAndFlush();
                }
            };

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                ReportFatal(appName, e.Exception, "TaskScheduler.UnobservedTaskException");
                // Reported; the process does not need to die for a task nobody awaited.
                e.SetObserved();
            };
        }

        /// <summary>Writes one Fatal log entry for <paramref name="exception"/>, naming where it surfaced.</summary>
        public static void ReportFatal(string appName, Exception exception, string source)
        {
            try
            {
                Log.Fatal(exception,
                    "[Crash] {App} {Source}: {ExceptionType} {Message} (version {Version}, OS {Os})",
                    appName, source, exception.GetType().FullName, exception.Message,
                    typeof(CrashHandler).Assembly.GetName().Version, Environment.OSVersion);
            }
            catch
            {
                // Reporting a crash must never throw from inside an exception handler.
            }
        }
    }
}
