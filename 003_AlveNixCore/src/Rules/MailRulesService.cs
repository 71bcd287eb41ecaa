/*
 * When an Inbox sync completes, or the rule store changes, runs a pass over each account whose
 * rules the server does not run. For each account it plans which Inbox UIDs are new since the
 * stored mark, loads each message from the local store, and evaluates it against the company block
 * list, the address's block list and the enabled rules. The resulting mark-read and move are
 * applied to the mail service first and then to local data. A single-permit gate makes an
 * overlapping pass return at once rather than queue, and the new mark is stored per account after
 * its messages are walked.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Helpers;
using AlveNix.Core.Services;

namespace AlveNix.Core.Rules;

/// <summary>Applies the rules and block lists to new Inbox mail on this device.</summary>
public sealed class MailRulesService
{
    /// <summary>
    /// Null when no server service is supplied; every account then runs locally.
    /// </summary>
    private readonly ServerRulesService? _server;
    private readonly MailRuleStore _store;
    private readonly IDataStore _data;
    private readonly AccountManagerService _accounts;
    private readonly EmailSyncService _sync;
    private readonly ILoggerService _logger;
    /// <summary>
    /// One permit, taken with a zero timeout, so at most one pass runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _started;

    public const string Inbox = "INBOX";

    public MailRulesService(
        MailRuleStore store,
        IDataStore data,
        AccountManagerService accounts,
        EmailSyncService sync,
        ILoggerService logger,
        ServerRulesService? server = null)
    {
        _server = server;
        _store = store;
        _data = data;
        _accounts = accounts;
        _sync = sync;
        _logger = logger;
    }

    /// <summary>Runs a pass whenever an Inbox sync completes, and whenever the rules or block
    /// lists change.</summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // Only Inbox syncs start a pass, compared case-insensitively, and only when the store has
        // something to run. Task.Run keeps the sync event from waiting on the pass.
        _sync.SyncCompleted += folder =>
        {
            if (!string.Equals(folder, Inbox, StringComparison.OrdinalIgnoreCase) || _store.HasNothingToRun)
            {
                return;
            }

            _ = Task.Run(() => RunAsync());
        };
        // Any store change starts a pass, whatever folder was last synced.
        _store.Changed += () => _ = Task.Run(() => RunAsync());
    }

    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        if (_store.HasNothingToRun)
        {
            return 0;
        }

        // Zero wait: if a pass is already running this call returns 0 instead of waiting. It
        // returns before the try, so the finally never releases a permit it did not take.
        if (!await _gate.WaitAsync(0, ct))
        {
            return 0;
        }

        var acted = 0;
        try
        {
            // Read once per pass and shared by every account.
            var company = _store.CompanyBlocked();

            // Iterates a copy of the account list, so the loop is not enumerating the live
            // collection across its awaits.
            foreach (var account in _accounts.Accounts.ToList())
            {
                // An account whose rules the server holds is worked by the server.
                if (_server?.RunsOnServer(account) == true)
                {
                    continue;
                }
                var rules = _store.For(account.Id).Where(r => r.Enabled).ToList();
                var blocked = _store.BlockedFor(account.EmailAddress);
                if (rules.Count == 0 && blocked.Count == 0 && company.Count == 0)
                {
                    continue;  // nothing to check, and no UIDs to read
                }
                var uids = await _data.GetEmailUidsAsync(Inbox, account.Id);
                // Plan compares the stored mark with the current UIDs and returns the UIDs still
                // to check plus the mark to store afterwards.
                var (todo, mark) = MailRuleLogic.Plan(_store.GetMark(account.Id), uids);

                var touchedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var actedHere = 0;
                // The Junk folder is looked up at most once per account, and only when a blocked
                // message needs it. junkLooked tells "not looked yet" apart from "looked, none
                // found".
                string? junk = null;          // resolved once, only if something needs it
                var junkLooked = false;

                foreach (var uid in todo)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    // The id is built from account, Inbox and UID. A UID with no local copy is
                    // skipped.
                    var email = await _data.GetEmailByIdAsync(EmailMessage.BuildId(account.Id, Inbox, uid));
                    if (email == null)
                    {
                        continue;
                    }
                    var outcome = MailRuleLogic.Evaluate(company, blocked, rules, email);
                    if (!outcome.HasWork)
                    {
                        continue;
                    }
                    try
                    {
                        // Throwing here sends this message to the catch, which logs it and moves
                        // on.
                        var service = _accounts.GetServiceForAccount(account.Id)
                            ?? throw new InvalidOperationException("account not connected");
                        if (outcome.ToJunk)
                        {
                            if (!junkLooked)
                            {
                                junk = await JunkFolderResolver.ResolveAsync(service);
                                junkLooked = true;
                            }
                            if (junk == null)
                            {
                                _logger.LogWarning($"[Rules] {account.Id}: no Junk folder — blocked mail marked read and left in the Inbox");
                            }
                            // With no Junk folder, MoveTo becomes null, so ApplyAsync moves
                            // nothing for this message.
                            outcome = outcome with { MoveTo = junk };
                        }
                        await ApplyAsync(service, account.Id, email, outcome);
                        acted++;
                        actedHere++;
                        if (outcome.MoveTo != null)
                        {
                            touchedFolders.Add(outcome.MoveTo);
                        }
                    }
                    catch (Exception ex)
                    {
                        // One message that can't be handled (provider refused, network) must not
                        // stop the rest.
                        _logger.LogWarning(
                            $"[Rules] could not apply {(outcome.ToJunk ? "block" : "rule(s)")} to {email.Id}: {ex.GetType().Name}");
                    }
                }

                // Stored once per account, after its messages are walked, including ones that
                // failed or had no work.
                _store.SetMark(account.Id, mark);
                if (actedHere > 0)
                {
                    _logger.LogInformation($"[Rules] {account.Id}: {actedHere} of {todo.Count} new message(s) handled by rules or the block list");
                    // Counts are refreshed for the Inbox and for each destination folder, then the
                    // Inbox content is refreshed once.
                    _sync.NotifyFolderCountsChanged(account.Id, Inbox);
                    foreach (var folder in touchedFolders)
                    {
                        _sync.NotifyFolderCountsChanged(account.Id, folder);
                    }
                    _sync.NotifyFolderContentChanged(Inbox);
                }
                junk = null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation escapes the filter; any other failure ends the pass and is logged by
            // exception type only.
            _logger.LogWarning("[Rules] pass failed: " + ex.GetType().Name);
        }
        finally
        {
            _gate.Release();
        }
        return acted;
    }

    private async Task ApplyAsync(IEmailService service, string accountId,
        EmailMessage email, RuleOutcome outcome)
    {
        // Each action changes the mail service first and then the local copy, so local data
        // follows only what the provider accepted.
        if (outcome.MarkRead)
        {
            await service.MarkAsReadAsync(Inbox, email.Uid);
            await _data.UpdateReadStatusByUidAsync(Inbox, accountId, new[] { email.Uid }, isRead: true);
        }

        // A rule whose target is the Inbox itself, e.g. "inbox" in any case, only marks read.
        // After a real move the local Inbox copy is deleted by id.
        if (outcome.MoveTo != null
            && !string.Equals(outcome.MoveTo, Inbox, StringComparison.OrdinalIgnoreCase))
        {
            await service.MoveMessageAsync(email.Uid, Inbox, outcome.MoveTo);
            await _data.DeleteEmailsByIdAsync(new[] { email.Id });
        }
    }
}
