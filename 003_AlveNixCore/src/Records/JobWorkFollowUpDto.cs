using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// What the Portal made of one filed email in a job workspace
/// (GET {Rec}/jobwork/workspaces/{workspaceId}/documents/by-record/{recordId}).
/// A null JobNo means it was ingested but matched no job.
/// </summary>
public sealed class JobWorkFollowUpDto
{
    [JsonPropertyName("jobNo")] public string? JobNo { get; set; }
    /// <summary>The job's stage, shown as the server words it.</summary>
    [JsonPropertyName("stage")] public string? Stage { get; set; }
    /// <summary>Something the Portal read from the email and proposes to apply; null when none.</summary>
    [JsonPropertyName("proposal")] public JobWorkProposalDto? Proposal { get; set; }
}

public sealed class JobWorkProposalDto
{
    /// <summary>PoLines | Invoice | Payment | Delivery | Quotation; other values are shown raw.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("amount")] public decimal? Amount { get; set; }
}
