using AlveNix.Core.Models;

namespace AlveNix.Core.Briefing;

/// <summary>One thing worth the user's attention, in plain fields the writer can quote safely.</summary>
public sealed class BriefingItem
{
    /// <summary>
    /// Attention is ordered by this kind's numeric value first, so the enum's declaration order is
    /// the ranking; reordering its members changes which five items make the cap.
    /// </summary>
    public BriefingItemKind Kind     { get; init; }
    public string EmailId            { get; init; } = string.Empty;
    public string AccountId          { get; init; } = string.Empty;
    public string Sender             { get; init; } = string.Empty;
    public string SenderDomain       { get; init; } = string.Empty;
    public string Subject            { get; init; } = string.Empty;
    public string Reason             { get; init; } = string.Empty;
    /// <summary>
    /// Set only when the message both has a deadline flag and a due date; the attention order puts
    /// items without one after every dated item of the same kind.
    /// </summary>
    public DateTime? DueDateUtc      { get; init; }
    public bool IsUnread             { get; init; }
    public DateTime ReceivedUtc      { get; init; }
}

/// <summary>
/// Something on the user's day. FromEmail marks a detected meeting rather than a calendar entry; the two have
/// to stay distinguishable because the calendar is authoritative and the email guess is not.
/// </summary>
public sealed class BriefingEvent
{
    public string Title      { get; init; } = string.Empty;
    /// <summary>
    /// Local time, not UTC; for an event guessed from email this is midnight of the day it was
    /// listed, not a real start.
    /// </summary>
    public DateTime StartLocal { get; init; }
    public DateTime EndLocal   { get; init; }
    /// <summary>
    /// When true, StartLocal and EndLocal carry no time of day and must not be shown as one.
    /// </summary>
    public bool FromEmail      { get; init; }
    public string? EmailId     { get; init; }
    public string? AccountId   { get; init; }
}

public sealed class BriefingCategoryCount
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Grouped case-insensitively, so the Name keeps the spelling of the first message seen in that
    /// group.
    /// </summary>
    public int Count   { get; init; }
}

public sealed class BriefingAccountCount
{
    public string AccountId    { get; init; } = string.Empty;
    public string EmailAddress { get; init; } = string.Empty;
    public int NewCount        { get; init; }
    /// <summary>
    /// A subset of NewCount, since both are counted over the same new mail for the same account.
    /// </summary>
    public int UnreadCount     { get; init; }
}

/// <summary>
/// Everything the briefing says, computed with no model and no network. The model is only the writer: if it
/// is broken, stale or absent, this digest is still a complete, true account of the mailbox — the brief the
/// user opens TelnoTor to read must never depend on a local model deciding to cooperate.
///
/// Two principles shape it. It is grounded: every sender, subject, count and date in it traces to a message
/// the user really has, so the prose cannot name a thing that is not there. And it is privacy shaped: the
/// model never sees message bodies or full addresses, only names, domains and subjects, so a brand-new
/// sender on an unusual domain stands out without the address itself leaving the machine into a prompt.
/// </summary>
public sealed class BriefingDigest
{
    public DateTime GeneratedAtUtc               { get; init; }
    public DateTime WindowStartUtc               { get; init; }
    /// <summary>
    /// Counts every new message, classified or not, so it can exceed the sum of anything listed in
    /// Attention.
    /// </summary>
    public int NewCount                          { get; init; }
    public int UnreadCount                       { get; init; }
    public List<BriefingAccountCount> PerAccount { get; init; } = new();
    /// <summary>
    /// Capped at five items, so this is a shortlist and not every message that qualified.
    /// </summary>
    public List<BriefingItem> Attention          { get; init; } = new();
    public List<BriefingEvent> Today             { get; init; } = new();
    public List<BriefingCategoryCount> Categories { get; init; } = new();

    /// <summary>Nothing new and nothing scheduled: there is no brief worth showing.</summary>
    public bool IsEmpty => NewCount == 0 && Today.Count == 0;
}
