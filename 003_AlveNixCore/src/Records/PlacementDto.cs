using System;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// One place the server holds a filed copy: returned with a filing (alsoFiledTo), by a claim, and
/// by the source-id lookup (<see cref="RecordsApiClient.ParsePlacement"/>).
/// </summary>
public sealed class PlacementDto
{
    [JsonPropertyName("recordId")] public string? RecordId { get; set; }
    [JsonPropertyName("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonPropertyName("folderId")] public Guid? FolderId { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    /// <summary>Absent means Confidential, never a lower rating (the same rule as ParsePlacement).</summary>
    [JsonPropertyName("sensitivity")] public RecordSensitivity Sensitivity { get; set; } = RecordSensitivity.Confidential;
    [JsonPropertyName("filedByUserId")] public Guid? FiledByUserId { get; set; }
    [JsonPropertyName("filedByName")] public string? FiledByName { get; set; }
    [JsonPropertyName("filedAt")] public DateTimeOffset? FiledAt { get; set; }

    /// <summary>
    /// The client-side placement kept on the message. The path may come back empty; callers fill
    /// it from master data.
    /// </summary>
    public FilingPlacement ToPlacement(bool fromServer = false) => new()
    {
        RecordId = RecordId ?? string.Empty,
        WorkspaceId = WorkspaceId,
        FolderId = FolderId,
        Path = Path ?? string.Empty,
        FiledByName = FiledByName,
        FiledAtUtc = FiledAt?.UtcDateTime,
        FromServer = fromServer,
    };
}
