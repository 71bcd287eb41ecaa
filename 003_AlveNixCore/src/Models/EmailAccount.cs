using System.ComponentModel;
using System.Text.Json.Serialization;
using AlveNix.Core.enums;

namespace AlveNix.Core.Models;

public class EmailAccount : INotifyPropertyChanged
{
    /// <summary>
    /// Exact domain matches only, ignoring case; a subdomain such as "mail.gmail.com" does not
    /// match.
    /// </summary>
    private static readonly HashSet<string> GmailDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com",
        "googlemail.com",
    };

    private static readonly HashSet<string> Office365Domains = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlook.com",
        "hotmail.com",
        "live.com",
        "msn.com",
    };

    private string _emailAddress = string.Empty;
    private string _imapServer = string.Empty;
    private string _smtpServer = string.Empty;
    private bool _isDefault;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string EmailAddress
    {
        get => _emailAddress;
        // Trimmed on every set, and null becomes empty, so domain detection and the avatar letter
        // never see stray spaces.
        set => _emailAddress = value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Request password → encryption → PasswordCredential.Password → IMAP AuthenticateAsync
    /// EncryptedPassword from DB is decrypted and stored in Password  in runtime for IMAP use. We are just store the encrypted password into DB
    ///  when Password DTO is set.
    /// When requesting password, it is decrypted from  EncryptedPassword property. We are not storing the decrypted in DB.
    /// </summary>
    [JsonIgnore]
    public string Password { get; set; } = string.Empty;

    [JsonIgnore]
    public string AiApiKey { get; set; } = string.Empty;

    public string ImapServer
    {
        get => _imapServer;
        set => _imapServer = value?.Trim() ?? string.Empty;
    }

    public int ImapPort { get; set; }

    public string SmtpServer
    {
        get => _smtpServer;
        set => _smtpServer = value?.Trim() ?? string.Empty;
    }

    public int SmtpPort { get; set; }

    public AiProviderType AiProvider { get; set; }

    public string AiEndpoint { get; set; } = string.Empty;

    public string AiModel { get; set; } = string.Empty;

    /// <summary>
    /// Upper-cases the first character; an empty address shows "?".
    /// </summary>
    public string AvatarLetter =>
        string.IsNullOrEmpty(EmailAddress) ? "?" : EmailAddress[0].ToString().ToUpper();

    public string ColorHex { get; set; } = "#1A73E8";

    private string _exportStatus = string.Empty;

    /// <summary>
    /// Live status shown under this account while its mail is being brought to the
    /// computer — "Counting messages…", then progress — and empty when nothing is
    /// happening. The sidebar and the account's own folders both show it, so this is
    /// what makes the transfer something you can see rather than something to guess at.
    /// </summary>
    [JsonIgnore]
    public string ExportStatus
    {
        get => _exportStatus;
        set
        {
            // Equal values raise nothing; a change also notifies IsExporting, which is derived
            // from this text.
            if (_exportStatus == value) return;
            _exportStatus = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExportStatus)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExporting)));
        }
    }

    /// <summary>True while this account's mail is being brought to the computer.</summary>
    [JsonIgnore]
    public bool IsExporting => _exportStatus.Length > 0;

    public string EncryptedPassword { get; set; } = string.Empty;

    public string EncryptedAiKey { get; set; } = string.Empty;

    public string ComposeLanguageCode { get; set; } = "auto";

    public bool UseAiGateway { get; set; } = true;
    public string RnAiGatewayUrl { get; set; } = string.Empty;
    public bool UseMlEngineApi { get; set; } = true;
    public string MlEngineApiUrl { get; set; } = string.Empty;
    public bool UseDirectoryApi { get; set; } = true;
    public string DirectoryApiUrl { get; set; } = string.Empty;

    public string CalendarApiUrl { get; set; } = string.Empty;

    [JsonIgnore]
    public string GmailRefreshToken { get; set; } = string.Empty;

    public string EncryptedGmailRefreshToken { get; set; } = string.Empty;

    [JsonIgnore]
    public string MicrosoftRefreshToken { get; set; } = string.Empty;

    public string EncryptedMicrosoftRefreshToken { get; set; } = string.Empty;

    public bool AllowUnencryptedImap { get; set; }

    public bool AllowUnencryptedSmtp { get; set; }

    public bool IsDefault
    {
        get => _isDefault;
        set
        {
            if (_isDefault == value)
            {
                return;
            }

            _isDefault = value;
            PropertyChanged?.Invoke(this, new(nameof(IsDefault)));
        }
    }

    /// <summary>
    /// Kind of account. Stored on the EmailAccount record so the right sync path
    /// (IMAP vs Gmail API) can be chosen.
    /// </summary>
    public EmailAccountType AccountType { get; set; } = EmailAccountType.Generic;

    /// <summary>
    /// Shared mailbox id (Mongo). Null for normal personal accounts.
    /// </summary>
    public string? SharedMailboxId { get; set; }

    /// <summary>
    /// Mongo document version for conflict-safe updates (D3.3).
    /// </summary>
    public int SharedMailboxVersion { get; set; }

    [JsonIgnore]
    public bool IsSharedMailbox => !string.IsNullOrEmpty(SharedMailboxId);

    [JsonIgnore]
    public bool IsPersonalAccount => !IsSharedMailbox;

    /// <summary>
    /// Legacy alias: older accounts.json files stored the Gmail token under
    /// "GmailRefreshToken". Accept it so existing users do not have to sign back in.
    /// </summary>
    [JsonPropertyName("GmailRefreshToken")]
    public string LegacyGmailRefreshToken
    {
        // Write-only: JSON reading fills it, and an empty value leaves a token already set
        // untouched.
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                GmailRefreshToken = value;
            }
        }
    }

    /// <summary>
    /// Leaves AccountType as it was when the address is empty or has nothing after '@'.
    /// </summary>
    public void AutoDetectAccountType()
    {
        if (string.IsNullOrEmpty(EmailAddress))
        {
            return;
        }

        var atIndex = EmailAddress.IndexOf('@');
        if (atIndex < 0 || atIndex >= EmailAddress.Length - 1)
        {
            return;
        }

        // Everything after the first '@' is the domain; an address with a second '@' will not
        // match either list and becomes Generic.
        var domain = EmailAddress.Substring(atIndex + 1).Trim();

        if (GmailDomains.Contains(domain))
        {
            AccountType = EmailAccountType.Gmail;
        }
        else if (Office365Domains.Contains(domain))
        {
            AccountType = EmailAccountType.Office365;
        }
        else
        {
            // Any other domain resets a previously detected type to Generic.
            AccountType = EmailAccountType.Generic;
        }
    }

}
