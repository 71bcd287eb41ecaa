namespace AlveNix.Core.Records;

/// <summary>
/// What ultimately happened to a recommendation the user was shown.
///
/// This is what makes the feature measurable: a set that never marked anything
/// <see cref="Accepted"/> would mean the product is useless, and that has to be
/// answerable from data. The numbering is stable because it is persisted locally and sent to
/// the organisation's own server.
/// </summary>
public enum RecommendationOutcome
{
    /// <summary>
    /// Values are persisted and sent to the server; append new outcomes and never renumber.
    /// </summary>
    Shown     = 0,
    Accepted  = 1,
    Changed   = 2,
    Dismissed = 3,
    /// <summary>
    /// Shown to the user but never acted on.
    /// </summary>
    Ignored   = 4
}
