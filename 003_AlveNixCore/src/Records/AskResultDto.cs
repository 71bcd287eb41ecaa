using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>The Vault's answer to a question (POST {Rec}/ask), with the records it drew on.</summary>
public sealed class AskResultDto
{
    [JsonPropertyName("answer")] public string Answer { get; set; } = string.Empty;
    [JsonPropertyName("citations")] public List<AskCitationDto> Citations { get; set; } = new();
}

/// <summary>One record an answer cites; opened in the Portal's Vault.</summary>
public sealed class AskCitationDto
{
    [JsonPropertyName("recordId")] public string RecordId { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
}
