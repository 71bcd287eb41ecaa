namespace AlveNix.Core.Support;

/// <summary>
/// The body of a new report, as it goes on the wire (camelCase JSON, see <see cref="SupportClient.Json"/>)
/// and as it is kept in the outbox until it has been sent.
/// </summary>
public sealed class CreateTicketRequest
{
    /// <summary>"problem", "suggestion" or "change".</summary>
    public string Type { get; set; } = "problem";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>"once", "sometimes" or "always"; only for a problem, otherwise null.</summary>
    public string? Frequency { get; set; }
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Platform { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string DeviceModel { get; set; } = "";
    /// <summary>The correlation id of the most recent log entry, so support can find the moment in the logs.</summary>
    public string? CorrelationId { get; set; }
}
