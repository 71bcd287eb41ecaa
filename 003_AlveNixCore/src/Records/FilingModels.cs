using System;
using System.Collections.Generic;

namespace AlveNix.Core.Records;

public sealed class FilingRecommendation
{
    public RecommendationSource Source { get; set; }
    public string? RuleId { get; set; }
    public string? ModelVersion { get; set; }
    public RecommendationConfidence Confidence { get; set; }
    public string Reason { get; set; } = string.Empty;
    public Guid? WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public bool NotARecord { get; set; }
    public List<ExtractedEntity> Entities { get; set; } = new();
    /// Set when memory would have chosen a workspace the user left and can't access anymore.
    public string? InaccessibleWorkspaceName { get; set; }

    /// <summary>
    /// Only WorkspaceId decides this, so a suggestion with a folder but no workspace counts as
    /// having no destination.
    /// </summary>
    public bool HasDestination => WorkspaceId.HasValue;
}

public sealed class ExtractedEntity
{
    public string Kind { get; set; } = "Other";
    public string Value { get; set; } = string.Empty;
}

/// Resolved user selection after combining a recommendation with an explicit override.
public sealed class FilingChoice
{
    public Guid WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public RecordSensitivity Sensitivity { get; set; } = RecordSensitivity.Internal;
    public Guid? ConversationId { get; set; }
}

/// Every timestamp crossing the client/server boundary is UTC, but values may arrive tagged Local or Unspecified.
/// AsUtc()/ToLocal() are the idempotent fence for that — applied at every layer that stamps, so the display layer
/// can never convert a value twice.
public static class RecordsTime
{
    /// the same instant, known to be UTC — whatever Kind it arrived as.
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// A null value passes through unchanged, and a value that is present gets the same Kind
    /// handling as the non-nullable overload.
    /// </summary>
    public static DateTime? AsUtc(DateTime? value) => value is { } v ? AsUtc(v) : null;

    /// for DISPLAY only — formatters read a Local value as-is, so this is the one sanctioned UTC→Local conversion.
    public static DateTime ToLocal(DateTime value) => AsUtc(value).ToLocalTime();

    /// <summary>
    /// A null value stays null here as well, so optional timestamps need no guard before they are
    /// displayed.
    /// </summary>
    public static DateTime? ToLocal(DateTime? value) => value is { } v ? ToLocal(v) : null;
}

/// A filing that needs attention — shaped like MailEntry where the queue page reuses its MailItemRow, so reaching the message (and
/// with it the whole classify → preview → choose flow) is the same one click as on any other list in the app. Everything beyond that
/// group is engine bookkeeping (status / attempts / error) and would be noise there; it stays here, where FilingEngine and the banner use it.
public sealed class FilingQueueItem
{
    // Mailbox group
    [SQLite.PrimaryKey][LiteDB.BsonId] public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    [SQLite.Indexed] public string AccountId { get; set; } = string.Empty;
    [SQLite.Indexed] public string EmailId { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public uint Uid { get; set; }
    public string Subject { get; set; } = string.Empty;

    // Records group
    public System.Guid TenantId { get; set; }
    public System.Guid TargetWorkspaceId { get; set; }
    public System.Guid? TargetFolderId { get; set; }
    public System.Guid? DocumentTypeId { get; set; }
    public System.Guid? ConversationId { get; set; }
    public string? ConversationKey { get; set; }
    public string? ConversationTitle { get; set; }
    public string? RecommendationJson { get; set; }
    public bool Automatic { get; set; }
    /// <summary>
    /// Sensitivity is kept as a string, unlike the enum in FilingChoice, and it defaults to the
    /// same Internal value.
    /// </summary>
    public string Sensitivity { get; set; } = "Internal";
    public string? SourceMessageId { get; set; }
    public string? MoveFromRecordId { get; set; }

    // Engine bookkeeping
    [SQLite.Indexed] public string Status { get; set; } = "Pending";
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// These default to UtcNow, so a new item is due at once and its Kind is Utc. When values are
    /// read back from a store, they should still be passed through RecordsTime.AsUtc.
    /// </summary>
    public System.DateTime CreatedUtc { get; set; } = System.DateTime.UtcNow;
    public System.DateTime NextAttemptUtc { get; set; } = System.DateTime.UtcNow;
    public string? RecordId { get; set; }
}

/// <summary>Outcome of a filing attempt against Sellemex.</summary>
public sealed class FilingResult
{
    public bool Success { get; init; }
    /// True when the service reported the same file was already filed — idempotent success.
    public bool Duplicate { get; init; }
    public string? RecordId { get; init; }
    /// CRM vault link into the created record, when the service provides one.
    public string? VaultUrl { get; init; }
    public string? Path { get; init; }
    public int? StatusCode { get; init; }
    public string? Error { get; init; }
    /// True for transient failures worth retrying with backoff (network, 5xx, 429).
    public bool Retryable { get; init; }
    /// <summary>
    /// This defaults to an empty list, so results built with an object initializer or by Fail also
    /// never carry null here.
    /// </summary>
    public System.Collections.Generic.List<PlacementDto> AlsoFiledTo { get; init; } = new();
    /// Who filed it, when the service says — every recipient of a shared mailbox can see this.
    public string? FiledByName { get; init; }
    public System.DateTimeOffset? FiledAt { get; init; }
    /// Content already in the vault — the upload was skipped. Only informational.
    public bool SkippedUpload { get; init; }

    /// <summary>
    /// A null alsoFiledTo becomes an empty list, so callers never get a null AlsoFiledTo.
    /// </summary>
    public static FilingResult Ok(
        string recordId, string vaultUrl, bool duplicate, string? path = null,
        System.Collections.Generic.List<PlacementDto>? alsoFiledTo = null,
        string? filedByName = null, System.DateTimeOffset? filedAt = null, bool skippedUpload = false) =>
        new() { Success = true, RecordId = recordId, VaultUrl = vaultUrl, Duplicate = duplicate, Path = path, AlsoFiledTo = alsoFiledTo ?? new(), FiledByName = filedByName, FiledAt = filedAt, SkippedUpload = skippedUpload };

    /// <summary>
    /// A failure carries no RecordId or VaultUrl. A null status means no HTTP status was received.
    /// </summary>
    public static FilingResult Fail(string error, int? status, bool retryable) =>
        new() { Success = false, Error = error, StatusCode = status, Retryable = retryable };
}
