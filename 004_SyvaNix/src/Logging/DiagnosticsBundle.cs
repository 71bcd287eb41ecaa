using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using AlveNix.Core.Support;

namespace Telnotor.Logging
{
    /// <summary>
    /// The diagnostics export: a ZIP of the recent log files, redacted by
    /// <see cref="SupportLogBundle"/> so mail content and secrets stay on the device, plus a device-info
    /// entry naming the app, its version, the OS and the caller's extra facts.
    /// </summary>
    public static class DiagnosticsBundle
    {
        /// <summary>
        /// Builds the bundle in the temp folder and returns its path; the caller copies it where the
        /// user wants it.
        /// </summary>
        public static async Task<string> CreateAsync(string appName, string logFolder, IDictionary<string, string> properties)
        {
            var now = DateTime.UtcNow;

            var info = new StringBuilder();
            info.AppendLine("App: " + appName);
            info.AppendLine("Version: " + typeof(DiagnosticsBundle).Assembly.GetName().Version);
            info.AppendLine("OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
            info.AppendLine("Runtime: " + RuntimeInformation.FrameworkDescription);
            info.AppendLine("Created (UTC): " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            if (properties != null)
            {
                foreach (var pair in properties)
                    info.AppendLine(pair.Key + ": " + pair.Value);
            }

            var zip = await SupportLogBundle.CreateAsync(logFolder, info.ToString(), now).ConfigureAwait(false);

            var stem = appName;
            foreach (var c in Path.GetInvalidFileNameChars())
                stem = stem.Replace(c, '_');
            var path = Path.Combine(Path.GetTempPath(),
                $"{stem}-diagnostics-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.zip");
            await File.WriteAllBytesAsync(path, zip).ConfigureAwait(false);
            return path;
        }
    }
}
