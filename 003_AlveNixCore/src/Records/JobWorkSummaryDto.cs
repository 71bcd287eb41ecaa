using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>The signed-in person's open job work (GET {Rec}/jobwork/me/summary), for the job work card.</summary>
public sealed class JobWorkSummaryDto
{
    /// <summary>Filed mail the Portal linked to a job and wants a person to review.</summary>
    [JsonPropertyName("toReview")] public int ToReview { get; set; }
    /// <summary>Filed mail that matched no job yet.</summary>
    [JsonPropertyName("needsJob")] public int NeedsJob { get; set; }
    [JsonPropertyName("overdue")] public int Overdue { get; set; }
    /// <summary>The job workspaces this summary covers.</summary>
    [JsonPropertyName("workspaces")] public List<JobWorkSummaryWorkspaceDto> Workspaces { get; set; } = new();
    [JsonPropertyName("reminders")] public List<JobWorkReminderDto> Reminders { get; set; } = new();

    /// <summary>Nothing to review, link, chase or remind about — the card stays hidden.</summary>
    [JsonIgnore] public bool IsEmpty => ToReview == 0 && NeedsJob == 0 && Overdue == 0 && Reminders.Count == 0;
}

public sealed class JobWorkSummaryWorkspaceDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
}
