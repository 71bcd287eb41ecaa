using System;
using System.Reflection;

namespace SyvaNix.Services
{
    /// <summary>
    /// Central source of truth for the app's version string, read from the
    /// assembly metadata.
    /// Falls back to the EXE's file version if informational version is missing.
    /// </summary>
    public static class AppVersion
    {
        /// <summary>
        /// Resolved once, during type initialization, and cached for the life of the process.
        /// </summary>
        public static string Full { get; } = Resolve();

        /// <summary>Short display string - e.g. "1.0.15" (build metadata stripped).</summary>
        public static string Display { get; } = Full.Split('+')[0];

        /// <summary>Default window title suffix - e.g. "Version 1.0.15".</summary>
        public static string DisplayLabel { get; } = "Version " + Display;

        private static string Resolve()
        {
            // 1) Informational version from the entry assembly
            var infoVersion = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            // A whitespace-only informational version counts as missing and falls through to the
            // file version.
            if (!string.IsNullOrWhiteSpace(infoVersion))
                return infoVersion;

            // 2) Fallback: Windows file version stamp on the running EXE
            try
            {
                // ProcessPath can be null when the runtime cannot determine the executable path.
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    var fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                    if (!string.IsNullOrWhiteSpace(fileVer))
                        return fileVer;
                }
            }
            catch
            {
                // swallow - fall through to unknown
            }

            // Last fallback, so Display and DisplayLabel are never null. Here DisplayLabel reads
            // "Version unknown".
            return "unknown";
        }
    }
}
