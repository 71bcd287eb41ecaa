using System.Collections.ObjectModel;
using System.IO;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// App-owned scratch space for mail attachments: the temp copy handed to the
/// OS to open a message attachment, and staged draft copies awaiting send.
/// Everything lives under <see cref="Root"/>, so startup cleanup can find and
/// reclaim it instead of leaving copies in the user's shared Temp root with
/// no owner and no sweep.
/// </summary>
public static class TempMailFiles
{
    /// <summary>Scratch root; injectable so tests do not touch the real temp dir.</summary>
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "Telnotor", "work");

    /// <summary>A fresh, empty folder for one attachment: collision-proof, kept name.</summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Target path for a scratch copy of <paramref name="fileName"/>.</summary>
    public static string NewPath(string fileName, string fallback = "file")
    {
        var name = DownloadMark.CleanName(fileName, fallback);
        // Names longer than 120 chars keep their first 80 chars plus the extension, so the
        // extension can appear twice.
        if (name.Length > 120) name = name[..80] + Path.GetExtension(name);
        return Path.Combine(NewFolder(), name);
    }

    /// <summary>
    /// Startup sweep: delete scratch folders that hold none of the kept files
    /// and are older than <paramref name="olderThan"/> (protecting live temp
    /// copies). Best-effort; returns how many folders were removed.
    /// </summary>
    public static int Cleanup(IEnumerable<string>? keepFiles = null, TimeSpan? olderThan = null)
    {
        var removed = 0;
        try
        {
            if (!Directory.Exists(Root)) return 0;
            // With no age given the cutoff is now, so every unkept folder is eligible.
            var cutoff = DateTime.UtcNow - (olderThan ?? TimeSpan.Zero);
            // Keep entries are reduced to their containing folders, compared case-insensitively;
            // null or empty paths are ignored.
            var keep = new HashSet<string>((keepFiles ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => Path.GetDirectoryName(Path.GetFullPath(p)) ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            foreach (var dir in Directory.EnumerateDirectories(Root))
            {
                // Each folder has its own catch, so one failed delete does not stop the sweep.
                try
                {
                    // Full paths are used on both sides so a relative kept path still matches the
                    // enumerated folder.
                    if (keep.Contains(Path.GetFullPath(dir))) continue;
                    // Folders created after the cutoff are skipped.
                    if (Directory.GetCreationTimeUtc(dir) > cutoff) continue; // maybe still in use
                    Directory.Delete(dir, recursive: true);
                    removed++;
                }
                catch { /* locked by a viewer, or already gone */ }
            }
        }
        catch { /* best-effort sweep */ }
        return removed;
    }

    /// <summary>
    /// Startup sweep that knows which scratch copies back still-staged drafts,
    /// so reopening a draft finds its attachment files intact while orphaned
    /// copies from crashed or abandoned viewings are still reclaimed.
    /// </summary>
    public static async Task<int> CleanupAsync(IDataStore store, TimeSpan? olderThan = null)
    {
        List<string> keep;
        try
        {
            // Drafts with no attachment list contribute nothing; a null FilePath becomes empty and
            // is dropped by the filter in Cleanup.
            keep = (await store.GetUnsentEmailsAsync().ConfigureAwait(false))
                .SelectMany(e => e.Attachments ?? new ObservableCollection<AttachmentInfo>())
                .Select(a => a.FilePath ?? string.Empty)
                .ToList();
        }
        catch { return 0; }
        return Cleanup(keep, olderThan);
    }

    /// <summary>One-time removal of the old shared-Temp draft folder.</summary>
    public static void CleanupLegacy()
    {
        try
        {
            var legacy = Path.Combine(Path.GetTempPath(), "Telnotor", "drafts");
            if (Directory.Exists(legacy)) Directory.Delete(legacy, recursive: true);
        }
        catch { }
    }
}
