using AlveNix.Core.enums;

namespace AlveNix.Core.Models;

/// <summary>One item of the background job queues; which fields are set depends on <see cref="Type"/>.</summary>
public class SyncJob
{
    public SyncJobType Type { get; set; }
    /// <summary>Empty for jobs that are not tied to one account (retrying deletes).</summary>
    public string AccountId { get; set; } = string.Empty;
    /// <summary>The folder of a folder sync.</summary>
    public string? FolderPath { get; set; }
    /// <summary>The message of a send job.</summary>
    public string? EmailId { get; set; }
}
