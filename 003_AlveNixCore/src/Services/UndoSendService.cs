using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.enums;

namespace AlveNix.Core.Services;

/// <summary>
/// Holds a just-sent message for a few seconds so it can be taken back.
///
/// The composer writes the message into the local Outbox (<see cref="QueueAsync"/>) and it is
/// held here until its clock runs out; only then is it handed to the <see cref="EmailOutboxService"/>
/// (<see cref="Released"/>). While it is held the outbox leaves the row alone (<see cref="IsHeld"/>),
/// so <see cref="TryUndoAsync"/> can turn it back into a draft. A message the outbox has already
/// claimed for sending can't be undone.
///
/// Nothing is ever lost by closing the app: the held row is already in the Outbox, and
/// <see cref="ReleaseAllNow"/> hands every held message over at exit.
/// </summary>
public class UndoSendService
{
    /// <summary>One message waiting out its undo window.</summary>
    public sealed class PendingSend
    {
        public string EmailId { get; init; } = string.Empty;
        public string AccountId { get; init; } = string.Empty;
        public string Subject { get; init; } = string.Empty;
        public DateTime SendAtUtc { get; init; }

        /// <summary>Whole seconds left before the message is handed to the outbox; 0 once due.</summary>
        public int SecondsRemaining =>
            Math.Max(0, (int)Math.Ceiling((SendAtUtc - DateTime.UtcNow).TotalSeconds));
    }

    private readonly IDataStore _dataStore;
    private readonly ILoggerService? _logger;
    private readonly object _lock = new();
    // Held messages by email id, each with the timer that releases it.
    private readonly Dictionary<string, (PendingSend Pending, Timer Timer)> _held = new();

    public UndoSendService(IDataStore dataStore, ILoggerService? logger = null)
    {
        _dataStore = dataStore;
        _logger = logger;
    }

    /// <summary>Raised (on any thread) whenever a message starts or stops being held.</summary>
    public event Action? PendingChanged;

    /// <summary>
    /// Raised (on any thread) with the email id when a held message is handed over for sending,
    /// whether its clock ran out or it was released early. Not raised for an undone message.
    /// </summary>
    public event Action<string>? Released;

    /// <summary>The most recently held message, the one the undo bar offers; null when none.</summary>
    public PendingSend? Current
    {
        get
        {
            lock (_lock)
            {
                return _held.Values
                    .Select(h => h.Pending)
                    .OrderByDescending(p => p.SendAtUtc)
                    .FirstOrDefault();
            }
        }
    }

    public bool HasPending
    {
        get { lock (_lock) return _held.Count > 0; }
    }

    /// <summary>True while the message is inside its undo window, so the outbox must not send it.</summary>
    public bool IsHeld(string emailId)
    {
        lock (_lock) return _held.ContainsKey(emailId);
    }

    /// <summary>
    /// Puts a composed message into the local Outbox and holds it for <paramref name="delaySeconds"/>.
    /// The row gets the Outbox status; an id is made for it when it has none. With a delay of 0
    /// (or less) the message is handed to the outbox at once.
    /// </summary>
    public async Task<PendingSend?> QueueAsync(EmailMessage email, int delaySeconds)
    {
        if (string.IsNullOrEmpty(email.FolderPath))
            email.FolderPath = EmailOutboxService.OutboxFolder;
        if (string.IsNullOrEmpty(email.Id))
        {
            // The Outbox is local only, so its rows get a random local uid; the id is built the
            // same way as any other row's, so a store that rebuilds ids lands on the same one.
            if (email.Uid == 0)
                email.Uid = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
            email.GenerateId();
        }
        if (email.ReceivedDate == default)
            email.ReceivedDate = DateTime.UtcNow;
        email.Status = SendStatus.Outbox;

        // The row is written before the hold starts, so a crash inside the window still leaves the
        // message in the Outbox and it is sent at the next start.
        await _dataStore.SaveEmailsAsync(new[] { email }, email.AccountId);
        return Hold(email, delaySeconds);
    }

    /// <summary>
    /// Holds a message that is already stored in the Outbox for <paramref name="delaySeconds"/>.
    /// Returns the pending entry, or null when the delay is 0 and the message was handed over at once.
    /// </summary>
    public PendingSend? Hold(EmailMessage email, int delaySeconds)
    {
        if (delaySeconds <= 0)
        {
            Released?.Invoke(email.Id);
            return null;
        }

        var pending = new PendingSend
        {
            EmailId = email.Id,
            AccountId = email.AccountId,
            Subject = email.Subject ?? string.Empty,
            SendAtUtc = DateTime.UtcNow.AddSeconds(delaySeconds),
        };

        lock (_lock)
        {
            // Holding the same message again restarts its clock.
            if (_held.Remove(email.Id, out var previous))
                previous.Timer.Dispose();
            var timer = new Timer(_ => Release(pending.EmailId), null,
                TimeSpan.FromSeconds(delaySeconds), Timeout.InfiniteTimeSpan);
            _held[email.Id] = (pending, timer);
        }

        PendingChanged?.Invoke();
        return pending;
    }

    /// <summary>
    /// Takes a held message back: it stops being held and its row becomes a draft again.
    /// Returns false when it is too late — the message is no longer held, or the outbox has already
    /// claimed it for sending.
    /// </summary>
    public async Task<bool> TryUndoAsync(string emailId)
    {
        lock (_lock)
        {
            if (!_held.Remove(emailId, out var entry)) return false;
            entry.Timer.Dispose();
        }
        PendingChanged?.Invoke();

        try
        {
            // The gated transition is the claim: it only succeeds while the row is still Outbox, so
            // a send that started in the meantime wins and the undo reports "already sent".
            var undone = await _dataStore.TryTransitionStatusAsync(emailId, SendStatus.Outbox, SendStatus.Draft);
            if (!undone) _logger?.LogInformation("[UndoSend] too late to undo: the message is already sending.");
            return undone;
        }
        catch (Exception ex)
        {
            // The row's state is unknown, so it is handed back to the outbox rather than left in
            // limbo; the user is told it could not be undone.
            _logger?.LogError("[UndoSend] undo failed", ex);
            Released?.Invoke(emailId);
            return false;
        }
    }

    /// <summary>Hands every held message to the outbox now (app exit).</summary>
    public void ReleaseAllNow()
    {
        List<string> ids;
        lock (_lock)
        {
            ids = _held.Keys.ToList();
        }
        foreach (var id in ids) Release(id);
    }

    private void Release(string emailId)
    {
        lock (_lock)
        {
            if (!_held.Remove(emailId, out var entry)) return;
            entry.Timer.Dispose();
        }
        PendingChanged?.Invoke();
        Released?.Invoke(emailId);
    }
}
