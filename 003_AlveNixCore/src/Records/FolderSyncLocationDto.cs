namespace AlveNix.Core.Records;

/// <summary>
/// One destination of a folder rule as the Portal sends and keeps it — the wire form of
/// <see cref="FolderRuleLocation"/>.
/// </summary>
public sealed class FolderSyncLocationDto
{
    public Guid WorkspaceId { get; set; }

    /// <summary>Null means the workspace itself.</summary>
    public Guid? FolderId { get; set; }

    /// <summary>The display path; null when the Portal leaves it out, and the app then names the
    /// place from master data.</summary>
    public string? Path { get; set; }

    /// <summary>False when the place no longer exists or can't be filed into. Missing counts as
    /// available.</summary>
    public bool Available { get; set; } = true;
}
