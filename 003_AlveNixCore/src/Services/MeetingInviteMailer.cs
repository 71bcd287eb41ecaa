/*
 * Wraps ISmtpService.SendEmailAsync for calendar mail: each method builds an iCalendar part with
 * IcsInvite and sends it with its method name (REQUEST, CANCEL or REPLY) and an HTML body.
 * Invitations and cancellations derive the UID from the server event id through IcsInvite.UidFor,
 * so both name the same meeting. Send failures propagate from SendInvitationAsync and
 * SendReplyAsync; SendCancellationAsync catches them and only logs them.
 */
using System.Net;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// Sends meeting invitations, cancellations and replies by email, each with
    /// its calendar part.
    /// </summary>
    public static class MeetingInviteMailer
    {
        /// <summary>Builds the REQUEST calendar part, with the join link added to its description, and sends it.</summary>
        public static Task SendInvitationAsync(
            ISmtpService smtp, EmailAccount account, IReadOnlyList<string> recipients,
            long? eventId, int sequence, bool isUpdate, string title, DateTime startLocal, DateTime endLocal,
            string? location, string? description, string? joinUrl, string html, IEnumerable<string>? attachmentPaths)
        {
            // Without an event id, no calendar part is built and the method argument is null, so
            // the mail goes out as plain HTML. Start and end times are converted to UTC.
            var ics = eventId is { } id
                ? IcsInvite.BuildRequest("REQUEST", IcsInvite.UidFor(id), sequence, account.EmailAddress, null,
                    recipients, startLocal.ToUniversalTime(), endLocal.ToUniversalTime(), title, location, WithJoinLink(description, joinUrl))
                : null;

            // Recipients go comma-joined into the first address argument, and the next two address
            // arguments are empty.
            return smtp.SendEmailAsync(
                account,
                string.Join(",", recipients),
                string.Empty,
                string.Empty,
                (isUpdate ? "Updated invitation" : "Invitation") + ": " + title,
                html,
                attachmentPaths,
                false, false, false, false, null, null, null,
                ics, ics == null ? null : "REQUEST");
        }

        /// <summary>Tells the attendees a meeting is off. Best effort — a
        /// failed cancellation email is only logged.</summary>
        public static async Task SendCancellationAsync(
            ISmtpService smtp, EmailAccount account, CalendarEvent evt, ILoggerService? logger = null)
        {
            // Attendees may be separated by commas or semicolons. Entries without '@' and the
            // account's own address are dropped, and duplicates differing only in case collapse to
            // one.
            var recipients = (evt.Attendees ?? string.Empty)
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(a => a.Contains('@') && !a.Equals(account.EmailAddress, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Nothing is sent when no other attendee remains or the event has no server id.
            if (recipients.Count == 0 || evt.ServerId is not { } id)
                return;

            try
            {
                // Sequence + 1 makes the cancellation newer than the last version sent for the
                // same UID.
                var ics = IcsInvite.BuildRequest("CANCEL", IcsInvite.UidFor(id), evt.Sequence + 1, account.EmailAddress, null,
                    recipients, evt.StartTime.ToUniversalTime(), evt.EndTime.ToUniversalTime(), evt.Subject, evt.Location, evt.Description);

                // The body uses local times formatted with the current culture.
                var when = $"{evt.StartTime:dddd d MMMM yyyy, h:mm tt} – {evt.EndTime:h:mm tt}";
                var html = $"<p>This meeting has been cancelled.</p><p><b>{WebUtility.HtmlEncode(evt.Subject)}</b><br/>{WebUtility.HtmlEncode(when)}</p>";
                await smtp.SendEmailAsync(account, string.Join(",", recipients), string.Empty, string.Empty,
                    "Cancelled: " + evt.Subject, html, Array.Empty<string>(), false, false, false, false, null, null, null, ics, "CANCEL");
                logger?.LogInformation($"[Calendar] Cancellation sent to {recipients.Count} attendee(s).");
            }
            catch (Exception ex)
            {
                logger?.LogError("[Calendar] Cancellation email failed: " + ex.Message, ex);
            }
        }

        /// <summary>Replies to the organiser with a VCALENDAR whose PARTSTAT is set —
        /// <paramref name="partStat"/> is ACCEPTED, DECLINED or TENTATIVE.</summary>
        public static Task SendReplyAsync(ISmtpService smtp, EmailAccount account, IcsInvite.Parsed invite, string partStat)
        {
            var ics = IcsInvite.BuildReply(invite, account.EmailAddress, null, partStat);
            // Any other partStat is still sent, with the word "Replied".
            var verb = partStat switch { "ACCEPTED" => "Accepted", "TENTATIVE" => "Tentative", "DECLINED" => "Declined", _ => "Replied" };
            var html = $"<p>{WebUtility.HtmlEncode(account.EmailAddress)} has {verb.ToLowerInvariant()} this invitation.</p>" +
                       (invite.Summary is { } s ? $"<p><b>{WebUtility.HtmlEncode(s)}</b></p>" : string.Empty);

            // A null OrganizerEmail leaves the recipient empty. A null Summary leaves the subject
            // as just the verb and a colon.
            return smtp.SendEmailAsync(account, invite.OrganizerEmail ?? string.Empty, string.Empty, string.Empty,
                verb + ": " + invite.Summary, html, Array.Empty<string>(), false, false, false, false, null, null, null, ics, "REPLY");
        }

        static string? WithJoinLink(string? description, string? joinUrl)
        {
            // A blank joinUrl leaves the description unchanged. Otherwise the link line is added
            // as its own paragraph, or stands alone when the description is blank.
            if (string.IsNullOrWhiteSpace(joinUrl))
                return description;
            return string.IsNullOrWhiteSpace(description)
                ? $"Join the call: {joinUrl}"
                : $"{description}\n\nJoin the call: {joinUrl}";
        }
    }
}
