namespace AlveNix.Core.Models.Calendar;

/// <summary>
/// Запись ответа на приглашение. Тело JSON-запроса.
/// </summary>
public class RecordResponseRequest
{
    /// <summary>
    /// Defaults to NeedsAction, so a request built without setting Status records no decision.
    /// </summary>
    public string Status { get; set; } = "NeedsAction";
    public string? Comment { get; set; }

    public string Source { get; set; } = "Email";
}
