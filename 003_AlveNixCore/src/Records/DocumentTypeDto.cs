using System;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>A document type ("Invoice", "Contract") and the sensitivity it is filed at by default.</summary>
public sealed class DocumentTypeDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    /// <summary>Internal unless the server says otherwise — the same level filing assumes without a type.</summary>
    [JsonPropertyName("defaultSensitivity")] public RecordSensitivity DefaultSensitivity { get; set; } = RecordSensitivity.Internal;
}
