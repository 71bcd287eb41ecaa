using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Diagnostics;
using AlveNix.Core.Helper;
using AlveNix.Core.Models;

namespace AlveNix.Core.Records;

public partial class FilingService
{
    /// <summary>
    /// Files one due queue item: claim check, conversation, the message's raw source, upload.
    ///
    /// The row is re-read first, so a Cancel that landed after the loop took its snapshot wins.
    /// A transient failure goes back to Retry on the backoff (and past the attempt cap to the
    /// user); a final one leaves the row and the message "Failed" with the reason. Nothing here
    /// deletes a row.
    /// </summary>
    private async Task ProcessAsync(FilingQueueItem item, CancellationToken ct)
    {
        using var _cid = Correlation.Begin("filing", item.Id);

        // Records switched off or nobody signed in: the row waits, untouched and without
        // spending an attempt, for a pass that can file it.
        if (!_session.IsEnabled || !_api.IsConfigured) return;

        var current = (await _store.GetFilingQueueAsync(false)).FirstOrDefault(i => i.Id == item.Id);
        if (current is null || current.Status is not ("Pending" or "Retry")) return;
        item = current;

        var email = await _store.GetEmailByIdAsync(item.EmailId);
        byte[]? raw = null;
        string? error = null;
        // A move of a record whose message is no longer on this device files the record's own stored
        // message, as the Vault page opens it; the window follows that copy (OffDeviceCopy).
        if (email == null && item.MoveFromRecordId is { } moveFrom)
        {
            (var copy, error, raw) = await VaultMessageLoader.LoadAsync(_api,
                new VaultRecordDto { Id = Guid.Parse(moveFrom), SourceId = item.SourceMessageId }, ct);
            _offDevice[item.EmailId] = email = copy ?? new EmailMessage();
            email.Id = item.EmailId;
            email.FiledLabel = _session.DestinationLabel(item.TargetWorkspaceId, item.TargetFolderId);
        }
        if (email == null || error != null)
        {
            await Finish(item, email, FilingResult.Fail(error ?? "The message is no longer on this device.", null, false));
            return;
        }

        // Claimed before any network work, so a restart mid-flight is recovered to Retry.
        item.Status = "Processing";
        item.Attempts++;
        await _store.UpsertFilingQueueItemAsync(item);
        email.FilingStatus = "Processing";
        await _store.UpdateFilingStateAsync(email);
        FilingStateChanged?.Invoke(email.Id);

        try
        {
            var sourceId = !string.IsNullOrWhiteSpace(email.MessageId) ? email.MessageId.Trim() : item.SourceMessageId;

            // Already in the Vault at this place (filed from another device, or by a colleague
            // on a shared mailbox): take that record over instead of uploading a second copy.
            if (!string.IsNullOrWhiteSpace(sourceId))
            {
                var claim = await _api.ClaimAsync(sourceId, item.TargetWorkspaceId, item.TargetFolderId, ct);
                if (claim != null && !string.IsNullOrEmpty(claim.RecordId))
                {
                    _logger.LogInformation($"[Records] item={item.Id} already in the Vault as record={claim.RecordId} - upload skipped");
                    await Finish(item, email, FilingResult.Ok(claim.RecordId, claim.VaultUrl ?? string.Empty, duplicate: true,
                        claim.Path, claim.AlsoFiledTo, claim.FiledByName, claim.FiledAt, skippedUpload: true));
                    return;
                }
            }

            // A conversation filing: every message under one key joins one conversation, created
            // by whichever of them is filed first.
            if (item.ConversationId == null && !string.IsNullOrEmpty(item.ConversationKey)
                && !await EnsureConversationAsync(item, email, ct))
                return;

            var service = _accounts.GetServiceForAccount(item.AccountId);
            if (service == null && raw == null)
            {
                await Finish(item, email, FilingResult.Fail("The mailbox this message is in is no longer on this device.", null, false));
                return;
            }

            raw ??= await service!.GetRawMessageAsync(item.FolderPath, item.Uid, ct);
            if (raw == null || raw.Length == 0)
            {
                await Defer(item, email, "Couldn't read the message from the mail server; will retry.", Backoff(item.Attempts));
                return;
            }

            var participants = new List<object>();
            AddParticipants(participants, email.From, "From");
            AddParticipants(participants, email.To, "To");
            AddParticipants(participants, email.Cc, "Cc");

            var result = await _api.FileAsync(item, sourceId ?? string.Empty, RecommendationEngine.ThreadIdFor(email),
                email.ReceivedDate, participants, Array.Empty<object>(), MessageParts(item, raw), ct);

            if (result.Success || !result.Retryable)
                await Finish(item, email, result);
            else
                await Defer(item, email, result.Error ?? "The Vault didn't answer; will retry.", Backoff(item.Attempts));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutting down mid-filing: back to Retry, due at once, attempts untouched — the same
            // as RecoverInterruptedAsync does after a crash.
            item.Status = "Retry";
            item.NextAttemptUtc = DateTime.UtcNow;
            try { await _store.UpsertFilingQueueItemAsync(item); } catch { }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Records] filing item={item.Id} failed: {ex.Message}");
            await Defer(item, email, UserFacingError.Explain(ex, "Couldn't file this message") + "; will retry.", Backoff(item.Attempts));
        }
    }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, EmailMessage> _offDevice = new();

    /// <summary>The Vault copy a move of a message no longer on this device filed, by the item's message id.</summary>
    public EmailMessage? OffDeviceCopy(string emailId) => _offDevice.GetValueOrDefault(emailId);

    /// <summary>
    /// Gives the item the conversation its key belongs to — a sibling's, or a new one — and
    /// stores it on every open row with that key. False when the item was deferred or failed.
    /// </summary>
    private async Task<bool> EnsureConversationAsync(FilingQueueItem item, EmailMessage email, CancellationToken ct)
    {
        var open = await _store.GetFilingQueueAsync(false);
        var siblings = open.Where(i => i.Id != item.Id && i.ConversationKey == item.ConversationKey).ToList();

        var conversationId = siblings.FirstOrDefault(i => i.ConversationId != null)?.ConversationId;
        if (conversationId == null)
        {
            var title = string.IsNullOrWhiteSpace(item.ConversationTitle) ? item.Subject : item.ConversationTitle!;
            var (id, error, transient) = await _api.CreateConversationAsync(
                item.TargetWorkspaceId, item.TargetFolderId, title, item.DocumentTypeId, ct);
            if (id == null)
            {
                var reason = error ?? "The Vault couldn't start the conversation.";
                if (transient) await Defer(item, email, reason, Backoff(item.Attempts));
                else await Finish(item, email, FilingResult.Fail(reason, null, false));
                return false;
            }
            conversationId = id;
            _logger.LogInformation($"[Records] conversation {id} started for {siblings.Count + 1} message(s)");
        }

        item.ConversationId = conversationId;
        await _store.UpsertFilingQueueItemAsync(item);
        foreach (var sibling in siblings.Where(i => i.ConversationId == null))
        {
            sibling.ConversationId = conversationId;
            await _store.UpsertFilingQueueItemAsync(sibling);
        }
        return true;
    }

    /// <summary>
    /// The message as filed: its full source as the .eml, then each attachment as its own file.
    /// A source MimeKit can't read still goes up as the .eml alone.
    /// </summary>
    private List<RecordsApiClient.FilePart> MessageParts(FilingQueueItem item, byte[] raw)
    {
        var parts = new List<RecordsApiClient.FilePart>
        {
            new() { PartName = "message", FileName = SafeName(item.Subject) + ".eml", ContentType = "message/rfc822", Bytes = raw },
        };

        try
        {
            using var stream = new MemoryStream(raw);
            var mime = MimeKit.MimeMessage.Load(stream);
            foreach (var part in mime.Attachments.OfType<MimeKit.MimePart>())
            {
                if (part.Content == null) continue;
                using var content = new MemoryStream();
                part.Content.DecodeTo(content);
                parts.Add(new RecordsApiClient.FilePart
                {
                    PartName = "attachment",
                    FileName = string.IsNullOrWhiteSpace(part.FileName) ? "attachment" : part.FileName,
                    ContentType = part.ContentType?.MimeType ?? "application/octet-stream",
                    Bytes = content.ToArray(),
                });
            }
        }
        catch (Exception ex) when (ex is FormatException or MimeKit.ParseException)
        {
            _logger.LogWarning($"[Records] item={item.Id}: attachments not split out ({ex.Message}) - filing the message whole");
        }
        return parts;
    }
}
