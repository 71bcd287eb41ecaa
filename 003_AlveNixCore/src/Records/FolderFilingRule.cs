using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// A folder watch rule: when a message lands anywhere in a watched mailbox folder —
/// either copy of a sent item is in the associated folder — the headless sweeper files ONE record
/// per message into every configured Records location.
/// </summary>
public sealed class FolderFilingRule
{
    /// <summary>
    /// The cap is declared here, but Normalize and the setters never enforce it.
    /// </summary>
    public const int MaxLocations = 5;

    [JsonPropertyName("accountId")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("folderPath")]
    public string FolderPath { get; set; } = string.Empty;

    [JsonPropertyName("mailbox")]
    public string MailboxAddress { get; set; } = string.Empty;

    /// <summary>Destination Records locations. Up to <see cref="MaxLocations"/>.</summary>
    [JsonPropertyName("locations")]
    public List<FolderRuleLocation> Locations { get; set; } = new();

    [JsonPropertyName("sensitivity")]
    public RecordSensitivity Sensitivity { get; set; } = RecordSensitivity.Internal;

    /// <summary>Watch this folder and its child folders.</summary>
    [JsonPropertyName("includeSubfolders")]
    public bool IncludeSubfolders { get; set; } = true;

    [JsonPropertyName("createdUtc")]
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("pendingUpload")]
    public bool PendingUpload { get; set; }

    // ---- legacy single-location shape, read once and folded into Locations on load ----
    [JsonPropertyName("workspaceId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid LegacyWorkspaceId { get; set; }

    [JsonPropertyName("folderId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid? LegacyFolderId { get; set; }

    [JsonPropertyName("path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? LegacyPath { get; set; }

    /// <summary>Migrate the single-location shape into <see cref="Locations"/>.</summary>
    public FolderFilingRule Normalize()
    {
        // A legacy location is added only when Locations is empty and a workspace id is present;
        // the legacy fields are then cleared either way, so a second call does nothing.
        if (Locations.Count == 0 && LegacyWorkspaceId != Guid.Empty)
            Locations.Add(new FolderRuleLocation
            {
                WorkspaceId = LegacyWorkspaceId,
                FolderId = LegacyFolderId,
                Path = LegacyPath ?? string.Empty
            });
        LegacyWorkspaceId = Guid.Empty;
        LegacyFolderId = null;
        LegacyPath = null;
        return this;
    }

    /// <summary>Compact display: the first location's path, plus a count of the rest.</summary>
    [JsonIgnore]
    public string Describe => Locations.Count switch
    {
        0 => string.Empty,
        1 => Locations[0].Path,
        _ => $"{Locations[0].Path} (+{Locations.Count - 1} more)"
    };
}

/// <summary>One destination of a watch rule: a workspace, optionally a folder within it.</summary>
public sealed class FolderRuleLocation
{
    [JsonPropertyName("workspaceId")]
    public Guid WorkspaceId { get; set; }

    [JsonPropertyName("folderId")]
    public Guid? FolderId { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>False when the saved workspace/folder is no longer in master data.</summary>
    [JsonPropertyName("available")]
    public bool Available { get; set; } = true;

    /// <summary>
    /// A null FolderId matches only a null folder, meaning the workspace itself.
    /// </summary>
    public bool SameAs(Guid workspaceId, Guid? folderId) =>
        WorkspaceId == workspaceId && FolderId == folderId;
}
