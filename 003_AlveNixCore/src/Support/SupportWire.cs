namespace AlveNix.Core.Support;

/// <summary>
/// Everything about the support wire in one place: the endpoint paths (relative to the Portal base
/// URL, <see cref="AlveNix.Core.AppData.ApiEndpoints.PortalApiUrl"/>), the words the user sees for
/// the wire's status and type values, and the content type sent with an added file.
/// </summary>
public static class SupportWire
{
    /// <summary>POST a <see cref="CreateTicketRequest"/>; answers <see cref="TicketCreatedDto"/>.</summary>
    public const string TicketsPath = "/portal/api/v1/support/tickets";

    /// <summary>GET the signed-in user's tickets; answers <see cref="TicketListDto"/>.</summary>
    public const string MinePath = TicketsPath + "/mine";

    /// <summary>POST a <see cref="CrashSummary"/>; answers <see cref="CrashReceipt"/>.</summary>
    public const string CrashesPath = "/portal/api/v1/support/crashes";

    /// <summary>GET one ticket; answers <see cref="TicketDetailDto"/>.</summary>
    public static string TicketPath(string ticketId) => TicketsPath + "/" + Uri.EscapeDataString(ticketId);

    /// <summary>POST <c>{ "body": "…" }</c>; answers the new <see cref="TicketEventDto"/>.</summary>
    public static string RepliesPath(string ticketId) => TicketPath(ticketId) + "/replies";

    /// <summary>POST multipart/form-data with the fields "kind" and "file"; answers <see cref="TicketAttachmentDto"/>.</summary>
    public static string AttachmentsPath(string ticketId) => TicketPath(ticketId) + "/attachments";

    /// <summary>
    /// The status as the user reads it. An unknown value is shown as it came, so a status added
    /// on the server later still says something.
    /// </summary>
    public static string StatusLabel(string? status) => status switch
    {
        "new" => "Received",
        "triaged" => "Being looked at",
        "needInfo" => "Waiting for your answer",
        "inProgress" => "Being worked on",
        "planned" => "Planned",
        "fixed" => "Fixed",
        "closed" => "Closed",
        "wontDo" => "Not planned",
        null or "" => "Unknown",
        _ => status,
    };

    /// <summary>The type as the report window names it.</summary>
    public static string TypeLabel(string? type) => type switch
    {
        "problem" => "Problem",
        "suggestion" => "Suggestion",
        "change" => "Change request",
        null or "" => "Report",
        _ => type,
    };

    /// <summary>The content type for a file the user adds, by its extension; anything unknown is octet-stream.</summary>
    public static string ContentTypeFor(string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".heic" => "image/heic",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".txt" or ".log" => "text/plain",
            ".csv" => "text/csv",
            ".json" => "application/json",
            ".xml" => "application/xml",
            ".zip" => "application/zip",
            ".eml" => "message/rfc822",
            ".mov" => "video/quicktime",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream",
        };
    }
}
