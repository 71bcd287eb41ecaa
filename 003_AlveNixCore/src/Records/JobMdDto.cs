using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>A job of a job-tracked workspace, as master data carries it (JobNo is the identity).</summary>
public sealed class JobMdDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("jobNo")] public string JobNo { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string? Title { get; set; }
    /// <summary>The folder the job's mail is filed to; null files to the workspace itself.</summary>
    [JsonPropertyName("folderId")] public Guid? FolderId { get; set; }
    /// <summary>The client's purchase-order number, matched in subjects and attachment names.</summary>
    [JsonPropertyName("clientPoNo")] public string? ClientPoNo { get; set; }
    /// <summary>Further references (quotation, contract numbers) matched the same way.</summary>
    [JsonPropertyName("references")] public List<string> References { get; set; } = new();
}
