using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Services;

namespace AlveNix.Core.Rules;

/// <summary>One mailbox's rule set as the server sees it.</summary>
public sealed class ServerRuleSetDto
{
    [JsonPropertyName("mailboxAddress")]
    public string MailboxAddress { get; set; } = "";

    [JsonPropertyName("rules")]
    public List<MailRule> Rules { get; set; } = new();

    [JsonPropertyName("status")]
    public string Status { get; set; } = "On";

    [JsonPropertyName("statusDetail")]
    public string? StatusDetail { get; set; }

    [JsonPropertyName("lastCheckedAt")]
    public DateTimeOffset? LastCheckedAt { get; set; }
}

/// <summary>
/// Moves rule sets between this device and the portal.
/// </summary>
public class ServerRulesService
{
    private readonly HttpClient _http;
    private readonly ILoggerService _logger;
    private readonly Func<string> _baseUrl;
    private Timer? _timer;
    private List<ServerRuleSetDto> _items = new();

    /// <summary>How often the server's rule sets are fetched again.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private ServerRulesService(ILoggerService logger, HttpClient http, Func<string> baseUrl)
    {
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
    }

    public ServerRulesService(ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               () => ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>Standalone for tests.</summary>
    public static ServerRulesService ForTests(ILoggerService logger, HttpMessageHandler handler, string baseUrl)
    {
        return new ServerRulesService(logger, new HttpClient(handler), () => baseUrl);
    }

    /// <summary>A server that has no rules at all answers 404, and the editor shows rules as
    /// local-only rather than as saved.</summary>
    public bool IsAvailable { get; private set; }

    public IReadOnlyList<ServerRuleSetDto> Items => _items;

    public event Action? Changed;

    /// <summary>
    /// The delegate is read on every call, so a changed base address applies to the next request;
    /// an empty one turns off every request.
    /// </summary>
    private string? Route =>
        string.IsNullOrEmpty(_baseUrl()) ? null : _baseUrl().TrimEnd('/') + "/portal/api/v1/me/mail-rules";

    /// <summary>Starts the periodic refresh; calling it again does nothing.</summary>
    public void Start()
    {
        if (_timer != null)
        {
            return;
        }

        _timer = new Timer(
            state =>
            {
                // Ticks in the background are skipped, not queued; the next foreground tick
                // fetches again.
                if (AppActivity.IsInBackground)
                {
                    return;
                }
                _ = RefreshAsync();
            },
            null,
            dueTime: TimeSpan.FromSeconds(5),
            period: RefreshInterval);
    }

    /// <summary>The server's agreed rule set for one mailbox, or null when there is none.</summary>
    public ServerRuleSetDto? For(string mailbox)
    {
        // Compared ignoring case and with the lookup trimmed, to match the lowercased address that
        // SaveAsync sends.
        return _items.FirstOrDefault(i => string.Equals(i.MailboxAddress, mailbox?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether the server holds rules for this account. If it does, the desktop app must
    /// not run them too, or every message is moved twice.</summary>
    public bool RunsOnServer(EmailAccount account) => For(account.EmailAddress) != null;

    /// <summary>Only a plain password account can run on the server: Gmail and Microsoft mail have
    /// no server-side password to reuse, and an account without one has nothing to give up.</summary>
    public bool CanRunOnServer(EmailAccount account)
    {
        return IsAvailable
            && account.AccountType != enums.EmailAccountType.Gmail
            && !MicrosoftMailAuth.IsMicrosoftOAuth(account)
            && OutOfOfficeService.StoredPasswordOf(account) != null;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var url = Route;
        if (url == null)
        {
            return;
        }
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            // 404 means the portal has no rule feature, so the list is emptied and Changed fires;
            // every account then runs its rules locally again.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                IsAvailable = false;
                _items = new List<ServerRuleSetDto>();
                Changed?.Invoke();
                return;
            }
            // Other failures keep the last list and availability, so a passing outage does not
            // restart local runs that would act twice.
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Anything but a literal true, including a missing property, counts as unavailable.
            IsAvailable = doc.RootElement.TryGetProperty("available", out var avail)
                && avail.ValueKind == JsonValueKind.True;
            _items = doc.RootElement.TryGetProperty("items", out var items)
                ? JsonSerializer.Deserialize<List<ServerRuleSetDto>>(items.GetRawText(), Json) ?? new List<ServerRuleSetDto>()
                : new List<ServerRuleSetDto>();
            Changed?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Rules] server list failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Sends the account's current rule set — or, with <paramref name="consent"/> false and no rules,
    /// an empty set, which is how clearing rules or switching the checkbox off removes them from
    /// the server. There is no separate "delete" call.
    /// </summary>
    public async Task<string?> SaveAsync(EmailAccount account, IReadOnlyList<MailRule> rules, bool consent, CancellationToken ct = default)
    {
        var url = Route;
        if (url == null)
        {
            return "TelnoTor isn't reachable right now.";
        }

        object payload;
        // Only the empty set may go without consent, and it also sends imap null, asking the
        // server to drop the password.
        if (rules.Count == 0 && !consent)
        {
            payload = new { rules = Array.Empty<MailRule>(), serverRules = false, imap = (object?)null };
        }
        else
        {
            if (!consent)
            {
                return "Tick \"I agree\" so your rules can run while your apps are closed.";
            }
            var password = OutOfOfficeService.StoredPasswordOf(account);
            if (password == null)
            {
                return "This account has no saved password on this device. Remove the account and add it again.";
            }
            payload = new
            {
                rules,
                serverRules = true,
                imap = new
                {
                    host = account.ImapServer,
                    port = account.ImapPort,
                    security = account.ImapPort == MailTransportSecurity.ImapsPort ? "Tls" : "StartTls",
                    username = account.EmailAddress,
                    password,
                },
            };
        }

        try
        {
            // The address is trimmed, lowercased and escaped, so one mailbox always maps to one
            // path segment.
            using var resp = await _http.PutAsJsonAsync(url + "/" + Uri.EscapeDataString(account.EmailAddress.Trim().ToLowerInvariant()), payload, Json, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return "TelnoTor can't run rules on the server yet. They keep running on this device.";
            }
            if (!resp.IsSuccessStatusCode)
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { } msg)
                    {
                        return msg;
                    }
                }
                catch (JsonException)
                {
                    // not JSON — fall through to the generic message
                }
                return "TelnoTor couldn't save your rules. Try again in a minute.";
            }
            // Reloading after a good save updates RunsOnServer at once, so the local runner stops
            // without waiting for the 15-minute timer.
            await RefreshAsync(ct);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Rules] server save failed (" + ex.GetType().Name + ")");
            return "Couldn't reach TelnoTor, so your rules were saved on this device only. Try again when you're online.";
        }
    }

    /// <summary>One line for the editor, naming where the rules currently run.</summary>
    public string StatusFor(EmailAccount account)
    {
        var set = For(account.EmailAddress);
        if (set == null)
        {
            return CanRunOnServer(account)
                ? "Rules run on this device only, while the app is open."
                : "Rules run on this device, while the app is open.";
        }
        // Any status not listed, On included, is shown as running on the server.
        return set.Status switch
        {
            "NeedsPassword" =>
                "Rules stopped: your mail server did not accept the password. Save the rules again to send the current one.",
            "Error" =>
                "Rules on the server couldn't reach your mail server last time. They will try again.",
            _ => "Rules run on the TelnoTor server every minute — also when your apps are closed.",
        };
    }
}
