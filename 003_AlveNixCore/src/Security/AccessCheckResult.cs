namespace AlveNix.Core.Security;

/// <summary>
/// What a periodic look at the organisation's directory found about one account —
/// and, crucially, what it did NOT find.
///
/// Missing the server and missing the account are different answers and must stay
/// different ones: the first means nobody can get in right now, the second means
/// this particular user was removed and their local copy of the mail must go.
/// Collapsing them is exactly how a routing mistake could delete everyone's mail
/// at once.
/// </summary>
public enum AccessCheckResult
{
    /// <summary>The directory answered and this account is still there.</summary>
    Ok,

    /// <summary>The directory answered and no longer recognises the account.</summary>
    Removed,

    /// <summary>The directory could not be reached: wrong host, DNS, firewall, expired key,
    /// or the server refused — bad credentials, a deleted app, an invalid request. Nothing
    /// was removed, but access cannot be confirmed; shown as "could not check",
    /// never as "removed".</summary>
    Unreachable,

    /// <summary>No usable record to look up with — an ordinary Google account, an
    /// unreadable secure store, or a record that does not parse. Checking is skipped
    /// for this account, which neither removes anyone nor adds anyone to the server.</summary>
    Unknown
}
