using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>One workspace of the master data, with this user's standing in it.</summary>
public sealed class WorkspaceDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    /// <summary>Null when the workspace sits outside any collection.</summary>
    [JsonPropertyName("collectionId")] public Guid? CollectionId { get; set; }
    [JsonPropertyName("status")] public WorkspaceStatus Status { get; set; } = WorkspaceStatus.Open;
    [JsonPropertyName("accessType")] public WorkspaceAccessType AccessType { get; set; } = WorkspaceAccessType.Public;
    [JsonPropertyName("isFavourite")] public bool IsFavourite { get; set; }

    /// <summary>May this user file into it by hand. Re-checked by the server on every write.</summary>
    [JsonPropertyName("canFile")] public bool CanFile { get; set; }

    /// <summary>
    /// May rules file into it without a person. Null when the server says nothing; only an
    /// explicit false keeps rules out (see <see cref="RecordsSession.CanAutoFileTo"/>).
    /// </summary>
    [JsonPropertyName("canAutoFile")] public bool? CanAutoFile { get; set; }

    /// <summary>The workspace's own mail addresses and the domains that belong to it.</summary>
    [JsonPropertyName("addresses")] public List<string> Addresses { get; set; } = new();
    [JsonPropertyName("domains")] public List<string> Domains { get; set; } = new();

    /// <summary>Job-tracked: its folders are labelled by job and job references are matched.</summary>
    [JsonPropertyName("isJobWork")] public bool IsJobWork { get; set; }
    [JsonPropertyName("jobs")] public List<JobMdDto> Jobs { get; set; } = new();
}
