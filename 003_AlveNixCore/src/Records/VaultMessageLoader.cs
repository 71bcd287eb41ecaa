/*
 * Loads a Vault record through RecordsApiClient in three steps: first the record detail, then the
 * object flagged as the message, then that object's bytes. MimeKit parses the bytes as MIME. A
 * failed step returns a tuple with only the error string set. The parsed message is mapped to an
 * EmailMessage, preferring MIME headers and falling back to the record's own fields, and decoded
 * attachments are copied into memory. Parse failures are caught and explained instead of thrown.
 */
using AlveNix.Core.Helper;
using AlveNix.Core.Models;

using MimeKit;

using System.Collections.ObjectModel;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Records;

/// Opens one Vault record as an EmailMessage, so the normal reading pane
/// can display it. The message itself is the stored record object that is
/// flagged as the message.
///
/// Images are inlined as data: URIs because the recorded HTML references
/// its cid: parts, which don't exist outside the MIME message.
public static class VaultMessageLoader
{
    ///   message — the full message, or null
    ///   error   — why it couldn't be shown, or null on success
    ///   raw     — the stored message as downloaded, or null
    public static async Task<(EmailMessage? message, string? error, byte[]? raw)> LoadAsync(
        RecordsApiClient api,
        VaultRecordDto record,
        CancellationToken ct = default)
    {
        var detail = await api.GetRecordAsync(record.Id.ToString(), ct);
        if (detail == null)
            return (null, "Couldn't load this record from the Vault.", null);

        // If several objects are flagged, the first in list order is used.
        var stored = detail.Objects.FirstOrDefault(o => o.IsMessageItself);
        if (stored == null)
            return (null, "This record has no stored message to open.", null);

        // A download error text from the client is passed through when present; otherwise a
        // generic one is used.
        var (bytes, dlError) = await api.DownloadObjectAsync(record.Id.ToString(), stored.Id, ct);
        if (bytes == null)
            return (null, dlError ?? "Couldn't download this message from the Vault.", null);

        try
        {
            using var stream = new MemoryStream(bytes);
            var mime = await MimeMessage.LoadAsync(stream, ct);

            var html = mime.HtmlBody;
            if (!string.IsNullOrEmpty(html))
            {
                foreach (var part in mime.BodyParts.OfType<MimePart>())
                {
                    // Parts without a Content-ID or without content can't be referenced by a cid:
                    // URL and are skipped.
                    if (string.IsNullOrEmpty(part.ContentId) || part.Content == null)
                        continue;

                    // Content-ID values may carry angle brackets that cid: URLs omit, so
                    // "<img1@x>" becomes "cid:img1@x". Parts the HTML never mentions are skipped,
                    // which avoids encoding them.
                    var cid = "cid:" + part.ContentId.Trim('<', '>');
                    if (!html.Contains(cid, StringComparison.OrdinalIgnoreCase))
                        continue;

                    using var partStream = new MemoryStream();
                    // Decoding removes the transfer encoding (such as base64 or quoted-printable),
                    // so the bytes base64-encoded below are the part's raw content.
                    await part.Content.DecodeToAsync(partStream, ct);
                    var dataUrl = $"data:{part.ContentType.MimeType};base64,"
                                + Convert.ToBase64String(partStream.ToArray());
                    // Replacement is case-insensitive, matching the Contains check above.
                    html = html.Replace(cid, dataUrl, StringComparison.OrdinalIgnoreCase);
                }
            }

            // MIME headers win over record metadata. The date falls back to SourceDate, then
            // FiledAt, when the parsed Date is left at its default, and is converted to local
            // time. HTML with images inlined is preferred, and the text body is used only when
            // there is no HTML.
            var email = new EmailMessage
            {
                Id = $"vault:{record.Id}",
                MessageId = record.SourceId,
                Subject = string.IsNullOrEmpty(mime.Subject) ? record.Subject : mime.Subject,
                From = mime.From?.Count > 0 ? mime.From.ToString() : record.From ?? string.Empty,
                To = mime.To?.Count > 0 ? mime.To.ToString() : string.Empty,
                Cc = mime.Cc?.Count > 0 ? mime.Cc.ToString() : null,
                ReceivedDate = (mime.Date != default
                    ? mime.Date
                    : record.SourceDate ?? record.FiledAt).LocalDateTime,
                Body = string.IsNullOrEmpty(html) ? mime.TextBody ?? string.Empty : html,
                IsRead = true,
            };

            var attachments = new ObservableCollection<AttachmentInfo>();
            // Each attachment is fully decoded into memory, so FileSize is the decoded length; a
            // part with no content gets size 0 and null Content.
            foreach (var part in mime.Attachments.OfType<MimePart>())
            {
                byte[]? content = null;
                if (part.Content != null)
                {
                    using var partStream = new MemoryStream();
                    await part.Content.DecodeToAsync(partStream, ct);
                    content = partStream.ToArray();
                }

                attachments.Add(new AttachmentInfo
                {
                    FileName = part.FileName ?? "attachment",
                    ContentType = part.ContentType?.MimeType ?? "application/octet-stream",
                    FileSize = content?.Length ?? 0,
                    Content = content,
                    IsInline = false,
                });
            }

            email.Attachments = attachments;
            email.HasAttachments = attachments.Count > 0;
            // The raw downloaded bytes are returned with the parsed message only on success.
            return (email, null, bytes);
        }
        catch (Exception ex)
        {
            return (null, UserFacingError.Explain(ex, "Couldn't read this message."), null);
        }
    }
}
