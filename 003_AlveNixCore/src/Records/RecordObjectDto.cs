using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// One stored object of a record: the message itself (the full .eml) or one of its files.
/// Downloaded through GET {Rec}/{recordId}/objects/{Id}.
/// </summary>
public sealed class RecordObjectDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("fileName")] public string FileName { get; set; } = string.Empty;
    /// <summary>"Message" or "Attachment".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("mimeType")] public string MimeType { get; set; } = "application/octet-stream";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
    /// <summary>The object that is the filed message, opened by VaultMessageLoader.</summary>
    [JsonPropertyName("isMessageItself")] public bool IsMessageItself { get; set; }

    [JsonIgnore] public string Name => FileName;
    [JsonIgnore] public string Size => FormatSize(SizeBytes);

    /// <summary>Binary units, one decimal above bytes: 1536 gives "1.5 KB".</summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(CultureInfo.CurrentCulture) + " B";
        double value = bytes;
        string[] units = { "KB", "MB", "GB", "TB" };
        var unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
        return value.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }
}
