using System.Net.Http.Json;
using System.Text.Json;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Core.Records;

/// <summary>
/// Owns the signed-in user's Records state: their group memberships, the workspaces and folders
/// they can see, the feature flags, and whether the AI add-on is active.
///
/// This is the single source of truth the UI binds to. If a panel wants to know "can this user
/// file?" it asks here, so there is exactly one place that decides.
///
/// ── The Portal is the decision, the client only hides the button ──
/// Almost everything here just drives what is *visible*. The actual rule - "is this user in the
/// Filing group?", "are they also entitled to this workspace?" - is re-checked server-side on
/// every request.
/// </summary>
public class RecordsSession : IDisposable
{
	public RecordsSession(RecordsApiClient api, IdentitySession identity, ILoggerService logger)
	{
		_api       = api;
		_identity  = identity;
		_logger    = logger;

		string dir = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			AppBranding.RoamingFolderName);
		Directory.CreateDirectory(dir);
		_cachePath = Path.Combine(dir, "records-cache.json");

		// Sign-in/out changes who we are - never wait for the next timer tick.
		_identity.AccessChanged += () => _ = RefreshAsync();
	}

	/// <summary>Fires on the UI thread-agnostic change pass; subscribers marshal themselves.</summary>
	public event Action Changed;

	public readonly static TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

	readonly RecordsApiClient        _api;
	readonly IdentitySession         _identity;
	readonly ILoggerService          _logger;
	readonly string                  _cachePath;
	PortalRefreshSchedule _schedule = new PortalRefreshSchedule();
	System.Threading.Timer           _timer;
	bool                             _cacheAccepted;
	bool                             _activationHooked;
	MasterDataDto                    _fileableFor;
	HashSet<(Guid, Guid)>            _fileable;

	/// <summary>
	/// One refresh at a time. RefreshAsync fires on every sign-in/sign-out (AccessChanged), which
	/// can overlap a previous pass - two passes racing each other over MasterData/Flags/Changed
	/// would double-fire Changed (re-rendering twice for nothing) and let a slow stale response
	/// land after a faster fresh one. If a refresh is already running, the new request is simply
	/// skipped - the in-flight pass already saw (or is about to see) the same identity-driven
	/// change, and the periodic/activation cadence catches up soon enough anyway.
	/// </summary>
	readonly SemaphoreSlim           _refreshGate = new(1, 1);

	// --- Current state -------------------------------------------------------------------------

	/// <summary>What the module is switched to for this tenant. Defaults to off - a tenant that has
	/// never been switched on sees nothing.</summary>
	public FeatureFlagsDto Flags { get; private set; } = new();

	/// <summary>
	/// True when <see cref="Flags"/> were restored from the local cache rather than confirmed by
	/// the Portal this session. The panel still shows them - what the tenant had last time - but
	/// the caller can see the picture may already be out of date, and is welcome to do something
	/// about it.
	///
	/// Deliberately not cleared by a successful *master data* refresh on its own - only by a fresh
	/// flags response. Master data being fresh doesn't tell us anything about the switches.
	/// </summary>
	public bool FlagsAreStale { get; private set; } = true;

	public Guid?			UserId => _identity.UserId;
	public string			Email  => _identity.Email;
	public MasterDataDto	MasterData { get; private set; }
	public DateTimeOffset?  LastRefreshUtc { get; private set; }

	/// <summary>
	/// Is the module switched on for this tenant at all (enabled or upsell)? Everyone else sees
	/// nothing, as if the button did not exist.
	/// </summary>
	public bool IsVisible => Flags.Records != FeatureMode.Hidden;

	/// <summary>
	/// Is the module genuinely open for business right now. Records are only read and written
	/// while this holds.
	/// </summary>
	public bool IsEnabled => Flags.Records == FeatureMode.Enabled;

	/// <summary>
	/// Is the module in its upsell phase: visible, but not yet switched on.
	/// </summary>
	public bool IsUpsell => Flags.Records == FeatureMode.Upsell;

	/// <summary>
	/// Needs both the tenant switch and the signed-in identity's own AI entitlement.
	/// </summary>
	public bool IsAiEnabled => Flags.RecordsAi == FeatureMode.Enabled && _identity.IsAiEnabled;

	/// <summary>
	/// Is the company voice assistant on for this tenant?
	/// </summary>
	public bool IsVoiceEnabled => Flags.VoiceAssistant == FeatureMode.Enabled;

	/// <summary>
	/// Is the Daily Briefing on for this tenant?
	/// </summary>
	public bool IsBriefingEnabled => Flags.DailyBriefing == FeatureMode.Enabled;

	/// <summary>The briefing switch is locked but an upgrade is pending - show as a preview.</summary>
	public bool IsBriefingUpsell => Flags.DailyBriefing == FeatureMode.Upsell;

	/// <summary>Is the Job Work module switched on for this tenant?</summary>
	public bool IsJobWorkEnabled => Flags.JobWork == FeatureMode.Enabled;

	/// <summary>Is the current user a member of the given group (not counting Admin/Manage)?</summary>
	public bool InGroup(RecordsGroupKind kind) => MasterData?.MyGroups.Contains(kind) ?? false;

	public bool CanFile      => IsEnabled && InGroup(RecordsGroupKind.Filing);
	public bool CanDelete    => IsEnabled && InGroup(RecordsGroupKind.Delete);

	/// <summary>The word this company uses for units ("Workspace"/"Case"/"Matter"/"Job"/"File").</summary>
	public string Vocabulary => MasterData?.WorkspaceWord ?? "Workspace";

	/// <summary>The company's automatic filing level. A manager's call - the client applies it.</summary>
	public AutoFileMode AutoFileMode => MasterData?.AutoFileMode ?? AutoFileMode.Off;

	/// <summary>The company's file-on-send posture - how strongly the app asks "file this message?"
	/// when someone sends. A client convention, not a mail rule.</summary>
	public FileOnSendMode FileOnSendMode => MasterData?.FileOnSendMode ?? FileOnSendMode.Off;

	/// <summary>
	/// File-on-send is in force for this user: Records is on, they may file, and the company's
	/// posture asks. The compose-send dialog uses this to decide whether to carry a file section.
	/// </summary>
	public bool AsksOnSend => IsEnabled && CanFile && FileOnSendMode != FileOnSendMode.Off;

	/// <summary>Mandatory posture for a user who may file: sending is expected to carry a
	/// location.</summary>
	public bool MustFileOnSend => IsEnabled && CanFile && FileOnSendMode == FileOnSendMode.Mandatory;

	/// <summary>Automatic filing is switched on company-wide, for people entitled to file.</summary>
	public bool AutoFiles => IsEnabled && CanFile && AutoFileMode == AutoFileMode.On;

	/// <summary>Threads that arrive after the first message are followed - at any level above Off.</summary>
	public bool FollowsThreads => IsEnabled && CanFile && AutoFileMode != AutoFileMode.Off;

	/// <summary>
	/// Never below 1. If there is no master data, the limit is 10. A Portal value of 0 or a
	/// negative value becomes 1.
	/// </summary>
	public int  MaxPlacementsPerMessage => Math.Max(1, MasterData?.MaxPlacementsPerMessage ?? 10);

	/// <summary>May this user design the catalogue and reconcile folders on disk?</summary>
	public bool CanDesignStructure => IsEnabled && InGroup(RecordsGroupKind.FolderSync);

	// --- Lifecycle ------------------------------------------------------------------------------

	/// <summary>
	/// Load anything cached, then start the periodic refresh.
	/// </summary>
	public void Start()
	{
		LoadCache();

		// Start can be called more than once. The timer is created only once, and the cache is
		// reloaded on each call.
		if (_timer == null)
		_timer = new System.Threading.Timer(_ =>
		{
			// A background app shouldn't get a Portal call - or any Portal-driven change - fired
			// out of it. Re-entering picks up a due refresh via OnActivated below.
			if (AppActivity.IsInBackground) return;
			// The schedule decides on each tick whether anything is due. A result of None costs
			// nothing.
			_ = RunScheduledAsync(_schedule.OnTick(DateTimeOffset.UtcNow));
		},
			null,
			TimeSpan.FromSeconds(2),
			PortalRefreshSchedule.FlagsInterval);

		// Guards against subscribing to the static Activated event more than once across repeated
		// Start calls.
		if (!_activationHooked)
		{
			_activationHooked = true;
			AppActivity.Activated += () =>
				_ = RunScheduledAsync(_schedule.OnActivated(DateTimeOffset.UtcNow));
		}
	}

	Task RunScheduledAsync(PortalRefreshKind kind)
		=> kind == PortalRefreshKind.None ? Task.CompletedTask : RefreshCoreAsync(kind, CancellationToken.None);

	/// <summary>Pull fresh flags and master data. Safe to call whenever - failure keeps what we had.</summary>
	public Task RefreshAsync(CancellationToken ct = default)
		=> RefreshCoreAsync(PortalRefreshKind.Full, ct);

	async Task RefreshCoreAsync(PortalRefreshKind kind, CancellationToken ct)
	{
		// Signed-out or tenant-less sessions never call the Portal; this check runs before the
		// gate, so it never takes or holds a slot.
		if (!_identity.IsSignedIn || _identity.TenantId == null)
		{
			// The previous user's state must not outlive their session.
			bool held = MasterData != null || _cacheAccepted || !FlagsAreStale || LastRefreshUtc != null;
			Flags          = new FeatureFlagsDto();
			MasterData     = null;
			FlagsAreStale  = true;
			LastRefreshUtc = null;
			_cacheAccepted = false;
			if (held) Changed?.Invoke();
			return;
		}

		// Activation can fire more than once in quick succession - never let two passes run
		// at once. See _refreshGate's declaration for why "skip if busy", not "wait".
		if (!await _refreshGate.WaitAsync(0, ct)) return;

		try
		{
			bool changed = false;

			// The cache is keyed to user and tenant, so it may have been rejected at Start, before
			// sign-in. It is retried on each pass until one load is accepted; after that, an
			// accepted cache is never re-read over live data.
			if (!_cacheAccepted) LoadCache();

			// Captured before Flags is replaced, so the check below can spot the hidden-to-visible
			// transition.
			bool wasVisible = IsVisible;

			var flags = await _api.GetFeatureFlagsAsync(ct);
			if (flags != null)
			{
				// Only these five switches count as a change. Any other field that differs in a
				// new flags response is still stored, but on a flags-only pass it raises no
				// Changed event and no cache save.
				changed |= flags.Records	   != Flags.Records
						|| flags.RecordsAi	   != Flags.RecordsAi
						|| flags.VoiceAssistant != Flags.VoiceAssistant
						|| flags.DailyBriefing != Flags.DailyBriefing
						|| flags.JobWork	   != Flags.JobWork;
				// Replaced only on a non-null response. A null response leaves the previous flags,
				// cached or live, in place.
				Flags = flags;
				FlagsAreStale = false;
			}
			else
			{
				FlagsAreStale = true;
				// This early return still runs the finally block, so the gate is released. The
				// schedule is not told the pass completed, and the cache file is not rewritten.
				_logger.LogWarning("[Records] flags refresh skipped (Portal unreachable) - keeping cached flags");
				// Don't touch MasterData here either - keep whatever it was already (including the
				// stale cache loaded on startup), same reasoning as the flags: a stale signal is
				// better than none at all. FlagsAreStale already records that this isn't confirmed.
				return;
			}

			// A fresh switch brings a brand-new group of endpoints the session hasn't fetched the
			// data for yet - upgrade a flags-only pass to a full one at the exact transition instant
			// so the panel paints with real content, not an empty master-data model.
			if (kind == PortalRefreshKind.FlagsOnly && IsVisible && !wasVisible)
				kind = PortalRefreshKind.Full;

			// A flags-only pass never fetches master data. It can only clear master data when the
			// module has gone hidden.
			if (kind == PortalRefreshKind.FlagsOnly)
			{
				// Flags-only: hidden users don't get master data at all - drop whatever was cached
				// rather than keep trying to refresh something that is meant to never be asked for
				// (a hidden Records surface must not leave records data sitting around on the
				// client).
				if (!IsVisible && MasterData != null)
				{
					MasterData = null;
					changed = true;
				}

				// Records the flags-only kind, so a full refresh can still come due on its own
				// timing.
				_schedule.Completed(kind, DateTimeOffset.UtcNow);

				// Only bother re-saving and re-rendering when something actually changed.
				if (changed)
				{
					SaveCache();
					_logger.LogInformation(
						$"[Records] switches changed: records={Flags.Records} voice={Flags.VoiceAssistant} " +
						$"briefing={Flags.DailyBriefing} jobWork={Flags.JobWork}");
					Changed?.Invoke();
				}
				return;
			}

			if (IsVisible)
			{
				// The conditional request: our cached version rides as If-None-Match, and the
				// Portal answers 304 when nothing changed - the cached copy's fetch time is then
				// brought up to date.
				var (md, notModified, denial) = await _api.GetMasterDataAsync(MasterData?.Etag, ct);
				// A new payload always counts as a change, even when its content matches what was
				// held, because no comparison is made.
				if (md != null)
				{
					MasterData = md;
					changed = true;
				}
				else if (denial?.Reason == "module-disabled")
				{
					// What this tenant HAD cannot be right either: the module was switched off.
					// Without this the panel kept showing the pre-switch-off workspaces indefinitely.
					Flags = new FeatureFlagsDto();
					// Flags are also reset to the defaults, so IsVisible turns false at once
					// rather than waiting for the next flags response.
					MasterData = null;
					changed = true;
				}
				else if (notModified && MasterData != null)
				{
					// A 304 refreshes only the fetch time. changed stays false, so no re-render
					// happens, but the SaveCache below persists the new time.
					MasterData.FetchedAtUtc = DateTimeOffset.UtcNow;
				}
			}
			else if (MasterData != null)
			{
				// A hidden user isn't entitled to anything - don't keep holding (or re-reading)
				// cached workspaces/folders/users once the switch turns off.
				MasterData = null;
				changed = true;
			}

			// Stamped on every full pass that got flags, whether or not master data changed.
			LastRefreshUtc = DateTimeOffset.UtcNow;
			// Any full pass counts as completed for the schedule, including one upgraded from
			// flags-only above.
			_schedule.Completed(PortalRefreshKind.Full, LastRefreshUtc.Value);
			SaveCache();

			_logger.LogInformation(
				$"[Records] tenant={_identity.TenantId} records={Flags.Records} ai={Flags.RecordsAi} " +
				$"| collections={MasterData?.Collections.Count ?? 0} workspaces={MasterData?.Workspaces.Count ?? 0} " +
				$"folders={MasterData?.Folders.Count ?? 0} groups=[{string.Join(",", MasterData?.MyGroups ?? new List<RecordsGroupKind>())}] " +
				$"| panelVisible={IsVisible} canFile={CanFile}");

			// Changed fires after SaveCache, so subscribers that read state see the same values
			// that are on disk.
			if (changed) Changed?.Invoke();
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			// Offline, Portal redeploying, TLS hiccup - none of these should take the app down,
			// and none of them should un-cache what we already know.
			_logger.LogWarning("[Records] refresh failed: " + ex.Message);
		}
		finally
		{
			// Covers every exit after a successful WaitAsync, including both early returns and
			// exceptions. Returns before WaitAsync never reach this block, so the count cannot go
			// above one.
			_refreshGate.Release();
		}
	}

	// --- Lookups the UI binds to ----------------------------------------------------------------

	/// <summary>
	/// Can the current user file into this location? Flattened from the grants the Portal hands
	/// down - a UI convenience only, because the server re-checks at write time.
	/// </summary>
	public bool CanFileTo(Guid workspaceId, Guid? folderId)
	{
		// Null master data, or a user outside Filing or with the module off, denies every location
		// without building the set.
		if (MasterData is not { } data || !CanFile) return false;

		// One set per master-data cache, not per call - every recipient, on every file pass, would
		// otherwise be a fresh O(folders) grant scan; compose to send runs several such passes.
		if (_fileable == null || !ReferenceEquals(_fileableFor, data))
		{
			// Rebuilt only when MasterData is a different instance. If the same instance were
			// changed in place, the set would not follow.
			_fileable = [];
			foreach (var loc in new FilingLocationNode(BuildTree(""), 0).Flatten().Where(static n =>
				n.CanFile && n.WorkspaceId != null &&
				(n.Kind == "Workspace" || n.Kind == "Folder")))
				_fileable.Add((loc.WorkspaceId!.Value, loc.Kind == "Folder" ? loc.Id ?? Guid.Empty : Guid.Empty));
			_fileableFor = data;
		}
		// A null folderId maps to Guid.Empty, so it matches the workspace-level entry built above.
		return _fileable.Contains((workspaceId, folderId ?? Guid.Empty));
	}

	/// <summary>
	/// May the app file this location automatically? CanFileTo plus the workspace's own
	/// auto-file flag - an approval-only workspace (flag off) is one this user can file into by
	/// hand but that no rule quietly fills. Folders carry no flag of their own; only the
	/// containing workspace's matters.
	/// Fail-open on an unknown workspace: this narrows a write, never widens one.
	/// </summary>
	public bool CanAutoFileTo(Guid workspaceId, Guid? folderId)
	{
		if (!CanFileTo(workspaceId, folderId)) return false;
		// Only an explicit false blocks auto-filing. An unknown workspace or one without the flag
		// passes.
		return Workspace(workspaceId)?.CanAutoFile != false;
	}

	public FolderDto Folder(Guid? id) => id is { } v ? MasterData?.Folders.FirstOrDefault(f => f.Id == v) : null;
	public WorkspaceDto Workspace(Guid? id) => id is { } v ? MasterData?.Workspaces.FirstOrDefault(w => w.Id == v) : null;
	public CollectionDto Collection(Guid? id) => id is { } v ? MasterData?.Collections.FirstOrDefault(c => c.Id == v) : null;
	public DocumentTypeDto DocumentType(Guid? id) => id is { } v ? MasterData?.DocumentTypes.FirstOrDefault(d => d.Id == v) : null;

	/// <summary>"Client · Acme Ltd · Contracts" or "Vault" if unknown - ready for a label/tooltip.</summary>
	public string DestinationLabel(Guid? workspaceId, Guid? folderId)
		=> MasterData?.PathOf(workspaceId, folderId) is { Length: > 0 } p ? p : "Vault";

	/// <summary>
	/// The panel's structure, ready to bind. The grant flattening that decides *what can be
	/// chosen* lives in <see cref="CanFileTo"/> and is re-checked server-side.
	/// </summary>
	public FilingTreeNode BuildTree(string userName, IReadOnlyList<RecentLocationDto> recentLookups = null)
		=> FilingTreeBuilder.Build(MasterData ?? new MasterDataDto(), userName, recentLookups);

	// --- Cache ----------------------------------------------------------------------------------
	// Serialize the whole payload to a JSON file keyed to the signed-in user, so the module still
	// paints meaningful (albeit slightly-behind) data on the first frame instead of waiting on the
	// network every time the app starts.

	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
	};

	sealed class CacheFile
	{
		public Guid           UserId     { get; set; }
		public Guid           TenantId   { get; set; }
		public FeatureFlagsDto Flags     { get; set; }
		public MasterDataDto  MasterData { get; set; }
		public DateTimeOffset SavedAt    { get; set; }
	}

	void LoadCache()
	{
		try
		{
			if (!File.Exists(_cachePath)) return;
			var cache = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_cachePath), Json);
			// A cache from another user or tenant is ignored without touching current state, so
			// one account's workspaces never paint for another.
			if (cache == null || cache.UserId != _identity.UserId || cache.TenantId != _identity.TenantId) return;

			// A cache without flags falls back to the all-defaults object, which means the module
			// stays hidden.
			Flags         = cache.Flags ?? new FeatureFlagsDto();
			MasterData    = cache.MasterData;
			// Restored flags are always marked unconfirmed. Only a live flags response in
			// RefreshCoreAsync clears this.
			FlagsAreStale = true;
			_cacheAccepted = true;
			// Fires on whichever thread called LoadCache, whether that is Start or a refresh pass.
			Changed?.Invoke();
		}
		catch (Exception ex) { _logger.LogWarning("[Records] cache read failed: " + ex.Message); }
	}

	void SaveCache()
	{
		try
		{
			// Nothing is written without both ids, because LoadCache could never match such a file
			// to a user.
			if (_identity.UserId == null || _identity.TenantId == null) return;
			var cache = new CacheFile
			{
				UserId     = _identity.UserId.Value,
				TenantId   = _identity.TenantId.Value,
				Flags      = Flags,
				MasterData = MasterData,
				SavedAt    = DateTimeOffset.UtcNow
			};
			// The whole file is overwritten on each save. A failure only logs, leaving the
			// previous file, if any, in place.
			File.WriteAllText(_cachePath, JsonSerializer.Serialize(cache, Json));
		}
		catch (Exception ex) { _logger.LogWarning("[Records] cache write failed: " + ex.Message); }
	}

	public void Dispose() => _timer?.Dispose();
}
