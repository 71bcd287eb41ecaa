/*
 * Holds account connection details, service endpoints and user options as serialized to a settings
 * JSON file. Server and address setters trim input and turn null into the empty string. The
 * plaintext password and AI key are never written to JSON; two write-only properties accept them
 * from the old field names on read, while their encrypted forms are serialized.
 */
using AlveNix.Core.enums;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Models
{
    public class EmailSettings
    {
        private string _imapServer = string.Empty;
        private string _smtpServer = string.Empty;
        private string _emailAddress = string.Empty;

        public string ImapServer
        {
            get => _imapServer;
            // " imap.host " is stored as "imap.host"; null becomes the empty string.
            set => _imapServer = (value ?? string.Empty).Trim();
        }
        public int ImapPort { get; set; } = 993;
        public string SmtpServer
        {
            get => _smtpServer;
            set => _smtpServer = (value ?? string.Empty).Trim();
        }
        public int SmtpPort { get; set; } = 587;
        public string EmailAddress
        {
            get => _emailAddress;
            set => _emailAddress = (value ?? string.Empty).Trim();
        }
        // Backward compatibility: settings.json written by older builds holds a
        // plaintext "Password" field. Accept it here.
        [JsonPropertyName("Password")]
        public string LegacyPassword { set { if (!string.IsNullOrEmpty(value)) Password = value; } }

        [JsonIgnore]
        public string Password { get; set; } = string.Empty;
        [JsonIgnore]
        public string AiApiKey { get; set; } = string.Empty;

        [JsonPropertyName("AiApiKey")]
        public string LegacyAiApiKey { set { if (!string.IsNullOrEmpty(value)) AiApiKey = value; } }

        public string EncryptedPassword { get; set; } = string.Empty;
        public string EncryptedAiKey { get; set; } = string.Empty;

        public AiProviderType AiProvider { get; set; }
        public string AiEndpoint { get; set; } = string.Empty;
        public string AiModel { get; set; } = string.Empty;

        public string? OrganisationId { get; set; }
        public string? CountryCode { get; set; }

        public bool UseAiGateway { get; set; } = true;
        public string RnAiGatewayUrl { get; set; } = string.Empty;

        public bool UseMlEngineApi { get; set; } = true;
        public string MlEngineApiUrl { get; set; } = string.Empty;

        // Seconds the user has between clicking Send and the message actually leaving.
        public int UndoSendSeconds { get; set; } = 10;

        public bool UseDirectoryApi { get; set; } = true;
        public string DirectoryApiUrl { get; set; } = string.Empty;

        public string CalendarApiUrl { get; set; } = string.Empty;
    }
}
