using System;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>A place this user filed to (or looked up) recently. FolderId is null for the workspace itself.</summary>
public sealed class RecentLocationDto
{
    [JsonPropertyName("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonPropertyName("folderId")] public Guid? FolderId { get; set; }
    /// <summary>The server's label; empty means the path is built from master data.</summary>
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("lastUsedAt")] public DateTimeOffset LastUsedAt { get; set; }
}
