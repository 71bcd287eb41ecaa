using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services.Gmail;
using AlveNix.Core.enums;
using MimeKit;

namespace AlveNix.Core.Services;

/// <summary>
/// Sends what the composer left in the local Outbox.
///
/// A row is claimed (Outbox → Sending) before it is sent, so two workers — this one and another
/// device's — never send the same message twice. It goes out over the account's SMTP server, or
/// through the Gmail API for a Gmail account signed in with Google; a copy is then appended to the
/// server's Sent folder, except for Gmail, which keeps its own. A failed send is put back and tried
/// again with a growing pause, and marked Failed after <see cref="MaxAttempts"/> tries or when the
/// server refused the sign-in.
///
/// Messages inside their undo window (<see cref="UndoSendService"/>) and messages scheduled for
/// later are left alone until they are due.
/// </summary>
public class EmailOutboxService
{
    /// <summary>The local folder the queued rows live in.</summary>
    public const string OutboxFolder = "Outbox";

    /// <summary>Tries before a message is marked Failed.</summary>
    public const int MaxAttempts = 5;

    /// <summary>How often the queue is looked at when nothing wakes it.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private static readonly HashSet<string> GmailDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com",
        "googlemail.com",
    };

    private readonly IDataStore _dataStore;
    private readonly AccountManagerService _accounts;
    private readonly ISmtpService _smtp;
    private readonly SmtpService _builder;
    private readonly UndoSendService? _undoSend;
    private readonly ILoggerService _logger;

    // Wakes the loop early: a message was released, or Start asked for a first pass.
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    // One pass at a time, whether from the loop or from StopAsync's last flush.
    private readonly SemaphoreSlim _passLock = new(1, 1);
    // Released by the undo service but not sent yet; StopAsync sends these before it returns.
    private readonly ConcurrentDictionary<string, byte> _released = new();
    // A failed message is not tried again before this time.
    private readonly ConcurrentDictionary<string, DateTime> _notBefore = new();

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public EmailOutboxService(IDataStore dataStore, AccountManagerService accounts, ISmtpService smtp,
        ILoggerService logger, UndoSendService? undoSend = null)
    {
        _dataStore = dataStore;
        _accounts = accounts;
        _smtp = smtp;
        _builder = smtp as SmtpService ?? new SmtpService();
        _logger = logger;
        _undoSend = undoSend;
        if (_undoSend != null)
            _undoSend.Released += OnReleased;
    }

    /// <summary>
    /// True for a Gmail mailbox: a gmail.com / googlemail.com address, or an account that sends
    /// through Google's SMTP server (Google Workspace). Google files a copy of every sent message
    /// itself, so no copy is appended for these.
    /// </summary>
    public static bool IsGmailDomain(EmailAccount account)
    {
        if (account == null) return false;
        if (account.AccountType == EmailAccountType.Gmail) return true;

        var address = account.EmailAddress ?? string.Empty;
        var at = address.LastIndexOf('@');
        if (at >= 0 && at < address.Length - 1 && GmailDomains.Contains(address[(at + 1)..].Trim()))
            return true;

        var smtpHost = account.SmtpServer ?? string.Empty;
        return smtpHost.Equals("smtp.gmail.com", StringComparison.OrdinalIgnoreCase)
               || smtpHost.Equals("smtp.googlemail.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Starts the sender. Calling it again while it runs does nothing.</summary>
    public void Start()
    {
        if (_loop != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => RunAsync(ct));
    }

    /// <summary>
    /// Stops the sender. Messages already handed over by the undo service are sent first, so a
    /// message released at exit goes out rather than waiting for the next start.
    /// </summary>
    public async Task StopAsync()
    {
        var cts = _cts;
        var loop = _loop;
        _cts = null;
        _loop = null;
        if (cts != null)
        {
            cts.Cancel();
            try { if (loop != null) await loop; }
            catch (OperationCanceledException) { }
            cts.Dispose();
        }

        if (!_released.IsEmpty)
        {
            try { await SendPassAsync(_released.Keys.ToList(), CancellationToken.None); }
            catch (Exception ex) { _logger.LogError("[Outbox] final send failed", ex); }
        }
    }

    /// <summary>Wakes the sender now instead of at its next poll.</summary>
    public void Kick() => _wake.Release();

    private void OnReleased(string emailId)
    {
        _released[emailId] = 0;
        _notBefore.TryRemove(emailId, out _);
        Kick();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await RecoverInterruptedAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("[Outbox] recovering interrupted sends failed", ex);
        }

        var first = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The first pass sees every unsent row; later ones only what the store reports as
                // pending.
                var rows = first
                    ? await _dataStore.GetUnsentEmailsAsync()
                    : await _dataStore.GetPendingOutboxEmailsAsync(DateTime.UtcNow);
                first = false;
                var ids = rows.Select(r => r.Id).Concat(_released.Keys).Distinct().ToList();
                await SendPassAsync(ids, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError("[Outbox] send pass failed", ex);
            }

            try
            {
                await _wake.WaitAsync(PollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A row still Sending at start was cut off mid-send by an earlier run; it goes back into the
    /// queue, or it would stay "Sending" forever.
    /// </summary>
    private async Task RecoverInterruptedAsync()
    {
        var requeued = await _dataStore.RequeueInterruptedSendsAsync();
        foreach (var row in await _dataStore.GetUnsentEmailsAsync())
        {
            if (row.Status == SendStatus.Sending
                && await _dataStore.TryTransitionStatusAsync(row.Id, SendStatus.Sending, SendStatus.Outbox))
                requeued++;
        }
        if (requeued > 0)
            _logger.LogInformation($"[Outbox] {requeued} interrupted send(s) put back in the queue.");
    }

    private async Task SendPassAsync(IReadOnlyCollection<string> ids, CancellationToken ct)
    {
        if (ids.Count == 0) return;
        await _passLock.WaitAsync(ct);
        try
        {
            foreach (var id in ids)
            {
                ct.ThrowIfCancellationRequested();
                var row = await _dataStore.GetEmailByIdAsync(id);
                if (row == null || row.Status != SendStatus.Outbox)
                {
                    // Sent, undone or removed meanwhile: nothing left to hand over.
                    _released.TryRemove(id, out _);
                    continue;
                }
                if (!IsDue(row)) continue;
                await SendOneAsync(row);
            }
        }
        finally
        {
            _passLock.Release();
        }
    }

    private bool IsDue(EmailMessage row)
    {
        if (_undoSend?.IsHeld(row.Id) == true) return false;
        var now = DateTime.UtcNow;
        if (row.ScheduledAt.HasValue && ToUtc(row.ScheduledAt.Value) > now) return false;
        return !_notBefore.TryGetValue(row.Id, out var notBefore) || notBefore <= now;
    }

    private static DateTime ToUtc(DateTime t) =>
        t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t;

    private async Task SendOneAsync(EmailMessage row)
    {
        var account = _accounts.Accounts.FirstOrDefault(a => a.Id == row.AccountId);
        if (account == null)
        {
            // The account was removed; its queued mail can't go anywhere.
            row.Status = SendStatus.Failed;
            await _dataStore.UpdateEmailStatusAsync(row);
            _released.TryRemove(row.Id, out _);
            _logger.LogWarning("[Outbox] a queued message belongs to an account that no longer exists; marked failed.");
            return;
        }

        // The claim: only the worker whose transition succeeds sends the message.
        if (!await _dataStore.TryTransitionStatusAsync(row.Id, SendStatus.Outbox, SendStatus.Sending))
            return;
        row.Status = SendStatus.Sending;

        try
        {
            var service = _accounts.GetServiceForAccount(account.Id);
            var message = BuildMessage(account, row);

            if (service is GmailEmailService gmail)
            {
                await gmail.SendMessageAsync(message);
            }
            else if (_smtp is SmtpService smtp)
            {
                await smtp.SendMessageAsync(account, message);
            }
            else
            {
                // Another ISmtpService builds its own message; the same Message-ID keeps the Sent
                // copy below the same message.
                await _smtp.SendEmailAsync(account, row.To, row.Cc, row.Bcc, row.Subject, row.Body,
                    AttachmentPaths(row), row.IsHighPriority, row.IsConfidential, row.IsReadReceiptRequested,
                    row.IsEncrypted, message.MessageId, row.InReplyTo, row.References, isSigned: row.IsSigned);
            }

            row.Status = SendStatus.Sent;
            await _dataStore.UpdateEmailStatusAsync(row);
            _released.TryRemove(row.Id, out _);
            _notBefore.TryRemove(row.Id, out _);
            _logger.LogInformation("[Outbox] message sent.");

            await KeepSentCopyAsync(account, service, message);
            await RememberRecipientsAsync(account, message);
            // The server's Sent folder now holds the message; the local Outbox row is done.
            await _dataStore.DeleteEmailsByIdAsync(new[] { row.Id });
        }
        catch (Exception ex)
        {
            await RecordFailureAsync(row, ex);
        }
    }

    // The row's Message-ID (when the composer set one) is kept, so threading and the Sent copy agree.
    private MimeMessage BuildMessage(EmailAccount account, EmailMessage row) =>
        _builder.BuildMessage(account, row.To, row.Cc, row.Bcc, row.Subject, row.Body,
            AttachmentPaths(row), row.IsHighPriority, row.IsConfidential, row.IsReadReceiptRequested,
            row.IsEncrypted, row.MessageId, row.InReplyTo, row.References, isSigned: row.IsSigned);

    private static List<string> AttachmentPaths(EmailMessage row) =>
        row.Attachments?
            .Select(a => !string.IsNullOrEmpty(a.FilePath) ? a.FilePath : a.FileName)
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList()
        ?? new List<string>();

    private async Task KeepSentCopyAsync(EmailAccount account, IEmailService? service, MimeMessage message)
    {
        // Gmail files its own copy (and the Gmail API send lands in SENT by itself).
        if (service == null || service is GmailEmailService || IsGmailDomain(account)) return;
        try
        {
            await service.AppendSentMessageAsync(message);
        }
        catch (Exception ex)
        {
            // The message went out; a missing copy is not a failed send.
            _logger.LogWarning("[Outbox] sent copy not kept (" + ex.GetType().Name + ")");
        }
    }

    private async Task RememberRecipientsAsync(EmailAccount account, MimeMessage message)
    {
        try
        {
            foreach (var mailbox in message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes))
            {
                if (string.IsNullOrWhiteSpace(mailbox.Address)) continue;
                await _dataStore.UpsertContactAsync(new Contact
                {
                    EmailAddress = mailbox.Address.Trim().ToLowerInvariant(),
                    Name = mailbox.Name ?? string.Empty,
                    AccountId = account.Id,
                    LastSeenUtc = DateTime.UtcNow,
                }, sentTo: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Outbox] recipients not remembered (" + ex.GetType().Name + ")");
        }
    }

    private async Task RecordFailureAsync(EmailMessage row, Exception ex)
    {
        row.RetryCount++;
        var kind = SyncBackoff.Classify(ex);
        var giveUp = kind == SyncFailureKind.Authentication || row.RetryCount >= MaxAttempts;
        row.Status = giveUp ? SendStatus.Failed : SendStatus.Outbox;
        if (giveUp)
        {
            _released.TryRemove(row.Id, out _);
            _notBefore.TryRemove(row.Id, out _);
        }
        else
        {
            // 30 s, 1 min, 2 min, 4 min …
            _notBefore[row.Id] = DateTime.UtcNow + TimeSpan.FromSeconds(30 * Math.Pow(2, row.RetryCount - 1));
        }

        _logger.LogError(giveUp
            ? $"[Outbox] send failed for good after {row.RetryCount} attempt(s) ({kind})"
            : $"[Outbox] send failed, attempt {row.RetryCount} of {MaxAttempts} ({kind}); will retry", ex);

        try
        {
            await _dataStore.UpdateEmailStatusAsync(row);
        }
        catch (Exception writeEx)
        {
            _logger.LogError("[Outbox] could not record the failed send", writeEx);
        }
    }
}
