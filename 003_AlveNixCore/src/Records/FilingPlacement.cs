using System;

namespace AlveNix.Core.Records;

/// <summary>
/// One place a message is filed, as the message keeps it (EmailMessage.FiledPlacementsJson).
/// FromServer marks a place the server reported (filed by someone else, or found by reconcile)
/// rather than one this device filed.
/// </summary>
public sealed class FilingPlacement
{
    public string RecordId { get; set; } = string.Empty;
    public Guid WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? FiledByName { get; set; }
    public DateTime? FiledAtUtc { get; set; }
    public bool FromServer { get; set; }

    /// <summary>
    /// A null folder and Guid.Empty are the same location, the workspace itself — the same rule
    /// as FollowTarget.SameLocation and EmailMessage.SetPlacements.
    /// </summary>
    public bool SameLocation(Guid workspaceId, Guid? folderId)
        => WorkspaceId == workspaceId && (FolderId ?? Guid.Empty) == (folderId ?? Guid.Empty);
}
