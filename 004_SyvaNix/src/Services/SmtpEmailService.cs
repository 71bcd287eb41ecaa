/*
 * Builds a MIME message and sends it over SMTP with MailKit. The three overloads differ in where
 * the body comes from: a FlowDocument converted by EmailBodyBuilder, a ComposeViewModel whose RTF
 * body becomes plain text plus an HTML copy, or a ready HTML string. Each overload parses To, Cc
 * and Bcc with InternetAddressList.TryParse. The sender's address serves as both display name and
 * address. Every call opens a new connection, upgrades it with STARTTLS, authenticates with the
 * settings' address and password, sends one message and disconnects.
 */
using AlveNix.Core.Models;
using SyvaNix.Builders;
using MimeKit;
using MailKit.Net.Smtp;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Text;
using System.Windows;
using System.IO;
using System.Threading.Tasks;

namespace SyvaNix.Services
{
    public static class SmtpEmailService
    {
        public static async Task SendEmailAsync(EmailSettings settings, string to, string cc, string bcc, string subject, FlowDocument document, ObservableCollection<string> attachmentPaths)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(settings.EmailAddress, settings.EmailAddress));

            // If the whole value does not parse, the field gets no recipients and no error is
            // raised.
            if (!string.IsNullOrEmpty(to) && MimeKit.InternetAddressList.TryParse(to, out var toList))
                message.To.AddRange(toList);

            if (!string.IsNullOrEmpty(cc) && MimeKit.InternetAddressList.TryParse(cc, out var ccList))
                message.Cc.AddRange(ccList);

            if (!string.IsNullOrEmpty(bcc) && MimeKit.InternetAddressList.TryParse(bcc, out var bccList))
                message.Bcc.AddRange(bccList);

            message.Subject = subject ?? string.Empty;

            // Convert the FlowDocument into the message body with the EmailBodyBuilder.
            var builder = EmailBodyBuilder.BuildBodyFromFlowDocument(document);

            // Paths are not checked here. A null collection or a missing file throws before any
            // connection is made.
            foreach (var filePath in attachmentPaths)
            {
                builder.Attachments.Add(filePath);
            }

            message.Body = builder.ToMessageBody();

            using var client = new SmtpClient();
            // StartTls requires the server to offer STARTTLS on this port, otherwise the
            // connection fails.
            await client.ConnectAsync(settings.SmtpServer, settings.SmtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            await client.AuthenticateAsync(settings.EmailAddress, settings.Password);
            await client.SendAsync(message);
            // Exceptions from any step reach the caller, and the using declaration disposes the
            // client either way.
            await client.DisconnectAsync(true);
        }
        public static async Task SendEmailAsync(EmailSettings settings,
    AlveNix.Core.ViewModels.ComposeViewModel emailData)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(settings.EmailAddress, settings.EmailAddress));

            if (!string.IsNullOrEmpty(emailData.To) && MimeKit.InternetAddressList.TryParse(emailData.To, out var toList))
                message.To.AddRange(toList);

            if (!string.IsNullOrEmpty(emailData.Cc) && MimeKit.InternetAddressList.TryParse(emailData.Cc, out var ccList))
                message.Cc.AddRange(ccList);

            if (!string.IsNullOrEmpty(emailData.Bcc) && MimeKit.InternetAddressList.TryParse(emailData.Bcc, out var bccList))
                message.Bcc.AddRange(bccList);

            message.Subject = emailData.Subject ?? string.Empty;

            var builder = new BodyBuilder();

            // Body is treated as RTF text and encoded as UTF-8 bytes so TextRange can load it from
            // a stream.
            string bodyText = emailData.Body;

            // The body is loaded as RTF into a FlowDocument and its plain text extracted.
            var tempDoc = new System.Windows.Documents.FlowDocument();
            // The range spans the empty document, so the load replaces its whole content.
            var range = new System.Windows.Documents.TextRange(tempDoc.ContentStart, tempDoc.ContentEnd);
            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(bodyText)))
            {
                range.Load(ms, System.Windows.DataFormats.Rtf); // Assumes Rtf input
            }

            // A new range reads the loaded content as plain text, so all formatting is dropped
            // from both bodies.
            builder.TextBody = new System.Windows.Documents.TextRange(tempDoc.ContentStart, tempDoc.ContentEnd).Text;

            // Wrap text body in <pre> to preserve formatting in HTML.
            builder.HtmlBody = "<html><body><pre>" + System.Net.WebUtility.HtmlEncode(builder.TextBody) + "</pre></body></html>";

            foreach (var filePath in emailData.Attachments)
            {
                builder.Attachments.Add(filePath);
            }

            message.Body = builder.ToMessageBody();

            using var client = new SmtpClient();
            await client.ConnectAsync(settings.SmtpServer, settings.SmtpPort,
                MailKit.Security.SecureSocketOptions.StartTls);
            await client.AuthenticateAsync(settings.EmailAddress, settings.Password);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }

        public static async Task SendEmailAsync(
            EmailSettings settings,
            string to,
            string cc,
            string bcc,
            string subject,
            string htmlBody,
            ObservableCollection<string> attachmentPaths)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(settings.EmailAddress, settings.EmailAddress));
            if (!string.IsNullOrEmpty(to) && MimeKit.InternetAddressList.TryParse(
    to.Trim().TrimEnd(';', ','), out var toList))
                message.To.AddRange(toList);

            if (!string.IsNullOrEmpty(cc) && MimeKit.InternetAddressList.TryParse(
                cc.Trim().TrimEnd(';', ','), out var ccList))
                message.Cc.AddRange(ccList);

            if (!string.IsNullOrEmpty(bcc) && MimeKit.InternetAddressList.TryParse(
                bcc.Trim().TrimEnd(';', ','), out var bccList))
                message.Bcc.AddRange(bccList);

            message.Subject = subject ?? string.Empty;

            var builder = new BodyBuilder();
            // The HTML is used as given, and no plain-text alternative is set.
            builder.HtmlBody = htmlBody;

            // Unlike the other overloads, a null list is allowed here, and paths whose file is
            // missing are skipped instead of throwing.
            if (attachmentPaths != null)
            {
                foreach (var filePath in attachmentPaths)
                    if (System.IO.File.Exists(filePath))
                        builder.Attachments.Add(filePath);
            }

            message.Body = builder.ToMessageBody();

            using var client = new SmtpClient();
            await client.ConnectAsync(settings.SmtpServer, settings.SmtpPort,
                MailKit.Security.SecureSocketOptions.StartTls);
            await client.AuthenticateAsync(settings.EmailAddress, settings.Password);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }
    }
}
