namespace AlveNix.Core.Records;

public enum RecommendationConfidence
{
    /// <summary>
    /// Ordered from least to most confident.
    /// </summary>
    /// <remarks>None: no confidence at all; such a recommendation is neither offered nor filed.</remarks>
    None,
    Low,
    Medium,
    High
}
