using AlveNix.Core.Models;

namespace AlveNix.Core.Interfaces;

public interface ISmtpService
{
    /// <summary>
    /// to, cc and bcc are single strings holding the address lists; the threading and calendar
    /// parameters are optional and may be left null.
    /// </summary>
    Task SendEmailAsync(
        EmailAccount account,
        string to,
        string cc,
        string bcc,
        string subject,
        string htmlBody,
        IEnumerable<string> attachments,
        bool isHighPriority = false,
        bool isConfidential = false,
        bool requestReadReceipt = false,
        bool isEncrypted = false,
        // Threading headers: the Message-ID of this message; In-Reply-To/References (from the
        // source message) keep follow-ups inside one thread.
        string? messageId = null,
        string? inReplyTo = null,
        string? references = null,
        // Optional text/calendar alternative part (RFC 6047) — null/empty means a normal message.
        string? calendarIcs = null,
        string? calendarMethod = null,
        // Wrap the message in an RFC 5751 detached signature (multipart/signed).
        bool isSigned = false);
}
