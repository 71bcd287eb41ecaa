namespace AlveNix.Core.Support;

public enum SupportOutcome
{
    /// <summary>
    /// The request was completed.
    /// </summary>
    Ok,
    /// <summary>This edition has no optional support-file helper available.</summary>
    NotAvailable,
    Rejected,
    /// <summary>
    /// No server could be reached.
    /// </summary>
    Unreachable
}
