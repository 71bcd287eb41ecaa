using System;
using System.Collections.Generic;

namespace AlveNix.Core.Records;

/// <summary>
/// One node of the filing tree <see cref="FilingTreeBuilder"/> builds from master data: the root,
/// an area, a collection, a workspace, a folder, a recent location, a lookup or the recycle bin.
/// Plain data; <see cref="FilingLocationNode"/> wraps it for display.
/// </summary>
public sealed class FilingTreeNode
{
    /// <summary>Root, Area, Collection, Workspace, Folder, Lookup, Recycle.</summary>
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>The workspace or folder (or collection) id; null for areas, the root and the recycle bin.</summary>
    public Guid? Id { get; set; }
    public Guid? WorkspaceId { get; set; }
    /// <summary>The full display path; null where the node is not a place.</summary>
    public string? Path { get; set; }
    /// <summary>Set on a folder that belongs to a job.</summary>
    public string? JobNo { get; set; }
    public bool CanFile { get; set; }
    /// <summary>The number shown beside the node; what it counts depends on the kind.</summary>
    public int Count { get; set; }
    public List<FilingTreeNode> Children { get; } = new();
}
