namespace AlveNix.Core.Records;

/// <summary>
/// Where a piece of filing work stands.
///
/// Only <see cref="Pending"/> and <see cref="Failed"/> are the labels promised
/// by the product ("Queued for Records", "Could not be filed"). The others
/// exist so a restart can recover work that was interrupted rather than lose it.
///
/// One of the records-management constants lifted into files of their own so
/// each weighs what it costs on its own.
/// </summary>
public enum FilingQueueStatus
{
    /// <summary>
    /// Explicit numbers are persisted; Processing, Retry, Done and Cancelled exist so a restart can
    /// resume interrupted work.
    /// </summary>
    Pending    = 0,
    Processing = 1,
    Failed     = 2,
    Retry      = 3,
    Done       = 4,
    Cancelled  = 5
}
