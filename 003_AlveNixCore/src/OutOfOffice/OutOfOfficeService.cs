using System.Text.Json;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.Auth;
using AlveNix.Core.enums;
using AlveNix.Core.Models;

namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// Every inbox's setting, as the server last reported it, and the one place where settings are
/// turned on, off or tried again.
/// </summary>
public class OutOfOfficeService
{
    /// <summary>
    /// How often this pulls the team's settings again while the app is not in the background.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

    private readonly OutOfOfficeApiClient _api;
    private readonly AccountManagerService _accounts;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;
    private readonly GmailVacationService? _gmail;

    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Timer? _timer;
    private List<OutOfOfficeSettingDto> _items = new();

    public OutOfOfficeService(
        OutOfOfficeApiClient api,
        AccountManagerService accounts,
        IdentitySession identity,
        ILoggerService logger,
        GmailVacationService? gmail = null)
    {
        _api = api;
        _accounts = accounts;
        _identity = identity;
        _logger = logger;
        _gmail = gmail;
    }

    /// <summary>
    /// On once a response has come back — whether or not the team has any rows.
    /// </summary>
    public bool IsSupported { get; private set; }

    /// <summary>
    /// Whether the server says the feature is available to this team.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public bool CanUse => IsSupported && IsAvailable;

    public IReadOnlyList<OutOfOfficeSettingDto> Items => _items;

    /// <summary>
    /// Raised on whichever thread changed the settings or their availability.
    /// </summary>
    public event Action? Changed;

    public void Start()
    {
        _timer ??= new Timer(_ =>
        {
            // The timer thread skips the pull while in the background; a pull already running
            // makes RefreshAsync return at once, so ticks never queue up.
            if (!AppActivity.IsInBackground) _ = RefreshAsync();
        }, null, TimeSpan.FromSeconds(3), RefreshInterval);
    }

