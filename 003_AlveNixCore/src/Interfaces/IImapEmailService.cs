using MailKit.Net.Imap;

namespace AlveNix.Core.Interfaces;

/// <summary>
/// IMAP-specific operations layered on top of <see cref="IEmailService"/>.
///
/// Everything in IEmailService is protocol-neutral. The four members below are NOT
/// protocol-neutral: they drive MailKit's ImapClient directly, and an Exchange/Graph
/// backend has no IMAP IDLE dialogue and no per-folder sync pass to pause.
///
/// Not used by the SMTP send path: MailKit's SmtpClient belongs to the SMTP service and
/// shares none of this.
/// </summary>
public interface IImapEmailService : IEmailService
{
    /// <summary>
    /// Leaves IDLE before anything else needs the connection.
    /// </summary>
    Task StopIdleAsync();
    Task WaitForNewEmailsAsync(string folderName);
    Task ResumeIdleAsync(string folderName = "Inbox");
    /// <summary>
    /// Runs the operation on the sync client, so the operation must not keep the client after it
    /// returns.
    /// </summary>
    Task ExecuteSyncAsync(Func<ImapClient, Task> operation);
}
