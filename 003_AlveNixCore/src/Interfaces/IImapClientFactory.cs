/*
 * Hands out a MailKit ImapClient for a given ClientType value.
 */
using MailKit.Net.Imap;
using AlveNix.Core.enums;

namespace AlveNix.Core.Interfaces;

public interface IImapClientFactory
{
    ImapClient CreateClient(ClientType type);
}
