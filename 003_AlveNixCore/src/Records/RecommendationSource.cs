namespace AlveNix.Core.Records;

/// <summary>
/// Where a recommendation came from. A recommendation is never presented as though the
/// model decided it.
/// </summary>
public enum RecommendationSource
{
    /// <summary>A management policy matched.</summary>
    Rule,

    /// <summary>Someone has classified a sender the same way before.</summary>
    Memory,

    /// <summary>The local model read the message.</summary>
    Ai,

    /// <summary>It came from the user's own action, not from a recommendation.</summary>
    Manual
}
