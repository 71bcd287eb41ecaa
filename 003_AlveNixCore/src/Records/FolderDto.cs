using System;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>One folder inside a workspace. ParentId is null for a top-level folder.</summary>
public sealed class FolderDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonPropertyName("parentId")] public Guid? ParentId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    /// <summary>The folder's path inside its workspace, e.g. "Contracts / 2024".</summary>
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    /// <summary>0 for a top-level folder.</summary>
    [JsonPropertyName("depth")] public int Depth { get; set; }
}
