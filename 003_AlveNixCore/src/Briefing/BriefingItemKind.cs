namespace AlveNix.Core.Briefing;

/// <summary>
/// Why an open item is on a person's list. Ordered from the most to the least important.
/// </summary>
public enum BriefingItemKind
{
    /// <summary>A security notice with a dated deadline (a password expiring, a token revoked, …).</summary>
    SecurityDeadline,

    /// <summary>Something dated that falls inside the next seven days.</summary>
    DeadlineSoon,

    /// <summary>A message marked high priority that is addressed straight to this person rather than copied in.</summary>
    HighPriorityDirect,

    /// <summary>A bill, invoice, statement or due payment/filing.</summary>
    BillingOrCompliance,

    /// <summary>A high-priority message that did not reach this person on its own — social networks, directory mass-mails.</summary>
    HighPriority
}
