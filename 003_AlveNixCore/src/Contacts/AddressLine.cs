namespace AlveNix.Core.Contacts;

/// <summary>
/// Where on an outgoing message an addressee was put — directly, on the copy line, or blind.
/// </summary>
public enum AddressLine
{
    /// <summary>
    /// Which address line a recipient was placed on when sending.
    /// </summary>
    To,
    Cc,
    Bcc
}
