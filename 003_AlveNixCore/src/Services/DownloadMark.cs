using System;
using System.Diagnostics;
using System.IO;

namespace AlveNix.Core.Services;

/// <summary>Cleans attachment file names and marks saved files so the OS treats them as downloaded from the internet.</summary>
public static class DownloadMark
{
    private static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray();

    /// <summary>Reduces an email-supplied filename to a safe leaf name. The inbound file name is
    /// attacker controlled, so it is never used unmodified: the result has no path separators (a name like
    /// "..\x.exe" would otherwise escape the save folder and plant an executable), no control, bidi or
    /// zero-width characters, no reserved ":<>\"/\\|?*" characters, and never ends with '.' or a space.</summary>
    public static string CleanName(string? name, string fallback = "attachment")
    {
        // Backslashes become slashes first so GetFileName also strips Windows-style folders on
        // macOS, where backslash is not a separator; "..\x.exe" becomes "x.exe".
        string leaf = Path.GetFileName((name ?? string.Empty).Replace('\\', '/'));
        var sanitized = new System.Text.StringBuilder(leaf.Length);
        foreach (char c in leaf)
            if (!char.IsControl(c) && !IsBidiOrInvisible(c))
                sanitized.Append(Array.IndexOf(Invalid, c) >= 0 ? '_' : c);
        // Trimming runs after filtering because removed characters can leave dots or spaces at the
        // end; "a.txt. " becomes "a.txt".
        string result = sanitized.ToString().Trim().TrimEnd('.', ' ');
        // A name that is emptied entirely, such as "...", falls back to the given default.
        return string.IsNullOrWhiteSpace(result) ? fallback : result;
    }

    // Bidirectional overrides/embeds/isolates (U+202A-202E, U+2066-2069), zero-width and bidi marks
    // (U+200B-200F), and the byte order mark (U+FEFF) — characters that disguise a filename's real extension.
    private static bool IsBidiOrInvisible(char c)
        => (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069')
           || (c >= '\u200B' && c <= '\u200F') || c == '\uFEFF';

    /// <summary>Marks a saved file at its own path: Windows Zone.Identifier (Mark-of-the-Web) and macOS
    /// com.apple.quarantine. Because it is bound to the path, any later copy or move keeps the protection.</summary>
    public static void Apply(string path)
    {
        // A missing file is skipped quietly because there is nothing to mark.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The mark is written to an alternate data stream of the file; ZoneId=3 is the
                // Internet zone.
                File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The timestamp is Unix seconds in lowercase hex.
                string value = $"0081;{DateTimeOffset.UtcNow.ToUnixTimeSeconds():x};AlveNix;";
                // ArgumentList passes each value as one argument, so spaces in the path need no
                // quoting.
                using var quarantine = Process.Start(new ProcessStartInfo("/usr/bin/xattr")
                {
                    UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                    ArgumentList = { "-w", "com.apple.quarantine", value, path }
                });
                // The wait is capped at five seconds and the exit code is not checked.
                quarantine?.WaitForExit(5000);
            }
        }
        catch { /* never block a download over a failed quarantine mark */ }
    }
}
