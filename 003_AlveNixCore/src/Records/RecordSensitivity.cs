namespace AlveNix.Core.Records;

/// <summary>
/// The management of sensitive information (ISO 15489-1).
/// </summary>
public enum RecordSensitivity
{
    /// <summary>
    /// Ordered from least to most sensitive; the stored numbers must not change.
    /// </summary>
    Public       = 0,
    Internal     = 1,
    Confidential = 2,
    Restricted   = 3
}
