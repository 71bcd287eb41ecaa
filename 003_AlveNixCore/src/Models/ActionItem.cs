using System.Text.Json.Serialization;

namespace AlveNix.Core.Models;

/// <summary>
/// A single actionable task item extracted from an email.
/// </summary>
public class ActionItem
{
    [JsonPropertyName("task")]
    public string Task { get; set; } = string.Empty;

    [JsonPropertyName("assignee")]
    public string Assignee { get; set; } = "Unassigned";

    [JsonPropertyName("dueDate")]
    public string DueDate { get; set; } = "No date specified";
}
