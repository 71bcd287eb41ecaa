/*
 * Turns composed mail into MIME messages and sends them over SMTP with MailKit. Both
 * SendEmailAsync overloads lead to BuildMessage, which sets the sender, threading headers,
 * Message-ID, recipients, flag headers, body, attachments, an optional calendar part and optional
 * S/MIME, and then to SendMessageAsync. SendMessageAsync connects, authenticates with an OAuth
 * token or the account password, sends and disconnects. After a successful send, calendar messages
 * are passed to the static SaveSentCopy hook, which all instances share. Building and sending are
 * separate public steps, so a caller can build a message once and send it another way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using AlveNix.Core.Auth;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security;
using AlveNix.Core.Security.SMime;
using MimeKit;
using MimeKit.Cryptography;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit;
using System.Net.Security;

namespace AlveNix.Core.Services
{
    public class SmtpService : ISmtpService
    {
        // Optional OAuth token source for XOAUTH2-only providers (Gmail/M365).
        // When null, SMTP AUTH stays on plain LOGIN.
        private readonly IMailOAuthTokenSource _oauth;
        private readonly SMimeService _smime;

        public SmtpService(IMailOAuthTokenSource oauth = null, SMimeService smime = null)
        {
            _oauth = oauth;
            // Falls back to an SMimeService built with null, so BuildMessage can call Secure
            // without a null check.
            _smime = smime ?? new SMimeService(null);
        }

        /// <summary>Wired by the app: receives a sent message to keep a copy of it.</summary>
        public static Func<EmailAccount, MimeMessage, Task> SaveSentCopy { get; set; }

        // Keeps a copy of a sent calendar message. Best-effort.
        private static async Task SaveCalendarCopyAsync(EmailAccount account, MimeMessage message, string calendarIcs)
        {
            // Reads the static hook into a local once, so the null check and the call below use
            // the same delegate even if it is reassigned meanwhile.
            var saveSentCopy = SaveSentCopy;
            // Only messages with calendar text are handed on; an ordinary send returns here even
            // when the hook is set.
            if (string.IsNullOrEmpty(calendarIcs) || saveSentCopy is null) return;
            try
            {
                // Any exception from the hook is swallowed, because by now the server has already
                // accepted the message.
                await saveSentCopy(account, message);
            }
            catch
            {
                // a sent copy is a nicety, never a failure of an accepted send
            }
        }

        public async Task SendEmailAsync(EmailAccount account, string to, string cc, string bcc, string subject, string htmlBody, IEnumerable<string> attachments, bool isHighPriority = false, bool isConfidential = false, bool requestReadReceipt = false, bool isEncrypted = false,
            /* E2 replies */ string messageId = null, string inReplyTo = null, string references = null,
            /* E6 calendar */ string calendarIcs = null, string calendarMethod = null,
            /* E11 S/MIME  */ bool isSigned = false)
        {
            // An invalid recipient throws here, before any SMTP connection is opened.
            var message = BuildMessage(account, to, cc, bcc, subject, htmlBody, attachments, isHighPriority, isConfidential,
                requestReadReceipt, isEncrypted, messageId, inReplyTo, references, calendarIcs, calendarMethod, isSigned);
            await SendMessageAsync(account, message, calendarIcs);
        }

        /// <summary>
        /// The message exactly as SendEmailAsync sends it, so the outbox can hand the same message to another transport or keep a copy of it.
        /// </summary>
        public MimeMessage BuildMessage(EmailAccount account, string to, string cc, string bcc, string subject, string htmlBody, IEnumerable<string> attachments, bool isHighPriority = false, bool isConfidential = false, bool requestReadReceipt = false, bool isEncrypted = false,
            string messageId = null, string inReplyTo = null, string references = null,
            string calendarIcs = null, string calendarMethod = null,
            bool isSigned = false)
        {
            var message = new MimeMessage();
            // The account address serves as both display name and address, so From holds exactly
            // one mailbox, which the S/MIME step relies on.
            message.From.Add(new MailboxAddress(account.EmailAddress, account.EmailAddress));
            // Threading runs before EnsureMessageId, so a caller-supplied messageId is already on
            // the message when the Message-ID check runs.
            ReplyThreading.Apply(message, messageId, inReplyTo, references);
            // RFC 5322 requires exactly one Message-ID.
            OutgoingMail.EnsureMessageId(message, account.EmailAddress);

            // Each line is split as RecipientCheck splits it; a part that is not an address stops the build.
            AddRecipients(message.To, to);
            AddRecipients(message.Cc, cc);
            AddRecipients(message.Bcc, bcc);

            // A null subject becomes an empty string.
            message.Subject = subject ?? string.Empty;
            if (isHighPriority)
            {
                // Sets both the priority and importance markers on the message.
                message.Priority = MessagePriority.Urgent;
                message.Importance = MessageImportance.High;
            }

            if (isConfidential)
            {
                // Sensitivity marker.
                message.Headers.Replace(HeaderId.Sensitivity, "company-confidential");
            }

            if (requestReadReceipt)
            {
                // Two receipt headers are added: the standard Disposition-Notification-To and the
                // older Return-Receipt-To, both pointing back to the sender.
                message.Headers.Add(HeaderId.DispositionNotificationTo, account.EmailAddress);
                message.Headers.Add("Return-Receipt-To", account.EmailAddress);
            }

            var builder = OutgoingMail.BodyFromHtml(htmlBody);
            InlineImages.EmbedDataImages(builder);

            if (attachments is not null)
            {
                foreach (var filePath in attachments)
                {
                    // Empty paths and files that do not exist are skipped without an error, so a
                    // stale path does not stop the send.
                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                        builder.Attachments.Add(filePath);
                }
            }

            // Calendar invites and replies ride as a text/calendar part; messages
            // without a calendar keep the plain composed body.
            message.Body = string.IsNullOrEmpty(calendarIcs)
                ? builder.ToMessageBody()
                : WithCalendarPart(builder, htmlBody ?? string.Empty, calendarIcs, calendarMethod ?? "REQUEST");

            // E11 S/MIME sign / encrypt the composed body (RFC 8551).
            if (isSigned || isEncrypted)
            {
                // The body is secured after the calendar part is built, so an invite is signed or
                // encrypted too. Bcc mailboxes are included, so every recipient is passed to
                // Secure.
                message.Body = _smime.Secure(
                    message.Body,
                    message.From.Mailboxes.First(),
                    message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes),
                    isSigned, isEncrypted);
            }

            return message;
        }

        /// <summary>
        /// Fails fast: the first bad part throws, and addresses added before it are discarded with
        /// the message. A null or empty line adds nothing.
        /// </summary>
        private static void AddRecipients(InternetAddressList list, string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            foreach (var part in RecipientCheck.Split(line))
            {
                if (!RecipientCheck.IsAddress(part))
                    throw new InvalidOperationException($"'{part}' doesn't look like an email address.");
                list.Add(MailboxAddress.Parse(part));
            }
        }

        /// <summary>Sends a built message over the account's SMTP server.</summary>
        public async Task SendMessageAsync(EmailAccount account, MimeMessage message, string calendarIcs = null)
        {
            // A new client is used for each send, and the using block disposes it even when
            // authentication or sending throws.
            using (var client = new SmtpClient())
            {
                // Revocation and certificate checks are set before ConnectAsync because they take
                // effect during the TLS handshake.
                client.CheckCertificateRevocation = MailTransportSecurity.CheckRevocation;
                client.ServerCertificateValidationCallback = MailTransportSecurity.ValidateCertificate;
                // The socket security option is chosen from the port and the account's
                // AllowUnencryptedSmtp setting.
                await client.ConnectAsync(account.SmtpServer, account.SmtpPort, MailTransportSecurity.ForSmtp(account.SmtpPort, account.AllowUnencryptedSmtp));

                // XOAUTH2: an account handled by the token source authenticates
                // with a fresh Bearer, per connection.
                if (_oauth != null && _oauth.Handles(account))
                {
                    // A token is requested on every send; none is cached here.
                    var accessToken = await _oauth.GetAccessTokenAsync(account);
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(account.EmailAddress, accessToken));
                    await client.SendAsync(message);
                    await client.DisconnectAsync(true);
                    await SaveCalendarCopyAsync(account, message, calendarIcs);
                    return;
                }

                // A plain Password takes precedence; the encrypted copy is decrypted only when the
                // plain one is empty.
                var password = account.Password;
                if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(account.EncryptedPassword))
                {
                    // A null decryption result becomes empty, which then hits the error below.
                    password = SecureCredentialHelper.DecryptPassword(account.EncryptedPassword) ?? string.Empty;
                }

                if (string.IsNullOrEmpty(password))
                {
                    // Thrown after the connection is open; disposal of the client closes it.
                    throw new InvalidOperationException("No valid password found for this account.");
                }

                await client.AuthenticateAsync(account.EmailAddress, password);
                await client.SendAsync(message);
                await client.DisconnectAsync(true);
                // The copy is saved only after the send and disconnect have succeeded.
                await SaveCalendarCopyAsync(account, message, calendarIcs);
            }
        }

        // multipart/mixed[ multipart/alternative(text/plain, text/html, text/calendar;method=), application/ics, attachments… ]
        private static MimeEntity WithCalendarPart(BodyBuilder builder, string html, string ics, string method)
        {
            // Clients that cannot render HTML get a plain-text version derived from the same HTML.
            var alternative = new MultipartAlternative
            {
                new TextPart("plain") { Text = HtmlTextHelper.HtmlToPlainText(html) },
                new TextPart("html") { Text = html }
            };

            var calendarPart = new TextPart("calendar")
            {
                Text = ics,
                ContentTransferEncoding = ContentEncoding.Base64
            };
            calendarPart.ContentType.Charset = "utf-8";
            // The method defaults to REQUEST when the caller passes none.
            calendarPart.ContentType.Parameters.Add("method", method);
            alternative.Add(calendarPart);

            // The attachment name follows the method: "REPLY" gives reply.ics, and any other
            // value, including the default REQUEST, gives invite.ics.
            var mixed = new Multipart("mixed") { alternative };
            // The same calendar bytes also travel as a named .ics attachment.
            mixed.Add(new MimePart("application", "ics")
            {
                Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(ics))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = method == "REPLY" ? "reply.ics" : "invite.ics"
            });
            // In this layout, the builder's file attachments are moved into the mixed part after
            // the calendar parts.
            foreach (var attachment in builder.Attachments)
                mixed.Add(attachment);

            return mixed;
        }
        /// <summary>
        /// Adapts a stored EmailMessage, using each attachment's FileName as the file path. Null
        /// Attachments becomes an empty list, priority and confidentiality are always false, and no
        /// threading or calendar fields are passed.
        /// </summary>
        public async Task SendEmailAsync(EmailAccount account, EmailMessage email)
        {
            var attachments = email.Attachments?
                .Where(a => !string.IsNullOrEmpty(a.FileName))
                .Select(a => a.FileName)
                .ToList()
                ?? new List<string>();

            await SendEmailAsync(
                account,
                email.To,
                email.Cc,
                email.Bcc,
                email.Subject,
                email.Body,
                attachments,
                false,
                false,
                email.IsReadReceiptRequested,
                email.IsEncrypted,
                isSigned: email.IsSigned
            );
        }
    }
}
