using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Security;
using AlveNix.Core.enums;
using MailKit.Net.Imap;

namespace AlveNix.Core.Factories;

/// <summary>
/// Builds the MailKit clients the IMAP service connects with. Every client gets the same
/// certificate policy as the SMTP path, so incoming and outgoing mail trust the same servers.
/// </summary>
public class ImapClientFactory : IImapClientFactory
{
    /// <summary>
    /// Interactive calls (opening a message, moving one) should fail fast; the background sync
    /// pulls whole batches and may legitimately take longer per command.
    /// </summary>
    private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan BackgroundTimeout = TimeSpan.FromMinutes(2);

    public ImapClient CreateClient(ClientType type)
    {
        var client = new ImapClient
        {
            Timeout = (int)(type == ClientType.Interactive ? InteractiveTimeout : BackgroundTimeout).TotalMilliseconds,
            CheckCertificateRevocation = MailTransportSecurity.CheckRevocation,
            ServerCertificateValidationCallback = MailTransportSecurity.ValidateCertificate,
        };

        return client;
    }
}
