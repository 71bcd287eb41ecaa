using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// Everything the filing controls draw on, in one payload (GET {Rec}/master-data): the workspaces,
/// folders, collections and document types this user can see, their recent filing locations and
/// groups, and the company's filing settings. Cached whole by <see cref="RecordsSession"/>.
/// </summary>
public sealed class MasterDataDto
{
    [JsonPropertyName("workspaces")] public List<WorkspaceDto> Workspaces { get; set; } = new();
    [JsonPropertyName("folders")] public List<FolderDto> Folders { get; set; } = new();
    [JsonPropertyName("collections")] public List<CollectionDto> Collections { get; set; } = new();
    [JsonPropertyName("documentTypes")] public List<DocumentTypeDto> DocumentTypes { get; set; } = new();
    [JsonPropertyName("recentLocations")] public List<RecentLocationDto> RecentLocations { get; set; } = new();

    /// <summary>The groups the signed-in user belongs to (not counting Admin/Manage).</summary>
    [JsonPropertyName("myGroups")] public List<RecordsGroupKind> MyGroups { get; set; } = new();

    /// <summary>The version of this payload, sent back as If-None-Match on the next fetch.</summary>
    [JsonPropertyName("etag")] public string? Etag { get; set; }

    /// <summary>Stamped by the client when the payload (or a 304 for it) arrived.</summary>
    [JsonPropertyName("fetchedAtUtc")] public DateTimeOffset? FetchedAtUtc { get; set; }

    [JsonPropertyName("autoFileMode")] public AutoFileMode AutoFileMode { get; set; } = AutoFileMode.Off;
    [JsonPropertyName("fileOnSendMode")] public FileOnSendMode FileOnSendMode { get; set; } = FileOnSendMode.Off;

    /// <summary>
    /// How many places one message may be filed to. Absent from the payload it stays at 10, the
    /// same limit the session uses without master data.
    /// </summary>
    [JsonPropertyName("maxPlacementsPerMessage")] public int MaxPlacementsPerMessage { get; set; } = 10;

    /// <summary>The company's word for a workspace ("Workspace"/"Case"/"Matter"/"Job"/"File").</summary>
    [JsonPropertyName("workspaceWord")] public string WorkspaceWord { get; set; } = "Workspace";

    public WorkspaceDto? Workspace(Guid id) => Workspaces.FirstOrDefault(w => w.Id == id);

    /// <summary>A workspace outside any collection has a null id, which finds nothing.</summary>
    public CollectionDto? Collection(Guid? id) => id is { } v ? Collections.FirstOrDefault(c => c.Id == v) : null;

    /// <summary>
    /// The display path of a location, "Collection · Workspace · Folder path", for example
    /// "Client · Acme Ltd · Contracts". Parts that are unknown are left out; an unknown workspace
    /// gives an empty string, and a folder of another workspace is ignored.
    /// </summary>
    public string PathOf(Guid? workspaceId, Guid? folderId)
    {
        if (workspaceId is not { } wid || Workspace(wid) is not { } ws) return string.Empty;

        var parts = new List<string>();
        if (Collection(ws.CollectionId)?.Name is { Length: > 0 } collection) parts.Add(collection);
        parts.Add(ws.Name);
        if (folderId is { } fid && Folders.FirstOrDefault(f => f.Id == fid && f.WorkspaceId == wid) is { } folder)
            parts.Add(string.IsNullOrWhiteSpace(folder.Path) ? folder.Name : folder.Path);
        return string.Join(" · ", parts);
    }
}
