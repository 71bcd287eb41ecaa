using System.Text.Json.Serialization;

namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// The mail server details the server uses to send automatic replies for an inbox.
/// </summary>
public sealed class OutOfOfficeServerDto
{
    /// <summary>
    /// The setting's field values live here alongside the mailbox; ServerFor fills them from the
    /// account on this device.
    /// </summary>
    public string ImapHost { get; set; } = "";
    /// <summary>
    /// ServerFor derives ImapSecurity from this port: 993 gives "Tls", any other port "StartTls".
    /// </summary>
    public int ImapPort { get; set; }
    public string ImapSecurity { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    /// <summary>
    /// ServerFor derives SmtpSecurity from this port: 465 gives "Tls", any other port "StartTls".
    /// </summary>
    public int SmtpPort { get; set; }
    public string SmtpSecurity { get; set; } = "";
    public string Username { get; set; } = "";

    /// <summary>
    /// Left out of the JSON when there is none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; set; }
}

/// <summary>
/// One inbox's setting, in the shape the server sends.
/// </summary>
public sealed class OutOfOfficeSettingDto
{
    public string MailboxAddress { get; set; } = "";
    /// <summary>
    /// The server's record of how the setting was applied; SaveAsync overwrites the request's
    /// method from the account, not from this.
    /// </summary>
    public OutOfOfficeMethod Method { get; set; }
    public bool Enabled { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public string? TimeZone { get; set; }
    public OutOfOfficeAudience Audience { get; set; }
    public string InternalMessage { get; set; } = "";
    public string ExternalMessage { get; set; } = "";
    /// <summary>
    /// The bar warns for LostPermission, NeedsPassword and OverLimit, and shows On or Scheduled as
    /// settled, but only when Enabled is also true.
    /// </summary>
    public OutOfOfficeStatus Status { get; set; }
    /// <summary>
    /// Shown in the bar for statuses without their own sentence; when null the bar falls back to a
    /// fixed sentence.
    /// </summary>
    public string? StatusDetail { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
    public int RepliesThisPeriod { get; set; }
    public bool HasPassword { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }

    /// <summary>
    /// The mail server details, when there are any.
    /// </summary>
    public OutOfOfficeServerDto? Server { get; set; }
}

/// <summary>
/// The server's answer: every inbox this team has.
/// </summary>
public sealed class OutOfOfficeListDto
{
    /// <summary>
    /// Separate from a not-supported answer: the server can answer and still report the feature
    /// unavailable, which keeps CanUse false.
    /// </summary>
    public bool Available { get; set; }
    public List<OutOfOfficeSettingDto> Items { get; set; } = new();
}

/// <summary>
/// Enabling needs the on-device consent and the password; turning off needs neither, so a Gmail
/// account — which has no password — can still always be turned off from here.
/// </summary>
public sealed class OutOfOfficeSaveRequest
{
    /// <summary>
    /// True requires Consent and, for the server method, a Server with a password; false sends
    /// neither.
    /// </summary>
    public bool Enabled { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public string? TimeZone { get; set; }
    public OutOfOfficeAudience Audience { get; set; }
    public string InternalMessage { get; set; } = "";
    public string ExternalMessage { get; set; } = "";
    public OutOfOfficeMethod Method { get; set; }
    /// <summary>
    /// Only turning on passes true here; TurnOffAsync sends false.
    /// </summary>
    public bool Consent { get; set; }

    /// <summary>
    /// Left null for Gmail and when turning the setting off.
    /// </summary>
    public OutOfOfficeServerDto? Server { get; set; }
}
