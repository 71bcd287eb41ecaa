using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Diagnostics;
using AlveNix.Core.Services;

namespace AlveNix.Core.Records;

/// <summary>
/// Turns an email into a Records item.
///
/// A queue item is written to the store BEFORE the worker is woken, so a crash,
/// a closed laptop or an afternoon's offline time cannot lose it. A failure
/// leaves the email flagged "Failed" with the reason, never silently cleared.
/// </summary>
public partial class FilingService : IAsyncDisposable
{
    // How many times a copy may fail before it is handed to the user to decide
    // about, rather than retried forever.
    private const int MaxAttempts = 20;

    private readonly IDataStore _store;
    private readonly RecordsApiClient _api;
    private readonly RecordsSession _session;
    private readonly AccountManagerService _accounts;
    private readonly ILoggerService _logger;
    private readonly RecommendationEngine _engine;

    private CancellationTokenSource? _cts;
    private Task? _worker;
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);

    /// <summary>
    /// Mail that has not been filed yet but has a confident recommendation, so the
    /// inbox can show "this looks like a Board Meeting invoice".
    ///
    /// Unlike everything else here this is advisory only — nothing acts on it
    /// without the user, so it is safe to recompute rather than persist.
    /// </summary>
    public IReadOnlyList<Nudge> Nudges { get; private set; } = Array.Empty<Nudge>();

    public sealed class Nudge
    {
        public EmailMessage Email { get; init; } = null!;
        public FilingRecommendation Recommendation { get; init; } = null!;
        public string Destination { get; init; } = string.Empty;
        public string Subject => Email.Subject;
        public string From => Email.From;
        public DateTime ReceivedDate => Email.ReceivedDate;
        public string Reason => Recommendation.Reason;
    }

    public FilingService(
        IDataStore store,
        RecordsApiClient api,
        RecordsSession session,
        AccountManagerService accounts,
        ILoggerService logger,
        RecommendationEngine engine,
        AlveNix.Core.Services.EmailSyncService? syncService = null)
    {
        _store = store;
        _api = api;
        _session = session;
        _accounts = accounts;
        _logger = logger;
        _engine = engine;
        _sync = syncService;
        _rules = new FolderFilingRuleStore(FolderFilingRuleStore.DefaultPath());
        _rules.Changed += () =>
        {
            lock (_folderParents) _folderParents.Clear();
            RulesChanged?.Invoke();
        };
    }

    /// <summary>
    /// Folder paths only mean something inside one account, so folder rules are
    /// always keyed by account AND folder. Keying by folder alone would let Inbox
    /// on one account inherit a rule made for a different one.
    /// </summary>
    private readonly FolderFilingRuleStore _rules;
    public FolderFilingRuleStore Rules => _rules;

    // Whether the Portal keeps folder rules: null until it has answered.
    private bool? _serverRules;

    /// <summary>Fires when a folder rule was added or removed, so the UI can re-render.</summary>
    public event Action? RulesChanged;

    public event Action<string>? FilingStateChanged;
    public event Action<FilingQueueItem, string>? Filed;
    public event Action<IReadOnlyList<Nudge>>? NudgesChanged;

    /// <summary>
    /// Works out which mail in the inbox looks like something already filed, so
    /// those messages can carry a "Looks like &lt;X&gt;" badge without the user
    /// opening each one.
    /// </summary>
    public async Task RefreshNudgesAsync(CancellationToken ct = default)
    {
        using var _cid = Correlation.Begin("nudge");

        // Nudges are only worth computing while the app is in the foreground.
        if (AppActivity.IsInBackground) return;

        if (!_session.IsEnabled || _session.MasterData == null)
        {
            // The event is raised only when something was showing, so a disabled session does not
            // spam empty updates.
            if (Nudges.Count > 0)
            {
                Nudges = Array.Empty<Nudge>();
                NudgesChanged?.Invoke(Nudges);
            }
            return;
        }

        var found = new List<Nudge>();

        // Scans every account's INBOX, deliberately not filtered to the active account.
        foreach (var account in _accounts.Accounts.ToList())
        {
            try
            {
                // Sixty candidates per account per pass, before the final cut to twenty.
                var candidates = await _store.GetUnreconciledFilingCandidatesAsync(account.Id, "INBOX", 60);
                // One batched check for the whole page, not one round trip each —
                // this is what catches a message the user filed by hand.
                var threads = await ThreadPlacementsAsync(candidates, ct);
                foreach (var c in candidates)
                {
                    // Returns without publishing, so a cancelled pass leaves the previous Nudges
                    // in place.
                    if (ct.IsCancellationRequested) return;

                    // If this conversation is already filed somewhere, the answer
                    // is known — act on it (or offer it) instead of guessing from
                    // the message's content.
                    if (threads.TryGetValue(c.Id, out var hits) && await FollowThreadInboundAsync(c, hits, found, ct))
                        continue;

                    var rec = await _engine.RecommendLocalAsync(c, ct);
                    // A recommendation with no destination, or with no confidence, is neither
                    // offered nor filed.
                    if (rec == null || !rec.HasDestination || rec.Confidence == RecommendationConfidence.None) continue;

                    // A high-confidence recommendation can file straight away when
                    // settings allow it, as long as it stays at or below Internal and
                    // the destination accepts automatic filing.
                    if (_session.AutoFiles
                        && rec.Confidence == RecommendationConfidence.High
                        && !rec.NotARecord
                        && !c.IsConfidential
                        && (_session.DocumentType(rec.DocumentTypeId)?.DefaultSensitivity ?? RecordSensitivity.Internal) <= RecordSensitivity.Internal
                        && rec.WorkspaceId is { } autoWs
                        && _session.CanAutoFileTo(autoWs, rec.FolderId))
                    {
                        var sens = _session.DocumentType(rec.DocumentTypeId)?.DefaultSensitivity ?? RecordSensitivity.Internal;
                        await EnqueueAsync(c, new FilingChoice
                        {
                            WorkspaceId = autoWs,
                            FolderId = rec.FolderId,
                            DocumentTypeId = rec.DocumentTypeId,
                            Sensitivity = sens,
                        }, rec, automatic: true, ct: ct);
                        _logger.LogInformation(
                            $"[Records] auto-filed uid={c.Uid} into {_session.DestinationLabel(rec.WorkspaceId, rec.FolderId)} ({rec.Reason})");
                        continue;
                    }

                    found.Add(new Nudge
                    {
                        Email = c,
                        Recommendation = rec,
                        Destination = _session.DestinationLabel(rec.WorkspaceId, rec.FolderId),
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning("Records: nudge scan failed for " + account.Id + ": " + ex.Message);
            }
        }

        // Newest first, capped: 60 squiggles is noise, not a suggestion.
        Nudges = found
            .OrderByDescending(n => n.ReceivedDate)
            .Take(20)
            .ToList();
        NudgesChanged?.Invoke(Nudges);
    }

    private readonly EmailSyncService? _sync;

    private void OnFolderSynced(string folderPath)
    {
        if (!_session.IsEnabled) return;
        // Runs off the sync thread. Rules are applied before reconcile, so new mail is queued
        // before the Portal is asked what is already filed.
        _ = Task.Run(async () =>
        {
            try
            {
                await ApplyFolderRulesAsync(folderPath);
                await ReconcileFolderAsync(folderPath);
            }
            catch (Exception ex) { _logger.LogWarning("[Records] post-sync filing pass failed for " + folderPath + ": " + ex.Message); }
        });
    }

    /// <summary>
    /// Asks for a fresh look at a rule folder when the server reports that its
    /// counts changed. Only folders that have a rule are synced, and each at most
    /// once every 30 seconds.
    /// </summary>
    private readonly Dictionary<string, DateTime> _ruleSyncRequestedAt = new();

    private void OnFolderCountsChanged(string accountId, string folderPath)
    {
        if (_sync == null || !_session.IsEnabled || _rules.IsEmpty || string.IsNullOrEmpty(folderPath)) return;
        // Only folders that actually have a rule are worth a round trip.
        if (RuleFor(accountId, folderPath) == null) return;

        var key = accountId + "|" + folderPath;
        lock (_ruleSyncRequestedAt)
        {
            // At most one requested sync per account and folder every 30 seconds. Entries are
            // never removed, so the map holds one row per rule folder seen.
            if (_ruleSyncRequestedAt.TryGetValue(key, out var last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(30)) return;
            _ruleSyncRequestedAt[key] = DateTime.UtcNow;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _sync.SynchronizeFolderAsync(accountId, folderPath, false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[Records] folder-rule sync of " + folderPath + " failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Caches every account's folder parents, so subfolder rules can resolve
    /// without a store lookup while the user is walking the tree. Refreshed
    /// after two minutes because folders are created and deleted mid-session.
    /// </summary>
    private readonly Dictionary<string, (DateTime Cached, Dictionary<string, string?> Parents)> _folderParents = new();

    private async Task<Dictionary<string, string?>> GetFolderParentsAsync(string accountId, bool refresh = false)
    {
        lock (_folderParents)
        {
            // Two minutes of reuse. With refresh set, the cache is bypassed but the fresh result
            // is still stored.
            if (!refresh && _folderParents.TryGetValue(accountId, out var hit)
                && DateTime.UtcNow - hit.Cached < TimeSpan.FromMinutes(2))
                return hit.Parents;
        }

        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        var folders = await _store.GetFoldersAsync(accountId) ?? new List<Folder>();
        foreach (var f in folders)
        {
            if (string.IsNullOrEmpty(f.Path)) continue;
            // Empty parent paths are stored as null, so IsUnder and Resolve stop at the top level.
            parents[f.Path] = string.IsNullOrEmpty(f.ParentPath) ? null : f.ParentPath;
        }

        lock (_folderParents)
        {
            _folderParents[accountId] = (DateTime.UtcNow, parents);
        }
        return parents;
    }

    /// <summary>
    /// The rule that decides a folder, with the most specific mapping winning.
    /// Null when nothing applies — the common case.
    /// </summary>
    public FolderFilingRule? RuleFor(string accountId, string folderPath)
    {
        if (_rules.IsEmpty) return null;
        Dictionary<string, string?>? parents;
        lock (_folderParents)
        {
            parents = _folderParents.TryGetValue(accountId, out var hit) ? hit.Parents : null;
        }
        // Reads only what is already cached and never awaits the store. If this account's tree has
        // not been loaded, parent lookups return null and only a rule on the exact folder can
        // match.
        return FolderRuleLogic.Resolve(_rules.All(), accountId, folderPath,
            path => parents != null && parents.TryGetValue(path, out var p) ? p : null);
    }

    /// <summary>
    /// Loads every account's folder tree into the cache ahead of time, so the
    /// places picker opens with its subfolder pickers already fed.
    /// </summary>
    public async Task WarmFolderTreesAsync()
    {
        foreach (var account in _accounts.Accounts.ToList())
        {
            // A failed folder load is skipped. That account's rules then resolve without parents
            // until the tree loads.
            try { await GetFolderParentsAsync(account.Id); } catch { }
        }
    }

    /// <summary>
    /// Files anything that arrives in this folder, into one or more places.
    ///
    /// A folder rule files automatically, so it can file at most as Internal and
    /// only into places that accept automatic filing.
    ///
    /// BASELINES EVERYTHING ALREADY IN THE FOLDER, and in its subfolders when
    /// they are included, so a folder with years of mail in it does not
    /// retroactively swallow all of it. Rules file the NEXT one.
    /// </summary>
    public async Task<FolderFilingRule> SetFolderRuleAsync(
        string accountId,
        string folderPath,
        IReadOnlyList<FolderRuleLocation> locations,
        RecordSensitivity sensitivity,
        bool includeSubfolders)
    {
        // Enforced here as well as in the picker, because the rule files automatically with no
        // user in the loop.
        if (sensitivity > RecordSensitivity.Internal)
            throw new ArgumentException(
                "A folder rule files automatically, so it cannot file above Internal.", nameof(sensitivity));

        // Duplicate locations are collapsed before the limit check, so repeating one place does
        // not count against the limit. Five is the ceiling even if the session allows more.
        var distinct = locations.DistinctBy(l => (l.WorkspaceId, l.FolderId)).ToList();
        var limit = Math.Min(5, _session.MaxPlacementsPerMessage);
        if (distinct.Count == 0 || distinct.Count > limit)
            throw new ArgumentException($"Choose between 1 and {limit} filing locations.", nameof(locations));

        if (distinct.Any(l => !_session.CanAutoFileTo(l.WorkspaceId, l.FolderId)))
            throw new InvalidOperationException(
                "One of those locations can't be filed into automatically — it may be view-only for you, or kept for people to file by hand.");

        // Baseline FIRST and in every folder the rule will cover, so the messages
        // already sitting there aren't swept up the moment the rule lands.
        await BaselineAsync(accountId, folderPath, includeSubfolders);

        var rule = new FolderFilingRule
        {
            AccountId = accountId,
            FolderPath = folderPath,
            MailboxAddress = MailboxOf(accountId),
            Locations = distinct
                .Select(l => new FolderRuleLocation
                {
                    WorkspaceId = l.WorkspaceId,
                    FolderId = l.FolderId,
                    Path = l.Path,
                })
                .ToList(),
            Sensitivity = sensitivity,
            IncludeSubfolders = includeSubfolders,
            CreatedUtc = DateTime.UtcNow,
        };
        // Known-unsupported (an older Portal) is decided without trying again; an
        // uncertain state uploads.
        rule.PendingUpload = _serverRules != false;
        // Any pending delete for the same mailbox and folder is dropped first. Otherwise the next
        // rule sync would send the delete and remove the rule just set.
        _rules.ClearPendingDelete(rule.MailboxAddress, folderPath);
        _rules.Set(rule);
        _logger.LogInformation($"[Records] folder rule set: {folderPath} -> {rule.Describe} (subfolders {(includeSubfolders ? "included" : "not included")})");

        if (rule.PendingUpload) UploadRuleAsync(rule).SafeFireAndForget(_logger, "folder-rule upload");
        return rule;
    }

    /// <summary>
    /// Create and file in one step. See <see cref="RecordsApiClient.CreateWorkspaceWhileFilingAsync"/>
    /// for why this is not the Records app's create path.
    /// </summary>
    public async Task<RecordsApiClient.CreateWorkspaceResult> CreateWorkspaceWhileFilingAsync(
        Guid collectionId, string name, string address)
    {
        var res = await _api.CreateWorkspaceWhileFilingAsync(collectionId, name, address);
        if (res.Id != null)
        {
            _logger.LogInformation($"[Records] added a new workspace while filing ({res.Id})");

            // Know the workspace now, not at the next poll — otherwise filing into
            // it straight away fails with "not visible to you".
            await _session.RefreshAsync();
        }
        return res;
    }

    /// <summary>
    /// Stop auto-filing a folder. Existing records are untouched — removing a rule
    /// should not reach back into what has already been filed.
    ///
    /// The Portal looks rules up by mailbox ADDRESS, the app by ACCOUNT ID, so the
    /// removal is sent by the address stored on the rule, falling back to the
    /// account's current address.
    /// </summary>
    public bool ClearFolderRule(string accountId, string folderPath)
    {
        var stored = _rules.Get(accountId, folderPath)?.MailboxAddress;
        // Prefers the address saved with the rule, because the account's address may have changed
        // since the rule was made, and the Portal keys rules by the address it was given.
        var mailbox = !string.IsNullOrEmpty(stored) ? stored : MailboxOf(accountId);

        var removed = _rules.Remove(accountId, folderPath);
        // Only removals that actually happened, on a Portal not known to lack rules, with a known
        // mailbox, are sent up. With an empty mailbox the rule goes only from this device.
        if (removed && _serverRules != false && mailbox.Length > 0)
        {
            // Kept as a pending delete until the Portal confirms, so a later sync
            // cannot bring the rule back.
            _rules.AddPendingDelete(mailbox, folderPath);
            Task.Run(async () =>
            {
                var res = await _api.DeleteFolderRuleAsync(mailbox, folderPath);
                // An unsupported answer also clears the marker, since a Portal with no rules will
                // never hold this one. Any other failure keeps it for the next sync to retry.
                if (res.Ok || res.Unsupported) _rules.ClearPendingDelete(mailbox, folderPath);
            }).SafeFireAndForget(_logger, "folder-rule delete");
        }
        return removed;
    }

    /// <summary>
    /// Marks everything already in the folder (and its subfolders when included)
    /// as seen, so a rule only files mail that arrives after it was set.
    /// </summary>
    private async Task<int> BaselineAsync(string accountId, string folderPath, bool includeSubfolders)
    {
        // Refreshed here so subfolders created since the last cache fill are baselined too. A
        // missed one would have all its existing mail filed on the first pass.
        var parents = await GetFolderParentsAsync(accountId, refresh: true);
        var covered = new List<string> { folderPath };
        if (includeSubfolders)
            covered.AddRange(parents.Keys.Where(k => k != folderPath && IsUnder(parents, k, folderPath)));

        foreach (var path in covered)
        {
            var uids = await _store.GetEmailUidsAsync(path, accountId);
            // An empty folder baselines at 0, so every UID that later arrives is above the mark
            // and is filed.
            _rules.SetHighWater(accountId, path, uids.Count == 0 ? 0u : uids.Max());
        }
        return covered.Count;
    }

    /// <summary>
    /// Lowercased and trimmed so addresses compare the same way the Portal side is keyed. Returns
    /// empty for an unknown account, which callers treat as "cannot upload".
    /// </summary>
    private string MailboxOf(string accountId)
        => _accounts.Accounts.FirstOrDefault(a => a.Id == accountId)?.EmailAddress.Trim().ToLowerInvariant()
           ?? string.Empty;

    /// <summary>True when the Portal is the source of truth for what is filed where.</summary>
    public bool RulesFollowUser => _serverRules == true;

    private static FolderSyncRuleDto ToDto(FolderFilingRule r) => new()
    {
        MailboxAddress = r.MailboxAddress,
        FolderPath = r.FolderPath,
        IncludeSubfolders = r.IncludeSubfolders,
        Sensitivity = r.Sensitivity,
        Locations = r.Locations.Select(l => new FolderSyncLocationDto
        {
            WorkspaceId = l.WorkspaceId,
            FolderId = l.FolderId,
            Path = l.Path,
        }).ToList(),
    };

    private async Task UploadRuleAsync(FolderFilingRule rule)
    {
        // A rule with no mailbox stays PendingUpload and is retried once its address is filled in
        // during a sync.
        if (string.IsNullOrEmpty(rule.MailboxAddress)) return;

        var res = await _api.PutFolderRuleAsync(ToDto(rule));
        if (res.Unsupported)
        {
            // Marked uploaded even though nothing was stored, so the rule is not offered again to
            // a Portal that cannot keep it.
            _serverRules = false;
            _rules.MarkUploaded(rule.AccountId, rule.FolderPath);
            return;
        }
        if (res.Ok)
        {
            _serverRules = true;
            _rules.MarkUploaded(rule.AccountId, rule.FolderPath);
        }
        else _logger.LogWarning(
            $"[Records] folder rule for {rule.FolderPath} not saved to the Portal yet ({res.Error ?? "unreachable"}) - will retry");
    }

    private readonly SemaphoreSlim _ruleSyncGate = new(1, 1);
    private DateTime _lastRuleSyncUtc = DateTime.MinValue;

    /// <summary>
    /// Fetches the signed-in user's rules and reconciles them with this device.
    ///
    /// An EMPTY answer is accepted, not treated as a failure: removing the last
    /// rule elsewhere has to clear it here, and "nothing here" is a real answer.
    /// Only an unsupported answer is "feature absent".
    /// </summary>
    public async Task SyncFolderRulesAsync(CancellationToken ct = default)
    {
        if (!_session.IsEnabled || !_session.CanFile || _session.UserId is not { } userId) return;
        if (_serverRules == false) return;
        // At most one sync a minute. The timestamp is set inside the gate, so a sync that returns
        // early before that point does not count toward the minute.
        if (DateTime.UtcNow - _lastRuleSyncUtc < TimeSpan.FromSeconds(60)) return;

        // Two overlapping syncs could push a list missing rules added since the
        // first snapshot. Single-flight via a zero-timeout wait.
        if (!await _ruleSyncGate.WaitAsync(0, ct)) return;

        try
        {
            _lastRuleSyncUtc = DateTime.UtcNow;

            // Deletions first, independently of everything below — keeping the
            // marker until it lands is what stops a sync from resurrecting the rule.
            foreach (var (mailbox, path) in _rules.PendingDeletes())
            {
                var gone = await _api.DeleteFolderRuleAsync(mailbox, path, ct);
                // Stops the whole sync. With no rule support on the Portal there is nothing to
                // import or fetch.
                if (gone.Unsupported) { _serverRules = false; return; }
                if (gone.Ok) _rules.ClearPendingDelete(mailbox, path);
            }

            var outgoing = _rules.All()
                .Select(r =>
                {
                    // A rule added before its account's address was known: fill it
                    // from the account so the upload can land.
                    if (string.IsNullOrEmpty(r.MailboxAddress)) r.MailboxAddress = MailboxOf(r.AccountId);
                    return r;
                })
                .Where(r => r.MailboxAddress.Length > 0) // still unusable after the fill — don't upload a guess
                .ToList();

            // Imported once per user: the first sync has to send this device's
            // rules up, but every later one only sends what changed here, so a
            // newer rule made on another device is not overwritten.
            RecordsApiClient.FolderRulesResult result;
            // ImportedFor holds a user id as a string. A different user signing in on this device
            // triggers a fresh import of the local rules.
            if (_rules.ImportedFor != userId.ToString())
            {
                result = await _api.ImportFolderRulesAsync(outgoing.Select(ToDto).ToList(), ct);
                // Not marked on failure, so the next sync offers it again.
                if (result.Ok) _rules.ImportedFor = userId.ToString();
            }
            else
            {
                // Local edits are pushed before the fetch, so the list fetched next already
                // contains them and ReplaceAll does not drop them.
                foreach (var r in outgoing.Where(r => r.PendingUpload)) await UploadRuleAsync(r);
                result = await _api.GetFolderRulesAsync(ct);
            }

            if (result.Unsupported)
            {
                _serverRules = false;
                _logger.LogInformation("[Records] this Portal keeps no folder rules - they stay on this device");
                return;
            }
            // A failed or empty-bodied fetch leaves local rules as they are. An Ok answer with an
            // empty list still falls through and clears them.
            if (!result.Ok || result.Rules == null) return; // unreachable; keep local rules

            _serverRules = true;

            // The Portal answers by mailbox ADDRESS; the app works by account id,
            // so map across here and drop anything aimed at an account this device
            // does not have. Matched case-insensitively.
            var mapped = new List<FolderFilingRule>();
            foreach (var dto in result.Rules)
            {
                var matches = _accounts.Accounts.Where(a => string.Equals(
                    a.EmailAddress.Trim(), dto.MailboxAddress, StringComparison.OrdinalIgnoreCase));
                // One Portal rule maps to every local account with that address, so two accounts
                // on the same mailbox each get their own copy.
                foreach (var account in matches)
                {
                    mapped.Add(new FolderFilingRule
                    {
                        AccountId = account.Id,
                        FolderPath = dto.FolderPath,
                        MailboxAddress = dto.MailboxAddress.ToLowerInvariant(),
                        IncludeSubfolders = dto.IncludeSubfolders,
                        Sensitivity = dto.Sensitivity,
                        Locations = dto.Locations.Select(l => new FolderRuleLocation
                        {
                            WorkspaceId = l.WorkspaceId,
                            FolderId = l.FolderId,
                            Available = l.Available,
                            Path = l.Path ?? _session.DestinationLabel(l.WorkspaceId, l.FolderId),
                        }).ToList(),
                    });
                }
            }

            // A rule that arrived from ANOTHER device has to be baselined here,
            // or its first pass would file every message already in the folder.
            var known = _rules.All().Select(r => (r.AccountId, r.FolderPath)).ToHashSet();
            foreach (var rule in mapped.Where(r => !known.Contains((r.AccountId, r.FolderPath))))
                await BaselineAsync(rule.AccountId, rule.FolderPath, rule.IncludeSubfolders);

            // Replaces the whole local set with the Portal's, so a rule deleted on another device
            // disappears here.
            var incoming = _rules.ReplaceAll(mapped);

            // Parent paths may have changed; rebuild them lazily on next lookup.
            lock (_folderParents) _folderParents.Clear();
            if (incoming.Count > 0)
                _logger.LogInformation($"[Records] {incoming.Count} folder rule(s) from your other devices - existing mail in them is left alone");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("[Records] folder rule sync failed: " + ex.Message);
        }
        finally
        {
            _ruleSyncGate.Release();
        }
    }

    /// <summary>
    /// Walks up the parent chain from path, never counting path itself as its own ancestor. The
    /// guard stops after 32 steps, so a cycle in the cached parents cannot loop forever, and a
    /// folder nested deeper than that reads as not under the ancestor.
    /// </summary>
    private static bool IsUnder(Dictionary<string, string?> parents, string path, string ancestor)
    {
        var current = parents.TryGetValue(path, out var p) ? p : null;
        for (var guard = 0; current != null && guard < 32; guard++)
        {
            if (string.Equals(current, ancestor, StringComparison.Ordinal)) return true;
            current = parents.TryGetValue(current, out var n) ? n : null;
        }
        return false;
    }

    private readonly SemaphoreSlim _ruleGate = new(1, 1);

    /// <summary>
    /// Files whatever newly arrived in a folder, exactly once, and never anything
    /// that landed there before the rule existed.
    /// </summary>
    public async Task ApplyFolderRulesAsync(string folderPath, CancellationToken ct = default)
    {
        using var _cid = Correlation.Begin("folder-rule");
        if (_rules.IsEmpty || string.IsNullOrEmpty(folderPath)) return;
        if (!_session.IsEnabled || !_session.CanFile || _session.MasterData == null) return;

        // Serialised: this is dispatched from every folder sync, and two overlapping
        // passes would both enqueue the same messages. The rule is resolved after
        // taking the lock, which is what lets a removal win when it raced a pass
        // that was already waiting.
        await _ruleGate.WaitAsync(ct);
        try
        {
            foreach (var account in _accounts.Accounts.ToList())
            {
                if (ct.IsCancellationRequested) return;

                // Uses the cached parent map, which may be up to two minutes old. A folder created
                // since then resolves as having no parent, so only a rule on the folder itself can
                // apply to it.
                var parents = await GetFolderParentsAsync(account.Id);
                var rule = FolderRuleLogic.Resolve(_rules.All(), account.Id, folderPath,
                    path => parents.TryGetValue(path, out var p) ? p : null);
                if (rule == null) continue;

                var targets = rule.Locations.Where(l => l.Available && _session.CanAutoFileTo(l.WorkspaceId, l.FolderId)).ToList();
                if (targets.Count == 0)
                {
                    _logger.LogWarning(
                        $"[Records] folder rule for {folderPath} points only at places you can no longer file into automatically ({rule.Describe}) - nothing filed");
                    continue;
                }

                var mailboxUids = await _store.GetEmailUidsAsync(folderPath, account.Id);
                var high = _rules.GetHighWater(account.Id, folderPath);
                // The plan compares the stored high-water UID against what is in the folder now.
                // Only UIDs above it are candidates, and a large jump or a first look at a folder
                // that already holds mail comes back as a baseline with nothing to file.
                var plan = FolderRuleLogic.Plan(high, mailboxUids);

                if (plan.Outcome == FolderScanOutcome.BaselinedBulk)
                    _logger.LogWarning($"[Records] {folderPath}: more than 25 messages appeared in one pass " +
                                       "- treated as a bulk change (restore/first sync), not filed");
                else if (plan.Outcome == FolderScanOutcome.BaselinedExisting)
                    _logger.LogInformation($"[Records] {folderPath}: first seen under a rule and already holds mail - left alone");

                if (plan.ToFile.Count > 0)
                {
                    var openQueue = await _store.GetFilingQueueAsync(includeTerminal: false);

                    foreach (var uid in plan.ToFile)
                    {
                        var email = await _store.GetEmailByIdAsync(EmailMessage.BuildId(account.Id, folderPath, uid));
                        // A rule is a route in, so it gets its own confidentiality
                        // check rather than trusting everything downstream to catch it.
                        if (email == null || email.IsConfidential) continue;

                        // How many places this message already holds or is already
                        // heading for. The cap is per MESSAGE, and the rule's order
                        // decides which places fit when there are more than allowed.
                        var placements = email.GetPlacements();
                        // Queued-but-unfinished rows count toward the per-message cap alongside
                        // existing placements. Without them, two passes could each see room and
                        // together overshoot the limit.
                        var held = placements.Count + openQueue.Count(i => i.EmailId == email.Id);

                        foreach (var t in targets)
                        {
                            // Targets keep the rule's order, so when the cap is reached the
                            // earlier locations win and the rest are dropped for this message.
                            if (held >= _session.MaxPlacementsPerMessage) break;

                            // Already there, or already queued to go there.
                            var already = placements.Any(pl => pl.SameLocation(t.WorkspaceId, t.FolderId))
                                       || openQueue.Any(i => i.EmailId == email.Id
                                                          && i.TargetWorkspaceId == t.WorkspaceId
                                                          && i.TargetFolderId == t.FolderId);
                            if (already) continue;

                            await EnqueueAsync(email, new FilingChoice
                            {
                                WorkspaceId = t.WorkspaceId,
                                FolderId = t.FolderId,
                                Sensitivity = rule.Sensitivity,
                            }, null, automatic: true, ct: ct);
                            // Counted locally so later targets in the same loop see the slot as
                            // taken. The open-queue snapshot above is not reloaded.
                            held++;
                        }
                    }
                    _logger.LogInformation($"[Records] folder rule: {plan.ToFile.Count} message(s) that arrived in {folderPath} queued for {rule.Describe}");
                }

                // Advance whatever was planned this pass, INCLUDING a baseline — otherwise
                // the next pass would re-examine the same backlog every time.
                _rules.SetHighWater(account.Id, folderPath, plan.NewHighWater);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("[Records] folder-rule pass failed for " + folderPath + ": " + ex.Message);
        }
        finally { _ruleGate.Release(); }
    }

    /// <summary>
    /// How long an answer is kept, keyed by email. Most of what is shown is
    /// already filed, so without this every page switch, inbox refresh and
    /// folder sync asked for the same threads again.
    /// </summary>
    private readonly Dictionary<string, (DateTime Cached, List<PlacementDto> Hits)> _threadCache = new();

    /// <summary>
    /// Looks up every candidate on the Portal in batches and returns the ones
    /// whose thread already has a place.
    /// </summary>
    public async Task<Dictionary<string, List<PlacementDto>>> ThreadPlacementsAsync(
        IReadOnlyCollection<EmailMessage> emails, CancellationToken ct = default)
    {
        var result = new Dictionary<string, List<PlacementDto>>();
        if (!_session.IsEnabled || emails.Count == 0) return result;

        var now = DateTime.UtcNow;
        var uncached = new List<EmailMessage>();
        lock (_threadCache)
        {
            foreach (var e in emails)
            {
                // A cached empty answer also counts as fresh, so a thread found unfiled is not
                // asked about again until RecheckEvery passes.
                if (_threadCache.TryGetValue(e.Id, out var cached) && now - cached.Cached < ThreadFollow.RecheckEvery)
                {
                    if (cached.Hits.Count > 0) result[e.Id] = cached.Hits;
                    continue;
                }
                uncached.Add(e);
            }

            // Drop the stale, so the cache does not grow for ever.
            if (_threadCache.Count > 2000)
                foreach (var key in _threadCache.Where(kv => now - kv.Value.Cached > TimeSpan.FromHours(1))
                                                .Select(kv => kv.Key).ToList())
                    _threadCache.Remove(key);
        }
        if (uncached.Count == 0) return result;

        // Capped per request, so a huge folder costs a few bounded calls rather
        // than one enormous one.
        foreach (var chunk in uncached.Chunk(15))
        {
            var found = await _api.LookupBySourceIdsAsync(
                chunk.SelectMany(RecommendationEngine.ThreadKeys).Distinct(), ct);

            foreach (var email in chunk)
            {
                // A message collects hits from every one of its thread keys, so a conversation
                // filed in two places yields both.
                var hits = RecommendationEngine.ThreadKeys(email)
                    .Where(found.ContainsKey)
                    .SelectMany(k => found[k])
                    .ToList();
                // Entries are stamped with the time taken before the lookup began, so a slow
                // lookup ages from when it was requested.
                lock (_threadCache) _threadCache[email.Id] = (now, hits);
                if (hits.Count > 0) result[email.Id] = hits;
            }
        }

        return result;
    }

    /// <summary>
    /// Handles one message whose thread is already filed somewhere. Returning
    /// false, when there is nowhere to follow it to, lets the caller fall back
    /// to the content-based recommendation.
    /// </summary>
    private async Task<bool> FollowThreadInboundAsync(EmailMessage c, List<PlacementDto> hits, List<Nudge> nudges, CancellationToken ct)
    {
        var plan = ThreadFollow.Plan(hits, _session.CanFileTo,
            c.GetPlacements().Select(p => (p.WorkspaceId, p.FolderId)),
            _session.MaxPlacementsPerMessage);
        // No automatic target means the thread's places are all out of reach or already held, so
        // the caller falls back to content.
        if (plan.Auto.Count == 0) return false;

        // Confidential mail is never filed by following its thread. It is only offered, as below.
        if (_session.FollowsThreads && !c.IsConfidential)
        {
            foreach (var t in plan.Auto)
                await EnqueueAsync(c, new FilingChoice
                {
                    WorkspaceId = t.WorkspaceId,
                    FolderId = t.FolderId,
                    Sensitivity = t.Sensitivity,
                }, null, automatic: true, ct: ct);

            _logger.LogInformation($"[Records] thread-follow: uid={c.Uid} filed to {plan.Auto.Count} place(s) already holding this conversation");
            return true;
        }

        // Asking is still worth doing: the user is one click from the right
        // workspace rather than several.
        var t0 = plan.Auto[0];
        var destination = _session.DestinationLabel(t0.WorkspaceId, t0.FolderId);
        var by = string.IsNullOrWhiteSpace(t0.FiledByName) ? string.Empty : " by " + t0.FiledByName;
        nudges.Add(new Nudge
        {
            Email = c,
            Destination = destination,
            Recommendation = new FilingRecommendation
            {
                Source = RecommendationSource.Memory,
                Confidence = RecommendationConfidence.High,
                WorkspaceId = t0.WorkspaceId,
                FolderId = t0.FolderId,
                Reason = "Earlier message in this conversation was filed to " + destination + by + ".",
            },
        });
        return true;
    }

    private string? _lastQueueShape;

    /// <summary>
    /// Whatever was Processing when the app last went down goes back to Retry.
    ///
    /// Without this a filing that died with the process would sit at "Filing…"
    /// forever. Harmless when nothing was mid-flight.
    /// </summary>
    private async Task RecoverInterruptedAsync()
    {
        try
        {
            var all = await _store.GetFilingQueueAsync(includeTerminal: false);
            var stuck = all.Where(i => i.Status == "Processing").ToList();
            foreach (var i in stuck)
            {
                // Due at once, with the attempt count untouched, so an interrupted filing keeps
                // its place toward the give-up cap.
                i.Status = "Retry";
                i.NextAttemptUtc = DateTime.UtcNow;
                await _store.UpsertFilingQueueItemAsync(i);
            }
            if (stuck.Count > 0)
                _logger.LogInformation($"[Records] {stuck.Count} filing(s) interrupted by the last shutdown put back to Retry.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Records] could not recover interrupted filings: " + ex.Message);
        }
    }

    /// <summary>
    /// Dismisses a best-guess nudge for this message and records the dismissal
    /// as the recommendation's outcome.
    /// </summary>
    public async Task DismissNudgeAsync(Nudge nudge)
    {
        nudge.Email.NudgeDismissed = true;
        await _store.UpdateFilingStateAsync(nudge.Email);
        // Records the dismissal for the recommendation shown with the nudge.
        if (nudge.Recommendation is { } r)
            RecordOutcome(nudge.Email, r, RecommendationOutcome.Dismissed);
        // Removed by email id, so any other nudge for the same message goes too.
        Nudges = Nudges.Where(n => n.Email.Id != nudge.Email.Id).ToList();
        NudgesChanged?.Invoke(Nudges);
    }

    /// <summary>
    /// Starts the background worker and re-arms anything that was mid-flight
    /// when the app last went down.
    /// </summary>
    public void Start()
    {
        // A second Start is ignored, so event handlers are not subscribed twice.
        if (_worker != null)
        {
            _logger.LogWarning("[Records] filing worker already started — ignoring");
            return;
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Recovery runs before the loop starts, so items left at Processing are due on the first
        // pass.
        _worker = Task.Run(async () => { await RecoverInterruptedAsync(); await RunAsync(token); });

        if (_sync != null)
        {
            _sync.SyncCompleted += OnFolderSynced;
            _sync.FolderCountsChanged += OnFolderCountsChanged;
        }

        // Re-sync rules whenever the session changes, not at the next launch. The
        // feature gate lives inside the sync, not out here.
        _session.Changed += () => SyncFolderRulesAsync().SafeFireAndForget(_logger, "SyncFolderRulesAsync");
        SyncFolderRulesAsync().SafeFireAndForget(_logger, "SyncFolderRulesAsync");
        _logger.LogInformation("[Records] filing worker started");
    }

    /// <summary>
    /// Queues a filing. The destination is stored per queue item, so the same
    /// message can be filed to several places without them racing over a
    /// single "target".
    /// </summary>
    public async Task<FilingQueueItem> EnqueueAsync(
        EmailMessage email, FilingChoice choice,
        FilingRecommendation? shown,
        bool automatic = false,
        CancellationToken ct = default,
        string? moveFromRecordId = null,
        string? conversationKey = null,
        string? conversationTitle = null)
    {
        var tenantId = _session.MasterData != null
            ? Guid.Empty // resolved server-side; kept here for queue bookkeeping readability
            : Guid.Empty;

        var item = new FilingQueueItem
        {
            AccountId = email.AccountId,
            EmailId = email.Id,
            FolderPath = string.IsNullOrEmpty(email.FolderPath) ? "INBOX" : email.FolderPath,
            Uid = email.Uid,
            Subject = email.Subject ?? "(No Subject)",
            TenantId = tenantId,
            TargetWorkspaceId = choice.WorkspaceId,
            TargetFolderId = choice.FolderId,
            DocumentTypeId = choice.DocumentTypeId,
            Sensitivity = choice.Sensitivity.ToString(),
            ConversationId = choice.ConversationId,
            Automatic = automatic,
            SourceMessageId = email.MessageId,
            MoveFromRecordId = moveFromRecordId,
            ConversationKey = conversationKey,
            ConversationTitle = conversationTitle,
            // Accepted when the user kept the destination that was shown,
            // Changed when they chose another.
            //
            // Only when it WAS shown: a filing that never showed a recommendation
            // was not a decision, and writing one anyway would record an outcome
            // for something the user was never asked about.
            RecommendationJson = shown is null ? null : JsonSerializer.Serialize(
                new
                {
                    shown.Source, shown.RuleId, shown.ModelVersion,
                    Confidence = shown.Confidence.ToString(),
                    shown.Reason,
                    shown.WorkspaceId, shown.FolderId, shown.DocumentTypeId,
                    Outcome = shown.WorkspaceId == choice.WorkspaceId && shown.FolderId == choice.FolderId
                        ? RecommendationOutcome.Accepted
                        : RecommendationOutcome.Changed,
                },
                Json),
        };

        await _store.UpsertFilingQueueItemAsync(item);

        // Reflect "Pending" immediately so the badge turns orange without
        // waiting for the worker to pick it up.
        email.FilingStatus = "Pending";
        // A message that is already filed keeps its existing label while a second placement is
        // queued.
        if (!email.IsFiled)
            email.FiledLabel = _session.DestinationLabel(choice.WorkspaceId, choice.FolderId);
        await _store.UpdateFilingStateAsync(email);
        FilingStateChanged?.Invoke(email.Id);

        // Prove the row reached the store, and say so — "Pending" with nothing
        // behind it would otherwise look like the worker had gone quiet.
        var open = await _store.GetFilingQueueAsync(false);
        if (open.Any(i => i.Id == item.Id))
            _logger.LogInformation($"[Records] queued item={item.Id} emailId={email.Id} uid={email.Uid} ({open.Count} open)");
        else
            _logger.LogError($"[Records] queue write did NOT land for item={item.Id} emailId={email.Id} — the badge will sit at Pending with nothing to process");

        // Woken only after the row is stored, so the worker never looks before the item exists.
        _wake.Release();
        return item;
    }

    private async Task AddPlacementAsync(
        EmailMessage email, FilingPlacement placement,
        IEnumerable<PlacementDto>? alsoFiledTo = null)
    {
        var list = email.GetPlacements();
        // Any older entry for the same location is replaced, so re-filing to a place does not list
        // it twice.
        list.RemoveAll(p => p.SameLocation(placement.WorkspaceId, placement.FolderId));
        list.Add(placement);

        // Every OTHER place the server already holds this copy, so what the client
        // shows never disagrees with what the Portal does when you open the record.
        foreach (var dto in alsoFiledTo ?? Enumerable.Empty<PlacementDto>())
        {
            // Server-known places the message already shows are skipped. Local entries win over
            // server ones.
            if (list.Any(p => p.SameLocation(dto.WorkspaceId, dto.FolderId))) continue;
            var p = dto.ToPlacement(fromServer: true);
            // Never leave a placement without something to display.
            if (string.IsNullOrWhiteSpace(p.Path))
                p.Path = _session.DestinationLabel(dto.WorkspaceId, dto.FolderId) ?? string.Empty;
            list.Add(p);
        }

        email.SetPlacements(list);
        await _store.UpdateFilingStateAsync(email);
        FilingStateChanged?.Invoke(email.Id);
    }

    /// <summary>
    /// Files a whole conversation together.
    ///
    /// Everything is enqueued under one conversation key, so the messages are
    /// handled as a unit.
    /// </summary>
    public async Task<int> EnqueueConversationAsync(
        IReadOnlyList<EmailMessage> emails,
        FilingChoice choice,
        string title,
        FilingRecommendation? shown,
        CancellationToken ct = default)
    {
        // A fresh key per call, so two separate conversation filings never merge.
        var key = Guid.NewGuid().ToString("N");
        // Titles are cut to 500 characters. Shorter titles are kept whole.
        var shortTitle = title.Length > 500 ? title[..500] : title;
        var count = 0;
        // Already-filed messages are skipped and not counted in the return value.
        foreach (var e in emails.Where(e => !e.IsFiled))
        {
            await EnqueueAsync(e, choice, shown, automatic: false, ct: ct,
                conversationKey: key, conversationTitle: shortTitle);
            count++;
        }
        _wake.Release();
        return count;
    }

    /// <summary>Cancelling a filing that is already being processed is not possible.</summary>
    public async Task CancelAsync(string queueItemId)
    {
        var items = await _store.GetFilingQueueAsync(includeTerminal: false);
        var item = items.FirstOrDefault(i => i.Id == queueItemId);
        // Unknown or already-running items are ignored without error.
        if (item is null || item.Status == "Processing") return;

        item.Status = "Cancelled";
        await _store.UpsertFilingQueueItemAsync(item);
        await RefreshInFlightStateAsync(item.EmailId, items);
    }

    /// <summary>Manual retry short-circuits the backoff wait and resets the
    /// attempt counter so the item gets a fresh run rather than an
    /// immediate "gave up" on its very next failure.</summary>
    public Task RetryAsync(string queueItemId) => RetryNowAsync(queueItemId);

    private async Task RetryNowAsync(string queueItemId)
    {
        var items = await _store.GetFilingQueueAsync(includeTerminal: false);
        var item = items.FirstOrDefault(i => i.Id == queueItemId);
        if (item == null) return;

        item.Status = "Pending";
        item.NextAttemptUtc = DateTime.UtcNow;
        item.LastError = null;
        item.Attempts = 0;
        await _store.UpsertFilingQueueItemAsync(item);
        _wake.Release();
    }

    /// <summary>Re-queues every unfinished row for one email — what the
    /// "Retry all" button on a multi-place message row does. Resets
    /// attempts so a row that hit the give-up cap gets one fresh run.</summary>
    public async Task RetryAllAsync(string emailId)
    {
        var items = await _store.GetFilingQueueAsync(includeTerminal: false);
        var retriable = items.Where(i => i.EmailId == emailId
            && i.Status is "Failed" or "Retry" or "Pending").ToList();

        var any = false;
        foreach (var item in retriable)
        {
            item.Status = "Pending";
            item.NextAttemptUtc = DateTime.UtcNow;
            item.LastError = null;
            item.Attempts = 0;
            await _store.UpsertFilingQueueItemAsync(item);
            any = true;
        }
        // Nothing matched, so the badge is not touched and the worker is not woken.
        if (!any) return;
        await RefreshInFlightStateAsync(emailId);
        _wake.Release();
    }

    /// <summary>Cancels every not-yet-run placement for one email. In-flight
    /// `Processing` rows are left alone (matches the single-row Cancel
    /// rule). Finalises the email row so the orange dot clears rather than
    /// dangling at "Pending".</summary>
    public async Task CancelAllAsync(string emailId)
    {
        var items = await _store.GetFilingQueueAsync(includeTerminal: false);
        foreach (var item in items.Where(i => i.EmailId == emailId
            && i.Status != "Processing"))
        {
            item.Status = "Cancelled";
            await _store.UpsertFilingQueueItemAsync(item);
        }
        await RefreshInFlightStateAsync(emailId, items);
    }

    /// <summary>After in-place retry/cancel, refresh the email's badge so
    /// the UI reads "Failed" (or clears the orange dot) rather than the
    /// stale "Pending" written by the original enqueue.</summary>
    private async Task RefreshInFlightStateAsync(string emailId, List<FilingQueueItem>? known = null)
    {
        var email = await _store.GetEmailByIdAsync(emailId);
        if (email == null) return;

        var inFlight = (known ?? await _store.GetFilingQueueAsync(includeTerminal: false))
            .Where(i => i.EmailId == emailId && i.Status is not "Cancelled" and not "Done")
            .ToList();

        var failed = inFlight.FirstOrDefault(i => i.Status == "Failed");
        // Failed outranks everything else. Otherwise the first open row's status is shown, then
        // Done if filed, else no status.
        email.FilingStatus = failed != null ? "Failed"
            : inFlight.Count > 0 ? inFlight[0].Status
            : email.IsFiled ? "Done"
            : null;
        email.FilingError = failed?.LastError;

        // No filings left AND not actually filed → the user has cancelled
        // every place this message was headed; clear the label so the
        // reading pane stops claiming a would-be filing.
        if (!email.IsFiled && inFlight.Count == 0) email.FiledLabel = null;

        await _store.UpdateFilingStateAsync(email);
        FilingStateChanged?.Invoke(emailId);
    }

    /// <summary>
    /// Reads a filed item back from the Portal rather than from the local copy.
    /// </summary>
    public Task<RecordDetailDto?> GetRecordAsync(string recordId, CancellationToken ct = default)
        => _api.GetRecordAsync(recordId, ct);

    /// <summary>Downloads one file filed in a record.</summary>
    public Task<(byte[] Bytes, string ContentType)> DownloadObjectAsync(
        string recordId, Guid objectId, CancellationToken ct = default)
        => _api.DownloadObjectAsync(recordId, objectId, ct);

    /// <summary>
    /// Removes a filed item from the Portal and drops its placement from the
    /// message. Returns false if the Portal would not say yes, which also means
    /// nothing changed here.
    ///
    /// `recordId` is the one this filing HOLDS, not the record on the message —
    /// which on a multi-placement message says where it was FIRST filed.
    /// </summary>
    public async Task<(bool Ok, string? Error)> UnfileAsync(
        EmailMessage email, string? recordId, string? reason, CancellationToken ct = default)
    {
        // Falls back to the record the message itself says it is filed in.
        recordId ??= email.FiledRecordId;
        if (string.IsNullOrEmpty(recordId)) return (false, "This message isn't filed.");

        // Nothing local changes unless the Portal agreed, so a failure leaves the message as it
        // was.
        var (ok, error, deleted) = await _api.UnfileAsync(recordId, reason, ct);
        if (!ok) return (false, error);

        var list = email.GetPlacements();
        // Placements are matched by record id ignoring case, so every place that held that record
        // is dropped together.
        list.RemoveAll(p => string.Equals(p.RecordId, recordId, StringComparison.OrdinalIgnoreCase));
        email.SetPlacements(list);

        // Only hold the message back from inbox triage when the removal is
        // FINAL — re-offering a recommendation would file everything the user
        // just removed straight back. A MOVE also comes through here, after its
        // destination has already committed, and it must NOT be suppressed.
        if (list.Count == 0
            && !string.Equals(reason, "Moved to another location", StringComparison.Ordinal))
            email.NudgeDismissed = true;

        await _store.UpdateFilingStateAsync(email);
        FilingStateChanged?.Invoke(email.Id);
        return (true, null);
    }

    /// <summary>
    /// Records what the user did with a recommendation. Sent to the Portal in
    /// batches by the worker.
    /// </summary>
    public void RecordOutcome(EmailMessage email, FilingRecommendation shown, RecommendationOutcome outcome)
    {
        // Queued rather than posted inline, so a burst of outcomes is
        // one call rather than twenty.
        lock (_pendingOutcomes)
        {
            _pendingOutcomes.Add(new
            {
                SourceMessageId = email.MessageId,
                shown.Source,
                shown.RuleId,
                shown.ModelVersion,
                Confidence = shown.Confidence.ToString(),
                shown.Reason,
                ShownFolderId = shown.FolderId,
                Outcome = outcome,
                ChosenFolderId = (Guid?)null,
            });
        }
        _wake.Release();
    }

    private readonly List<object> _pendingOutcomes = new();
    private DateTime _lastOutcomeFlushUtc = DateTime.UtcNow;

    public Task<List<FilingQueueItem>> GetQueueAsync() => _store.GetFilingQueueAsync(includeTerminal: false);

    /// <summary>
    /// Marks messages in a folder that the Portal already holds as filed, with
    /// every place the server knows about.
    /// </summary>
    public async Task ReconcileFolderAsync(string folderPath, CancellationToken ct = default)
    {
        using var _cid = Correlation.Begin("reconcile");

        // Reconcile is only worth running when the user can see the result.
        if (AppActivity.IsInBackground) return;
        if (!_session.IsEnabled || string.IsNullOrEmpty(folderPath)) return;

        foreach (var account in _accounts.Accounts.ToList())
        {
            // Throttled per account and folder.
            var key = account.Id + "|" + folderPath;
            var now = DateTime.UtcNow;
            lock (_reconciledAt)
            {
                if (_reconciledAt.TryGetValue(key, out var last) && now - last < ThreadFollow.ReconcileThrottle)
                    continue;
                // The time is claimed before the lookup, so a second call during a slow lookup
                // skips this folder. The catch below releases it on failure.
                _reconciledAt[key] = now;
            }

            try
            {
                // Up to 200 candidates per folder. Messages without a Message-ID cannot be looked
                // up on the Portal, so they are left out.
                var candidates = await _store.GetUnreconciledFilingCandidatesAsync(account.Id, folderPath, 200);
                var findable = candidates
                    .Where(c => !string.IsNullOrWhiteSpace(c.MessageId));
                var eligible = findable
                    .Where(c =>
                    {
                        // Asked again only when the last lookup is old enough for
                        // this message's age, whatever that lookup found.
                        DateTime? last;
                        lock (_lookedUpAt)
                            last = _lookedUpAt.TryGetValue(c.MessageId!, out var seen) ? seen : null;
                        // Whether to ask again depends on the message's age and on when it was
                        // last asked.
                        return ThreadFollow.ShouldRecheck(now, RecordsTime.AsUtc(c.ReceivedDate), last);
                    })
                    .ToList();

                if (eligible.Count == 0) continue;

                var found = await _api.LookupBySourceIdsAsync(eligible.Select(c => c.MessageId!), ct);

                lock (_lookedUpAt)
                {
                    // Stamped only after the lookup returned. A thrown lookup leaves the message
                    // eligible on the next pass.
                    foreach (var c in eligible) _lookedUpAt[c.MessageId!] = now;
                    // Bounded, like the conversation cache above.
                    if (_lookedUpAt.Count > 5000)
                        foreach (var k in _lookedUpAt.Where(kv => now - kv.Value > TimeSpan.FromDays(1))
                                                     .Select(kv => kv.Key).ToList())
                            _lookedUpAt.Remove(k);
                }

                if (found.Count == 0) continue;

                foreach (var email in eligible)
                {
                    if (email.MessageId == null) continue;
                    if (found.TryGetValue(email.MessageId, out var hits) && hits.Count > 0)
                    {
                        // Every placement the server knows about, not just one.
                        var live = await _store.GetEmailByIdAsync(email.Id);
                        if (live is null) continue;

                        var list = live.GetPlacements();
                        foreach (var hit in hits)
                        {
                            if (list.Any(p => p.SameLocation(hit.WorkspaceId, hit.FolderId))) continue;
                            var p = hit.ToPlacement(fromServer: true);
                            if (string.IsNullOrWhiteSpace(p.Path))
                                p.Path = _session.DestinationLabel(hit.WorkspaceId, hit.FolderId) ?? string.Empty;
                            list.Add(p);
                        }
                        live.SetPlacements(list);

                        // Status is set to Done even if every hit duplicated a place already
                        // listed.
                        live.FilingStatus = "Done";
                        await _store.UpdateFilingStateAsync(live);
                        FilingStateChanged?.Invoke(live.Id);
                    }
                }

                _logger.LogInformation($"Records: reconciled {found.Count} filed message(s) in {folderPath}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Let the next sync of this folder try again.
                lock (_reconciledAt) _reconciledAt.Remove(key);
                _logger.LogWarning("Records: reconcile failed for " + folderPath + ": " + ex.Message);
            }
        }

        // Nudges are only computed for the inbox.
        if (string.Equals(folderPath, "INBOX", StringComparison.OrdinalIgnoreCase))
        {
            await RefreshNudgesAsync(ct);
        }
    }

    private DateTime _lastPeriodicReconcileUtc = DateTime.MinValue;

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Outcomes are sent before the queue is processed. A failed post throws into the
                // loop's catch, and that batch was already taken out of the pending list.
                await FlushOutcomesAsync(ct);

                var all = await _store.GetFilingQueueAsync(includeTerminal: false);
                // Due items run oldest-created first. NextAttemptUtc only decides whether an item
                // is due at all.
                var due = all.Where(i => (i.Status == "Pending" || i.Status == "Retry")
                                       && RecordsTime.AsUtc(i.NextAttemptUtc) <= DateTime.UtcNow)
                             .OrderBy(i => RecordsTime.AsUtc(i.CreatedUtc)).ToList();

                // Log queue state only when it changes, so the log shows why nothing
                // filed without writing a line on every pass while idle.
                var queueShape = string.Join(",", all.Select(i => $"{i.Id[..Math.Min(6, i.Id.Length)]}:{i.Status}@{RecordsTime.AsUtc(i.NextAttemptUtc):HH:mm:ss}Z"));
                if (queueShape != _lastQueueShape)
                {
                    _lastQueueShape = queueShape;
                    if (all.Count > 0)
                        _logger.LogInformation($"[Records] queue: {all.Count} open, {due.Count} due now (utc {DateTime.UtcNow:HH:mm:ss}) [{queueShape}]");
                    else
                        _logger.LogInformation("[Records] queue: empty");
                }

                foreach (var item in due)
                {
                    if (ct.IsCancellationRequested) break;
                    await ProcessAsync(item, ct);
                }

                // Keep thread-follow warm; ReconcileFolderAsync throttles itself too.
                if (_session.IsEnabled && DateTime.UtcNow - _lastPeriodicReconcileUtc >= ThreadFollow.RecheckEvery)
                {
                    _lastPeriodicReconcileUtc = DateTime.UtcNow;
                    await ReconcileFolderAsync("INBOX", ct);
                }

                // Wake on new work, but wake anyway periodically so backoffs
                // and a newly signed-in session are noticed without one.
                await _wake.WaitAsync(TimeSpan.FromSeconds(30), ct);
            }
            catch (OperationCanceledException)
            {
                // The loop condition ends the worker once cancellation was asked for.
            }
            catch (Exception ex)
            {
                _logger.LogError("[Records] worker loop error", ex);
                // A failure here must not spin — the queue is still there,
                // so the next pass retries shortly.
                try { await Task.Delay(5000, ct); } catch { }
            }
        }
    }

    private readonly Dictionary<string, DateTime> _reconciledAt = new();

    /// <summary>
    /// When each candidate was last looked up. Only advanced after a SUCCESSFUL
    /// answer, so a failed lookup is not cached as "nothing filed".
    /// </summary>
    private readonly Dictionary<string, DateTime> _lookedUpAt = new();

    // ----- Processing ------------------------------------------------------------

    private async Task Finish(FilingQueueItem item, EmailMessage? email, FilingResult result)
    {
        // The item becomes terminal either way. Retry is only reachable through Defer.
        item.Status = result.Success ? "Done" : "Failed";
        item.LastError = result.Error;
        item.RecordId = result.RecordId;
        await _store.UpsertFilingQueueItemAsync(item);

        // Say so plainly. A result that lands on a deleted row has nothing to
        // update the badge with.
        if (email == null)
        {
            _logger.LogWarning($"[Records] item={item.Id} finished as {item.Status} with no message row to update — its badge will not reflect this");
            return;
        }

        if (result.Success)
        {
            await AddPlacementAsync(email, new FilingPlacement
            {
                RecordId = result.RecordId ?? string.Empty,
                WorkspaceId = item.TargetWorkspaceId,
                FolderId = item.TargetFolderId,
                Path = result.Path
                    ?? _session.DestinationLabel(item.TargetWorkspaceId, item.TargetFolderId)
                    ?? string.Empty,
                FiledByName = result.FiledByName,
                FiledAtUtc = (result.FiledAt ?? DateTimeOffset.UtcNow).UtcDateTime,
                FromServer = result.SkippedUpload || (result.Duplicate && result.FiledByName != null),
            }, result.AlsoFiledTo);

            email.FilingStatus = "Done";
            email.FilingError = null;
            await _store.UpdateFilingStateAsync(email);
            if (!string.IsNullOrEmpty(result.RecordId))
                Filed?.Invoke(item, result.RecordId!);

            // A move is filing first and RELEASING second, in that order and only
            // on success. The reason is what the audit shows for the old record,
            // so it has to name the move rather than stay generic.
            var moveFrom = item.MoveFromRecordId;
            // The release runs only after the new record exists, and never when the move landed
            // back on the very record it came from.
            if (!string.IsNullOrEmpty(moveFrom)
                && !string.Equals(moveFrom, result.RecordId, StringComparison.OrdinalIgnoreCase))
            {
                // This reason string is what UnfileAsync checks to avoid marking the nudge
                // dismissed, so the two must match.
                var (released, relError) = await UnfileAsync(email, moveFrom,
                    "Moved to another location");
                if (!released)
                    _logger.LogWarning($"[Records] moved item={item.Id} to record={result.RecordId} but the old record {moveFrom} stayed: {relError}");
            }
            _logger.LogInformation($"Records: filed uid={email.Uid} record={result.RecordId} dup={result.Duplicate} skippedUpload={result.SkippedUpload} placements={email.FiledCount}");
        }
        else
        {
            email.FilingStatus = "Failed";
            email.FilingError = result.Error;
            await _store.UpdateFilingStateAsync(email);
        }

        FilingStateChanged?.Invoke(email.Id);
    }

    private async Task Defer(FilingQueueItem item, EmailMessage email, string error, TimeSpan delay)
    {
        // Past the cap a message that can simply never be filed would retry on
        // the same backoff forever. Handing it to the user's Retry / Cancel is
        // the whole point of those buttons.
        if (item.Attempts >= MaxAttempts)
        {
            _logger.LogWarning($"[Records] filing item={item.Id} gave up after {item.Attempts} attempts: {error}");
            await Finish(item, email,
                FilingResult.Fail($"{error.TrimEnd('.', ' ').Replace("; will retry", "")}. Gave up after {item.Attempts} tries — press Retry to try again.", null, false));
            return;
        }

        item.Status = "Retry";
        item.LastError = error;
        // The retry time is absolute UTC and is read back with RecordsTime.AsUtc in the worker
        // loop.
        item.NextAttemptUtc = DateTime.UtcNow + delay;
        await _store.UpsertFilingQueueItemAsync(item);

        email.FilingStatus = "Retry";
        email.FilingError = error;
        await _store.UpdateFilingStateAsync(email);
        FilingStateChanged?.Invoke(email.Id);
    }

    /// <summary>
    /// Delay doubles from 15 seconds per attempt: attempts 0 and 1 give 15s, 2 gives 30s, 3 gives
    /// 60s, 8 gives 1920s, and 9 would give 3840s, so from the ninth attempt onward every wait is
    /// the 3600-second cap.
    /// </summary>
    private static TimeSpan Backoff(int attempts)
    {
        // 15s, 30s, 1m, 2m, 4m ... capped at an hour. Generous enough that a
        // bad connection is not hammered.
        var seconds = Math.Min(3600, 15 * Math.Pow(2, Math.Max(0, attempts - 1)));
        return TimeSpan.FromSeconds(seconds);
    }

    private async Task FlushOutcomesAsync(CancellationToken ct)
    {
        List<object>? batch = null;
        lock (_pendingOutcomes)
        {
            // At most one post a minute. Outcomes arriving sooner wait for a later pass.
            if (_pendingOutcomes.Count == 0 || DateTime.UtcNow - _lastOutcomeFlushUtc < TimeSpan.FromMinutes(1))
                return;
            batch = _pendingOutcomes.ToList();
            _pendingOutcomes.Clear();
            _lastOutcomeFlushUtc = DateTime.UtcNow;
        }
        await _api.PostOutcomesAsync(batch, ct);
    }

    // ----- Helpers ---------------------------------------------------------------

    private static void AddParticipants(List<object> list, string? header, string role)
    {
        if (string.IsNullOrWhiteSpace(header)) return;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates are dropped by address, ignoring case, within one header only.
        if (MimeKit.InternetAddressList.TryParse(header, out var parsed))
        {
            foreach (var m in parsed.Mailboxes)
            {
                if (string.IsNullOrWhiteSpace(m.Address) || !seen.Add(m.Address)) continue;
                list.Add(new
                {
                    Address = m.Address.ToLowerInvariant(),
                    Display = string.IsNullOrWhiteSpace(m.Name) ? null : m.Name,
                    Role = role,
                });
            }
            return;
        }

        // Unparseable but non-empty: fall back to the engine's address scan.
        var probe = new EmailMessage { To = header };
        foreach (var addr in RecommendationEngine.AllAddresses(probe))
        {
            if (!seen.Add(addr)) continue;
            list.Add(new { Address = addr, Display = (string?)null, Role = role });
        }
    }

    private static string SafeName(string subject)
    {
        var name = string.IsNullOrWhiteSpace(subject) ? "message" : subject;
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // Invalid file-name characters become underscores, and the name is cut to 80 characters.
        return name.Length > 80 ? name[..80] : name;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the worker leave its 30-second wait at once.
        _cts?.Cancel();
        if (_worker != null)
        {
            // Any failure from the worker is swallowed so disposal always finishes.
            try { await _worker; } catch { }
        }
        _cts?.Dispose();
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
