namespace AlveNix.Core.Records;

/// <summary>
/// What one folder scan produced.
/// </summary>
public enum FolderScanOutcome
{
    /// <summary>
    /// The scan found nothing to act on.
    /// </summary>
    Nothing,
    File,
    /// <summary>
    /// Baselined outcomes mark existing mail as already seen rather than filing it.
    /// </summary>
    BaselinedExisting,
    BaselinedBulk
}
