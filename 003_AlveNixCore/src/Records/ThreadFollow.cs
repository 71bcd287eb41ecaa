namespace AlveNix.Core.Records;

/// <summary>
/// The decision inside follow-up, as data rather than as IO - so the bounds that make it safe
/// (Internal ceiling, per-message cap, time window per thread) are testable in isolation instead
/// of being arguments to visually inspect in a method that also talks to the mail server.
///
/// The Portal still enforces these; deciding them here too is what stops the server doing real
/// work to say no.
/// </summary>
public sealed record FollowTarget(Guid WorkspaceId, Guid? FolderId, RecordSensitivity Sensitivity, string Path, string FiledByName)
{
	/// <summary>
	/// A null folder and Guid.Empty count as the same location, the workspace itself. This matches
	/// the keys used in Plan and CanFileTo.
	/// </summary>
	public bool SameLocation(Guid workspaceId, Guid? folderId)
		=> WorkspaceId == workspaceId && (FolderId ?? Guid.Empty) == (folderId ?? Guid.Empty);
}

public sealed class ThreadFollowPlan
{
	public IReadOnlyList<FollowTarget> Auto { get; init; } = Array.Empty<FollowTarget>();

	/// <summary>Above Internal - shown in the panel for a human, never written automatically.</summary>
	public IReadOnlyList<FollowTarget> NeedsHuman { get; init; } = Array.Empty<FollowTarget>();
}

public static class ThreadFollow
{
	/// <summary>The highest sensitivity a followed thread may be filed at automatically.</summary>
	public const RecordSensitivity MaxAutomatic = RecordSensitivity.Internal;

	/// <summary>
	/// Pick up to <paramref name="max"/> locations for later messages in a thread.
	///
	/// One target per location - its path and filer come from the earliest dated placement there,
	/// its sensitivity from the highest. Rows above Internal are listed for a human; Internal and
	/// below may be carried automatically within the per-message cap.
	/// Locations the thread has already been given and locations the user may no longer file
	/// into are not reinforcement - dropping the last is what stops a thread quietly filing under
	/// somebody who has let a group go.
	/// </summary>
	public static ThreadFollowPlan Plan(
		IEnumerable<PlacementDto>       found,
		Func<Guid, Guid?, bool>         canFileHere,
		IEnumerable<(Guid Ws, Guid? Fo)> alreadyThere,
		int                              max)
	{
		// Folder ids are normalised the same way as in grouping below, so (ws, null) in
		// alreadyThere excludes the workspace-level group.
		var there = alreadyThere.Select(a => (a.Ws, Fo: a.Fo ?? Guid.Empty)).ToHashSet();

		var ranked = found
			.GroupBy(p => (p.WorkspaceId, Folder: p.FolderId ?? Guid.Empty))
			.Where(g => !there.Contains(g.Key) && canFileHere(g.Key.WorkspaceId, g.Key.Folder == Guid.Empty ? null : g.Key.Folder))
			.Select(g =>
			{
				// Undated placements sort last, so a dated row supplies the path and filer
				// whenever one exists.
				var latest = g.OrderBy(p => p.FiledAt ?? DateTimeOffset.MaxValue).First();
				// One Confidential row among several Internal ones makes the whole location
				// Confidential, which sends it to a human.
				var sens   = g.Max(p => p.Sensitivity);
				return (Row: latest, Sens: sens, Place: new FollowTarget(g.Key.WorkspaceId,
					g.Key.Folder == Guid.Empty ? null : g.Key.Folder, sens, latest.Path, latest.FiledByName));
			})
			.OrderBy(x => x.Row.FiledAt ?? DateTimeOffset.MaxValue)
			.ToList();

		// The cap counts placements the message already has. For example, max 10 with 3 already
		// there leaves 7; with 12 already there the budget is 0, and every row goes to NeedsHuman.
		var budget = Math.Max(0, max - there.Count);
		var auto = new List<FollowTarget>();
		var needs = new List<FollowTarget>();
		foreach (var x in ranked)
		{
			// Rows at or below Internal that arrive after the budget is used up go to NeedsHuman
			// too, so nothing found is silently dropped.
			if (x.Sens <= RecordSensitivity.Internal && auto.Count < budget)
				auto.Add(x.Place);
			else
				needs.Add(x.Place);
		}

		return new() { Auto = auto, NeedsHuman = needs };
	}

	/// <summary>
	/// May this thread be re-checked for placements after it was left alone? A reply days later is
	/// a bigger signal of where the matter now lives than when it arrived. Bounded both ways: a
	/// thread older than the window is settled, and any thread is touched at most once per
	/// interval - the foreground pass must never be a per-sync modSeq storm.
	/// </summary>
	public static bool ShouldRecheck(DateTime nowUtc, DateTime receivedUtc, DateTime? lastCheckedUtc)
	{
		// Never checked - nothing to wait for.
		if (lastCheckedUtc == null) return true;
		// For example, a message received 4 days ago is settled and never re-checked, however long
		// ago its last check was.
		if (nowUtc - receivedUtc > RecheckWindow) return false;
		// For example, with the last check 3 minutes ago the result is false. At 5 minutes or more
		// it is true.
		return nowUtc - lastCheckedUtc.Value >= RecheckEvery;
	}

	public readonly static TimeSpan ReconcileThrottle = TimeSpan.FromSeconds(60);

	public readonly static TimeSpan RecheckEvery = TimeSpan.FromMinutes(5);
	public readonly static TimeSpan RecheckWindow = TimeSpan.FromDays(3);
}
