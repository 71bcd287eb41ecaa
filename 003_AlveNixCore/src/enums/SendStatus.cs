/*
 * Outgoing message stages, numbered explicitly from Draft 0 to Failed 4.
 */
namespace AlveNix.Core.enums
{
    public enum SendStatus
    {
        Draft = 0,
        Outbox = 1,
        Sending = 2,
        Sent = 3,
        Failed = 4
    }
}
