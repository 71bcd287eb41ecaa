namespace AlveNix.Core.Support;

/// <summary>
/// What the ticket list shows. Built on the Core side so the date formatting happens in one
/// place and can be tested without XAML.
/// </summary>
public sealed class TicketRow
{
    public TicketRow(TicketSummaryDto dto)
    {
        Id = dto.Id;
        Number = dto.Number;
        Title = dto.Title;
        // The labels come from SupportWire, and Status keeps the raw value for the view to test.
        TypeLabel = SupportWire.TypeLabel(dto.Type);
        StatusLabel = SupportWire.StatusLabel(dto.Status);
        Status = dto.Status;
        HasNewReply = dto.HasNewReply;
        // Shown in the machine's local time and fixed format, e.g. "3 Feb 2025, 14:05"; month
        // names follow the current culture.
        UpdatedText = dto.UpdatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm");
    }

    public string Id { get; }
    public string Number { get; }
    public string Title { get; }
    public string TypeLabel { get; }
    public string Status { get; }
    /// <summary>
    /// The status the <b>user</b> sees, not the word the system filed it under.
    /// </summary>
    public string StatusLabel { get; }
    public bool HasNewReply { get; }
    public string UpdatedText { get; }

    /// <summary>One line of detail under the title.</summary>
    public string Summary => $"{Number} · {TypeLabel} · {StatusLabel}";
}

/// <summary>What the detail view shows for one event.</summary>
public sealed class TicketEventRow
{
    public TicketEventRow(TicketEventDto dto)
    {
        FromStaff = dto.FromStaff;
        // With no author name, staff events read as "TelnoTor" and the user's own as "You".
        var who = string.IsNullOrWhiteSpace(dto.AuthorName) ? dto.FromStaff ? "TelnoTor" : "You" : dto.AuthorName;
        // Any kind other than "status" is rendered as a reply or message.
        Heading = dto.Kind == "status"
            ? who + " changed the status to " + SupportWire.StatusLabel(dto.Status)
            : dto.FromStaff ? who + " (TelnoTor) replied" : who + " wrote";
        // A missing body becomes "" so HasBody and bindings never see null.
        Body = dto.Body ?? "";
        AtText = dto.At.ToLocalTime().ToString("d MMM yyyy, HH:mm");
    }

    public bool FromStaff { get; }
    public string Heading { get; }
    public string Body { get; }
    public bool HasBody => !string.IsNullOrWhiteSpace(Body);
    public string AtText { get; }
}
