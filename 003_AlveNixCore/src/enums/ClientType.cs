/*
 * Three roles an IMAP client is created for: interactive, background sync and realtime idle.
 */
namespace AlveNix.Core.enums;

public enum ClientType
{
    Interactive,
    BackgroundSync,
    RealtimeIdle
}
