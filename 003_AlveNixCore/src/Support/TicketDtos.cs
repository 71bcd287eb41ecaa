namespace AlveNix.Core.Support;

// The ticket shapes the support endpoints answer with (see SupportWire for the paths). Ids and
// numbers go through FlexibleStringConverter, so a server sending them as numbers reads the same.

/// <summary>The answer to creating a ticket: its id and the number the user is told.</summary>
public sealed class TicketCreatedDto
{
    public string Id { get; set; } = "";
    /// <summary>What the user sees and quotes, e.g. "AN-1042".</summary>
    public string Number { get; set; } = "";
}

/// <summary>One row of "My reports".</summary>
public sealed class TicketSummaryDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Title { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>The wire status ("new", "needInfo", "inProgress", "fixed", "closed", "wontDo", …).</summary>
    public string Status { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>Support replied since the user last opened the ticket.</summary>
    public bool HasNewReply { get; set; }
}

/// <summary>The list answer of the "mine" endpoint.</summary>
public sealed class TicketListDto
{
    public List<TicketSummaryDto> Items { get; set; } = new();
}

/// <summary>One ticket with its history.</summary>
public sealed class TicketDetailDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>The app version the report was sent from.</summary>
    public string? AppVersion { get; set; }
    /// <summary>Set by support once the status is "fixed".</summary>
    public string? FixedInVersion { get; set; }
    public List<TicketAttachmentDto> Attachments { get; set; } = new();
    public List<TicketEventDto> Events { get; set; } = new();
}

/// <summary>A file on a ticket: the screenshot, the logs or a file the user added.</summary>
public sealed class TicketAttachmentDto
{
    public string Id { get; set; } = "";
    /// <summary>"screenshot", "logs" or "file".</summary>
    public string Kind { get; set; } = "";
    public string FileName { get; set; } = "";
    public string? ContentType { get; set; }
    public long Size { get; set; }
}

/// <summary>One entry in a ticket's history: a message or a status change.</summary>
public sealed class TicketEventDto
{
    public DateTimeOffset At { get; set; }
    /// <summary>"reply" for a message, "status" for a status change.</summary>
    public string Kind { get; set; } = "";
    public string? Body { get; set; }
    public string? AuthorName { get; set; }
    public bool FromStaff { get; set; }
    /// <summary>The new status, on a "status" event.</summary>
    public string? Status { get; set; }
}
