/*
 * Helpers for adding mail-server matches to an on-device search: they reduce a query to one search
 * term, choose which folders to search from their attributes, limit the UIDs taken per folder and
 * overall, drop hits already cached, and merge the rest with local results newest first. Status
 * text and folder labels come from the same class. None of the methods keeps state.
 */
using MailKit;
using AlveNix.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveNix.Core.Services;

public static class ServerSearch
{
    public const int PerFolderCap = 50;
    public const int TotalCap = 200;
    public const string OfflineStatus = "Couldn't reach the mail server — showing what's on this device.";

    public static string TextFor(string searchText)
    {
        // Only one term is returned, by priority: general text, then subject, then sender; any
        // other filters are dropped.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return string.Empty;
        }

        var filter = SearchService.ParseQuery(searchText.Trim());
        if (!string.IsNullOrWhiteSpace(filter.GeneralText))
        {
            return filter.GeneralText.Trim();
        }

        if (!string.IsNullOrWhiteSpace(filter.Subject))
        {
            return filter.Subject.Trim();
        }

        if (!string.IsNullOrWhiteSpace(filter.From))
        {
            return filter.From.Trim();
        }

        return string.Empty;
    }

    public static bool ShouldSearchFolder(FolderAttributes attributes)
    {
        // A folder carrying any one of these flags is skipped, whatever other flags it has.
        var excludedAttributes = FolderAttributes.NoSelect
                               | FolderAttributes.NonExistent
                               | FolderAttributes.All
                               | FolderAttributes.Flagged
                               | FolderAttributes.Important
                               | FolderAttributes.Junk
                               | FolderAttributes.Trash;
        return (attributes & excludedAttributes) == 0;
    }

    public static List<uint> CapUids(IEnumerable<uint> matches, int perFolderCap, int remaining)
    {
        // Example: cap 50 with 30 remaining takes 30; a negative remaining clamps to zero and
        // gives an empty list.
        var take = Math.Max(0, Math.Min(perFolderCap, remaining));
        if (take == 0)
        {
            return new List<uint>();
        }

        // Duplicates go first, then the highest UIDs are kept, which under IMAP's ascending UID
        // assignment are the newest in the folder.
        return matches.Distinct().OrderByDescending(u => u).Take(take).ToList();
    }

    public static List<EmailMessage> NotYetCached(
        IEnumerable<EmailMessage> serverHits,
        IReadOnlyDictionary<string, HashSet<uint>> cachedUidsByFolder)
    {
        return serverHits
            .Where(h => !cachedUidsByFolder.TryGetValue(h.FolderPath ?? string.Empty, out var uids) || !uids.Contains(h.Uid))
            .GroupBy(h => (h.FolderPath, h.Uid))
            .Select(g => g.First())
            .ToList();
    }

    public static List<EmailMessage> Merge(
        IEnumerable<EmailMessage> local,
        IEnumerable<EmailMessage> serverHits)
    {
        // Local messages win any Id clash, and duplicates already inside the local list are kept.
        var merged = local.ToList();
        var seen = new HashSet<string>(merged.Select(m => m.Id), StringComparer.Ordinal);
        foreach (var hit in serverHits)
        {
            if (seen.Add(hit.Id))
            {
                merged.Add(hit);
            }
        }

        return merged.OrderByDescending(m => m.ReceivedDate).ToList();
    }

    public static string StatusFor(int more) => more switch
    {
        > 1 => $"Found {more} more on the server.",
        1 => "Found 1 more on the server.",
        _ => "Nothing more on the server."
    };

    public static string FolderLabel(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return string.Empty;
        }

        // "INBOX.Archive" yields "Archive"; a path made only of separators yields no segments, so
        // the whole path is used.
        var label = folderPath.Split(['/', '.'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? folderPath;

        return label.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Inbox" : label;
    }
}
