namespace AlveNix.Core.Models;

/// <summary>
/// Where a contact card came from — the mailbox's own address book, or the organisation's
/// directory service.
/// </summary>
public enum ContactSource
{
    /// <summary>
    /// The mailbox's own address book.
    /// </summary>
    Mail,
    /// <summary>
    /// The organisation's directory service.
    /// </summary>
    Directory
}
