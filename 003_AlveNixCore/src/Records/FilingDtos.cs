using System;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

// A running job's next date, for THIS user, in their workspaces — the morning nudge ("what comes in the door").
public sealed class JobWorkReminderDto
{
    [JsonPropertyName("jobId")] public Guid JobId { get; set; }
    [JsonPropertyName("jobNo")] public string JobNo { get; set; } = string.Empty;
    [JsonPropertyName("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonPropertyName("workspace")] public string Workspace { get; set; } = string.Empty;
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;   // AcknowledgePo | Deliver | Invoice | ChasePayment | VendorDue
    [JsonPropertyName("due")] public DateOnly Due { get; set; }
    /// <summary>
    /// Due and Days come from the server separately, and nothing here recomputes one from the
    /// other.
    /// </summary>
    [JsonPropertyName("days")] public int Days { get; set; }              // days until due (0 = due today, negative when overdue)
    [JsonPropertyName("overdue")] public bool Overdue { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Kind values outside the five known ones are shown as they are, so a new server kind still
    /// displays.
    /// </summary>
    [JsonIgnore] public string KindLabel => Kind switch { "AcknowledgePo" => "Acknowledge PO", "Deliver" => "Deliver", "Invoice" => "Invoice", "ChasePayment" => "Chase payment", "VendorDue" => "Pay vendor", _ => Kind };
    /// <summary>
    /// Days is negated for the overdue text, so Days = -3 with Overdue set reads "3 d overdue".
    /// Overdue is a separate flag, and a true Overdue with Days = 0 would read "0 d overdue".
    /// </summary>
    [JsonIgnore] public string WhenLabel => Overdue ? $"{-Days} d overdue" : Days == 0 ? "today" : $"in {Days} d";
    /// <summary>
    /// This is the one-line form used for the reminder, for example "J-104 · Chase payment — in 2
    /// d".
    /// </summary>
    [JsonIgnore] public string Line => $"{JobNo} · {KindLabel} — {WhenLabel}";
}

public sealed class MemoryHintDto
{
    [JsonPropertyName("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("folderId")] public Guid? FolderId { get; set; }
    [JsonPropertyName("documentTypeId")] public Guid? DocumentTypeId { get; set; }
    [JsonPropertyName("hits")] public int Hits { get; set; }
    [JsonPropertyName("lastUsedAt")] public DateTimeOffset LastUsedAt { get; set; }

    // Who filed this the last time the sender's mail went there.
    [JsonPropertyName("filedByUserId")] public Guid FiledByUserId { get; set; }
    /// <summary>
    /// This is null when the server sends no name, so display code must not assume a filer's name
    /// is present.
    /// </summary>
    [JsonPropertyName("filedByName")] public string? FiledByName { get; set; }
}
