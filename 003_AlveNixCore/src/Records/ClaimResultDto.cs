using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// The Vault already holds this message at the location asked about (POST {Rec}/claims) —
/// filed by this user on another device or by a colleague sharing the mailbox. The filing is
/// then taken over instead of uploading the message again.
/// </summary>
public sealed class ClaimResultDto
{
    [JsonPropertyName("recordId")] public string RecordId { get; set; } = string.Empty;
    [JsonPropertyName("vaultUrl")] public string? VaultUrl { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("filedByName")] public string? FiledByName { get; set; }
    [JsonPropertyName("filedAt")] public DateTimeOffset? FiledAt { get; set; }
    /// <summary>Every other place the same copy is filed.</summary>
    [JsonPropertyName("alsoFiledTo")] public List<PlacementDto> AlsoFiledTo { get; set; } = new();
}
