namespace AlveNix.Core.Records;

/// <summary>
/// The rules layer of folder watch (a pure functional core). <see cref="Resolve"/>
/// selects the governing rule for a folder — the folder's own rule, else the nearest ancestor's
/// rule that includes subfolders. <see cref="Plan"/> decides what one folder sweep files.
/// </summary>
public static class FolderRuleLogic
{
    /// <summary>A backlog larger than this on a single sweep is marked filed without records.</summary>
    public const int BulkLimit = 25;

    /// <summary>A folder never swept on this device with more messages than this is baselined
    /// rather than backfilled — adding a rule must not file a whole Inbox.</summary>
    public const int NewFolderMaxExisting = 10;

    private const int MaxDepth = 32;

    /// <summary>
    /// The rule governing <paramref name="folderPath"/>: that folder's rule first, then each ancestor's
    /// rule that includes subfolders (nearest ancestor wins). <paramref name="parentOf"/> returns null
    /// at the account root. Returns null when no rule applies.
    /// </summary>
    public static FolderFilingRule? Resolve(
        IEnumerable<FolderFilingRule> rules,
        string accountId,
        string folderPath,
        Func<string, string?> parentOf)
    {
        // Rules are matched by exact, case-sensitive account and path; for duplicate paths the
        // first rule in the input order wins.
        var byPath = rules.Where(r => string.Equals(r.AccountId, accountId, StringComparison.Ordinal))
            .GroupBy(r => r.FolderPath, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        if (byPath.Count == 0) return null;

        string? probe = folderPath;
        bool isOwnFolder = true;
        // The depth cap stops the walk if parentOf cycles or never reaches null; at most 32 levels
        // are checked.
        for (var depth = 0; probe is not null && depth < MaxDepth; depth++)
        {
            // The folder's own rule applies even when it excludes subfolders; an ancestor's rule
            // applies only when it includes them.
            if (byPath.TryGetValue(probe, out var rule) && (isOwnFolder || rule.IncludeSubfolders))
                return rule;
            // An empty path is treated as the root, so parentOf is not called on it.
            probe = string.IsNullOrEmpty(probe) ? null : parentOf(probe);
            isOwnFolder = false;
        }
        return null;
    }

    /// <summary>
    /// Decide what one sweep of a folder files. <paramref name="uidsInFolder"/> is every message in
    /// the folder as the server reports it now; <paramref name="highWater"/> is the stored mark.
    /// </summary>
    public static FolderScanPlan Plan(uint? highWater, IReadOnlyCollection<uint> uidsInFolder)
    {
        // An empty folder keeps the existing mark, or 0 when none was stored.
        if (uidsInFolder.Count == 0)
            return new FolderScanPlan(FolderScanOutcome.Nothing, Array.Empty<uint>(), highWater ?? 0);

        uint max = uidsInFolder.Max();

        if (highWater is null)
        {
            // First visit by this device: a folder with real history is baselined, not backfilled.
            if (uidsInFolder.Count > NewFolderMaxExisting)
                return new FolderScanPlan(FolderScanOutcome.BaselinedExisting, Array.Empty<uint>(), max);
            return PlanAgainstMark(0, uidsInFolder, max);
        }

        return PlanAgainstMark(highWater.Value, uidsInFolder, max);
    }

    private static FolderScanPlan PlanAgainstMark(uint mark, IReadOnlyCollection<uint> uidsInFolder, uint max)
    {
        // UIDs at or below the mark are already handled; new ones are filed in ascending UID
        // order.
        var newUids = uidsInFolder.Where(u => u > mark).OrderBy(u => u).ToList();
        if (newUids.Count == 0)
            return new FolderScanPlan(FolderScanOutcome.Nothing, Array.Empty<uint>(), Math.Max(mark, max));
        // For example, with mark 100 and UIDs 101 to 126, there are 26 new messages, more than 25,
        // so nothing is filed and the mark moves to 126.
        if (newUids.Count > BulkLimit)
            return new FolderScanPlan(FolderScanOutcome.BaselinedBulk, Array.Empty<uint>(), max);
        return new FolderScanPlan(FolderScanOutcome.File, newUids, max);
    }
}

/// <summary>What a sweep of one folder decided. <paramref name="NewHighWater"/> is the durable
/// value of the folder's high-water mark afterwards (never decreases).</summary>
public sealed record FolderScanPlan(
    FolderScanOutcome Outcome,
    IReadOnlyList<uint> ToFile,
    uint NewHighWater);

public enum FolderScanOutcome
{
    /// <summary>Nothing new — nothing to file, nothing to advance.</summary>
    Nothing,

    /// <summary>Backlog beyond the bulk limit — mark everything existing as handled.</summary>
    BaselinedBulk,

    /// <summary>First visit by this device found existing history — leave it, start from here.</summary>
    BaselinedExisting,

    /// <summary>File <see cref="FolderScanPlan.ToFile"/>.</summary>
    File
}
