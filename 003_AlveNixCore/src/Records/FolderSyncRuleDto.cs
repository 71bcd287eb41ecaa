using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// A folder filing rule as the Portal keeps it ({Rec}/folder-sync-rules): keyed by mailbox
/// ADDRESS and folder path, where the app keys its own rules by account id.
/// </summary>
public sealed class FolderSyncRuleDto
{
    [JsonPropertyName("mailboxAddress")] public string MailboxAddress { get; set; } = string.Empty;
    [JsonPropertyName("folderPath")] public string FolderPath { get; set; } = string.Empty;
    [JsonPropertyName("includeSubfolders")] public bool IncludeSubfolders { get; set; }
    [JsonPropertyName("sensitivity")] public RecordSensitivity Sensitivity { get; set; } = RecordSensitivity.Internal;
    [JsonPropertyName("locations")] public List<FolderSyncLocationDto> Locations { get; set; } = new();
}
