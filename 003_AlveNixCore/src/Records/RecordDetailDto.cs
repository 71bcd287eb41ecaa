using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>One record read back from the Vault (GET {Rec}/{recordId}).</summary>
public sealed class RecordDetailDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("subject")] public string Subject { get; set; } = string.Empty;
    /// <summary>1 for a record that was never re-filed.</summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    /// <summary>The user's standing in the record's workspace; null when the server does not say.</summary>
    [JsonPropertyName("myRole")] public WorkspaceRole? MyRole { get; set; }
    [JsonPropertyName("objects")] public List<RecordObjectDto> Objects { get; set; } = new();
}