    /// <summary>
    /// Only the argument is trimmed; MailboxAddress is compared as stored, ignoring case.
    /// </summary>
    public OutOfOfficeSettingDto? For(string mailbox) => _items.FirstOrDefault(i =>
        string.Equals(i.MailboxAddress, mailbox?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fetches the server's answer for every inbox this team has. Does nothing while signed out
    /// or while another refresh is running.
    /// </summary>
    public async Task<string?> RefreshAsync(CancellationToken ct = default)
    {
        if (!_identity.IsSignedIn) return null;
        // A zero timeout makes a second caller return null at once instead of waiting, so a
        // returned null does not prove fresh data.
        if (!await _refreshGate.WaitAsync(0, ct)) return null;
        try
        {
            var result = await _api.GetAsync(ct);
            // The server not knowing the feature clears every row so the bar hides, and is not
            // reported as an error.
            if (result.NotSupported)
            {
                IsSupported = false;
                IsAvailable = false;
                _items = new List<OutOfOfficeSettingDto>();
                Changed?.Invoke();
                return null;
            }
            // On error the previous rows and flags stay as they were.
            if (result.Error is not null) return result.Error;

            IsSupported = true;
            // Non-null is assumed once there is neither an error nor a not-supported answer.
            IsAvailable = result.Value!.Available;
            _items = result.Value.Items;
            Changed?.Invoke();
            return null;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// A Gmail account signed in with Google uses Gmail's own automatic reply. Everything else goes
    /// through the server.
    /// </summary>
    public static OutOfOfficeMethod MethodFor(EmailAccount account) =>
        account.AccountType == EmailAccountType.Gmail && !string.IsNullOrEmpty(account.GmailRefreshToken)
            ? OutOfOfficeMethod.Gmail
            : OutOfOfficeMethod.Responder;

    /// <summary>
    /// The mail server details of <paramref name="account"/>, for the server.
    /// </summary>
    public static OutOfOfficeServerDto ServerFor(EmailAccount account, bool withPassword) => new()
    {
        ImapHost = account.ImapServer,
        ImapPort = account.ImapPort,
        ImapSecurity = account.ImapPort == MailTransportSecurity.ImapsPort ? "Tls" : "StartTls",
        SmtpHost = account.SmtpServer,
        SmtpPort = account.SmtpPort,
        SmtpSecurity = account.SmtpPort == MailTransportSecurity.SmtpsPort ? "Tls" : "StartTls",
        Username = account.EmailAddress,
        Password = withPassword ? StoredPasswordOf(account) : null,
    };

    /// <summary>
    /// The password this account already has on this device, or null when there is none.
    /// </summary>
    public static string? StoredPasswordOf(EmailAccount account)
    {
        // A plain password wins over the encrypted one; an empty decryption counts as no password.
        if (!string.IsNullOrEmpty(account.Password)) return account.Password;
        if (string.IsNullOrEmpty(account.EncryptedPassword)) return null;
        var decrypted = SecureCredentialHelper.DecryptPassword(account.EncryptedPassword);
        return string.IsNullOrEmpty(decrypted) ? null : decrypted;
    }

    /// <summary>
    /// Applies <paramref name="request"/> through the method the account takes. Gmail is applied
    /// first, on the device: if it were applied after and failed, the mailbox would keep replying
    /// while TelnoTor said it had stopped.
    /// </summary>
    public async Task<string?> SaveAsync(EmailAccount account, OutOfOfficeSaveRequest request, CancellationToken ct = default)
    {
        // The account decides the method, so a stale Method on the saved row or request is
        // ignored.
        request.Method = MethodFor(account);

        if (request.Method == OutOfOfficeMethod.Gmail)
        {
            if (_gmail is null) return "Gmail's automatic reply can't be set from this device.";

            var error = await _gmail.ApplyAsync(
                account, request.Enabled, request.StartsAt, request.EndsAt, request.ExternalMessage,
                request.Audience == OutOfOfficeAudience.CompanyOnly, ct);
            // Returning here leaves the server untouched, so it never records a change that Gmail
            // refused.
            if (error is not null) return error;

            // Gmail needs no server details; the password never leaves the device for it.
            request.Server = null;
        }
        else if (request.Enabled)
        {
            // Checked only when turning on, so a Microsoft account can still be turned off.
            if (MicrosoftMailAuth.IsMicrosoftOAuth(account))
            {
                return "For a Microsoft account, set automatic replies in Outlook for now: Outlook "
                    + "on the web → Settings → Mail → Automatic replies.";
            }
            if (StoredPasswordOf(account) is null)
            {
                return "This account has no saved password on this device, so TelnoTor can't reply " +
                       "for it. Remove the account and add it again.";
            }
            request.Server = ServerFor(account, withPassword: true);
        }
        else
        {
            request.Server = null;
        }

        // The server is told even for Gmail, so the bar and other devices see the change.
        var saved = await _api.SaveAsync(account.EmailAddress, request, ct);
        if (saved.NotSupported)
        {
            // Only IsSupported drops here; rows stay until the next refresh clears them.
            IsSupported = false;
            Changed?.Invoke();
            return "Out of office isn't available on your company's TelnoTor yet.";
        }
        if (saved.Error is not null) return saved.Error;

        Upsert(saved.Value!);
        _logger.LogInformation($"Out of office saved: enabled={request.Enabled}, method={request.Method}");
        return null;
    }

    /// <summary>
    /// Turns one inbox's setting off — a Gmail one too, which is why
    /// turning off never asks for a password.
    /// </summary>
    public async Task<string?> TurnOffAsync(string mailbox, CancellationToken ct = default)
    {
        var setting = For(mailbox);
        var account = AccountFor(mailbox);
        // Nothing to turn off is not an error, so null comes back and no dialog shows.
        if (setting is null || account is null) return null;
        return await SaveAsync(account, RequestFrom(setting, enabled: false, consent: false), ct);
    }

    /// <summary>
    /// Tries again with the password this account has on this device — the way out of
    /// <see cref="OutOfOfficeStatus.NeedsPassword"/>.
    /// </summary>
    public async Task<string?> FixAsync(string mailbox, CancellationToken ct = default)
    {
        var setting = For(mailbox);
        var account = AccountFor(mailbox);
        // Unlike turning off, a missing row or account is reported, since the user asked for a
        // retry.
        if (setting is null || account is null) return "That account is no longer on this device.";
        return await SaveAsync(account, RequestFrom(setting, enabled: true, consent: true), ct);
    }

    /// <summary>
    /// The account is gone: so is its setting, however it was applied.
    /// </summary>
    public async Task RemoveForAccountAsync(EmailAccount account, CancellationToken ct = default)
    {
        if (For(account.EmailAddress) is null) return;

        // Without a Gmail service here, Gmail's own reply is left as it is and only the server row
        // is removed.
        if (MethodFor(account) == OutOfOfficeMethod.Gmail && _gmail is not null)
        {
            // Gmail's error is ignored so the server row is deleted anyway.
            await _gmail.ApplyAsync(account, false, null, null, "", false, ct);
        }

        var deleted = await _api.DeleteAsync(account.EmailAddress, ct);
        // On failure the row stays in the list and shows again after the next refresh.
        if (deleted.Ok)
        {
            _items = _items.Where(i => !string.Equals(i.MailboxAddress, account.EmailAddress, StringComparison.OrdinalIgnoreCase)).ToList();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The same setting, as a request — for turning it off, or trying again.
    /// </summary>
    public static OutOfOfficeSaveRequest RequestFrom(OutOfOfficeSettingDto s, bool enabled, bool consent) => new()
    {
        Enabled = enabled,
        StartsAt = s.StartsAt,
        EndsAt = s.EndsAt,
        TimeZone = s.TimeZone,
        InternalMessage = s.InternalMessage,
        ExternalMessage = s.ExternalMessage,
        Audience = s.Audience,
        Method = s.Method,
        Consent = consent,
    };

    /// <summary>
    /// Both sides are trimmed and case is ignored, so stored addresses with stray spaces still
    /// match.
    /// </summary>
    private EmailAccount? AccountFor(string mailbox) => _accounts.Accounts
        .FirstOrDefault(a => string.Equals(a.EmailAddress?.Trim(), mailbox?.Trim(), StringComparison.OrdinalIgnoreCase));

    private void Upsert(OutOfOfficeSettingDto saved)
    {
        var rest = _items.Where(i => !string.Equals(i.MailboxAddress, saved.MailboxAddress, StringComparison.OrdinalIgnoreCase)).ToList();
        rest.Add(saved);
        // Sorted by address so the list order is stable; the comparison is the default culture
        // one, not ordinal.
        _items = rest.OrderBy(i => i.MailboxAddress).ToList();
        // A saved answer proves the server supports the feature, even if an earlier answer said it
        // didn't.
        IsSupported = true;
        Changed?.Invoke();
    }
}
