namespace AlveNix.Core.Records;

public enum RecommendationConfidence
{
    /// <summary>
    /// Ordered from least to most confident.
    /// </summary>
    Low,
    Medium,
    High
}
