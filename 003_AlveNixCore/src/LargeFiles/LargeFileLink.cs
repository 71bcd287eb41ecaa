using System.Text.Json.Serialization;

namespace AlveNix.Core.LargeFiles;

/// <summary>
/// What the server hands back for an uploaded file: the link anyone can download it from, and
/// what the link points at. Read with the serializer's default (case-sensitive) options, so each
/// property names its JSON field.
/// </summary>
public sealed class LargeFileLink
{
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("fileName")] public string FileName { get; set; } = string.Empty;
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }

    /// <summary>After this the link stops working.</summary>
    [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
}
