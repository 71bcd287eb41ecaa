using System;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// One row of a Vault browse or search (GET {Rec}?…, the "items" array). Path and
/// DocumentTypeName are not sent: the grid joins them from master data. The remaining read-only
/// members are display text for the grid row and the inspector.
/// </summary>
public sealed class VaultRecordDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    /// <summary>The filed message's Message-ID — how the mailbox copy is found again.</summary>
    [JsonPropertyName("sourceId")] public string? SourceId { get; set; }
    [JsonPropertyName("channel")] public string? Channel { get; set; }
    [JsonPropertyName("subject")] public string Subject { get; set; } = string.Empty;
    [JsonPropertyName("from")] public string? From { get; set; }
    [JsonPropertyName("to")] public string? To { get; set; }
    [JsonPropertyName("preview")] public string? Preview { get; set; }
    /// <summary>When the message itself was sent or received; null when the server did not record it.</summary>
    [JsonPropertyName("sourceDate")] public DateTimeOffset? SourceDate { get; set; }
    [JsonPropertyName("filedAt")] public DateTimeOffset FiledAt { get; set; }
    [JsonPropertyName("filedByName")] public string? FiledByName { get; set; }
    [JsonPropertyName("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonPropertyName("folderId")] public Guid? FolderId { get; set; }
    [JsonPropertyName("documentTypeId")] public Guid? DocumentTypeId { get; set; }
    /// <summary>Absent means Confidential, never a lower rating.</summary>
    [JsonPropertyName("sensitivity")] public RecordSensitivity Sensitivity { get; set; } = RecordSensitivity.Confidential;
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("attachmentCount")] public int AttachmentCount { get; set; }
    /// <summary>Under legal hold: it cannot be unfiled.</summary>
    [JsonPropertyName("isHeld")] public bool IsHeld { get; set; }
    [JsonPropertyName("isArchived")] public bool IsArchived { get; set; }
    [JsonPropertyName("retainUntil")] public DateTimeOffset? RetainUntil { get; set; }

    /// <summary>Joined on the client from master data ("—" when it can't be resolved).</summary>
    [JsonIgnore] public string Path { get; set; } = string.Empty;
    [JsonIgnore] public string DocumentTypeName { get; set; } = string.Empty;

    // ── display ──────────────────────────────────────────────────────────
    [JsonIgnore] public string FiledTo => Path;
    [JsonIgnore] public string FolderPath => Path;
    [JsonIgnore] public string Category => DocumentTypeName;
    [JsonIgnore] public string FiledBy => FiledByName ?? string.Empty;
    [JsonIgnore] public string Correspondent => From ?? string.Empty;
    [JsonIgnore] public string SenderDisplay => From ?? string.Empty;
    [JsonIgnore] public string RecipientsDisplay => string.IsNullOrWhiteSpace(To) ? string.Empty : "to " + To;
    [JsonIgnore] public bool HasRecipients => !string.IsNullOrWhiteSpace(To);
    [JsonIgnore] public bool HasPreview => !string.IsNullOrWhiteSpace(Preview);
    /// <summary>The message's own date when known, else when it was filed; local time.</summary>
    [JsonIgnore] public string DateDisplay => (SourceDate ?? FiledAt).ToLocalTime().ToString("d MMM yyyy");
    /// <summary>When it was filed; local time.</summary>
    [JsonIgnore] public string FiledAtDisplay => FiledAt.ToLocalTime().ToString("d MMM yyyy");
    [JsonIgnore] public string SizeDisplay => SizeBytes > 0 ? RecordObjectDto.FormatSize(SizeBytes) : string.Empty;
    /// <summary>Empty without attachments, so the cell hides.</summary>
    [JsonIgnore] public string AttachmentsDisplay => AttachmentCount > 0 ? AttachmentCount.ToString() : string.Empty;
    /// <summary>Confidential and Restricted records carry a red tag with their level.</summary>
    [JsonIgnore] public bool HasAlert => Sensitivity >= RecordSensitivity.Confidential;
    [JsonIgnore] public string AlertLabel => HasAlert ? Sensitivity.ToString() : string.Empty;
}
