using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>
/// Keeps the signed-in tenant's company-wide email signature in memory and
/// applies it to outgoing mail.
///
/// The signature is <b>domain-gated</b>: it is only applied to mail sent from a
/// mailbox on the same domain as the signed-in identity. Anything else is left
/// untouched.
/// </summary>
public class CompanySignatureService
{
    /// <summary>15 minutes.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    private readonly HttpClient _http;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;
    private readonly Func<string> _baseUrl;
    private Timer _timer;

    public CompanySignatureService(IdentitySession identity, ILoggerService logger, Auth.IAccessTokenProvider? tokenProvider = null)
        : this(identity, logger, SignatureApiClient.CreateHttpClient(tokenProvider),
               () => AppData.ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>Test seam — points the service at a canned handler.</summary>
    public static CompanySignatureService ForTests(IdentitySession identity, ILoggerService logger,
                                                   HttpMessageHandler handler, string baseUrl)
        => new(identity, logger, new HttpClient(handler), () => baseUrl);

    private CompanySignatureService(IdentitySession identity, ILoggerService logger,
                                    HttpClient http, Func<string> baseUrl)
    {
        _identity = identity;
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>The signature currently held in memory — empty until the first fetch.</summary>
    public CompanySignature Current { get; private set; }

    /// <summary>Start the 15-minute refresh loop. Safe to call more than once.</summary>
    public void Start()
    {
        // The timer is created once and kept; first tick after 4 seconds, then every
        // RefreshInterval. Later calls leave the existing timer in place.
        _timer ??= new Timer(_ =>
        {
            // Ticks while the app is in the background are skipped, not queued; the refresh is
            // fire-and-forget, so its exceptions are handled inside RefreshAsync.
            if (!AppActivity.IsInBackground) _ = RefreshAsync();
        }, null, TimeSpan.FromSeconds(4), RefreshInterval);
    }

    /// <summary>
    /// Fetch the current tenant signature.
    ///
    /// Three outcomes, and they are not equivalent:
    ///   - 200   → adopt what the server returned
    ///   - 404   → disabled, empty signature
    ///   - any other failure → <b>keep what we have</b>.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // A trailing slash is trimmed so the path joins with exactly one slash; a null or empty
        // base URL means no fetch at all.
        var baseUrl = _baseUrl()?.TrimEnd('/');

        if (!_identity.IsSignedIn || string.IsNullOrEmpty(baseUrl))
            return;

        try
        {
            using var response = await _http.GetAsync(
                $"{baseUrl}/portal/api/v1/me/email-signature", ct);

            // 404 is the one failure that replaces the held signature: disabled, no HTML, personal
            // line allowed.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // No signature for this tenant: clear what we hold.
                Current = new CompanySignature(false, null, true);
                return;
            }

            // Any other non-success status returns without touching Current, so a server error
            // never wipes a working signature.
            if (!response.IsSuccessStatusCode)
                return;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Only a JSON true enables; a missing field, false, or a string "true" all count as
            // disabled.
            var enabled = root.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
            var html = root.TryGetProperty("html", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString() : null;
            // allowPersonalLine defaults to allowed; only an explicit JSON false forbids the
            // personal line.
            var allow = !(root.TryGetProperty("allowPersonalLine", out var a) && a.ValueKind == JsonValueKind.False);

            // Enabled with blank or missing HTML is stored as disabled, so Combine never emits an
            // empty company block.
            Current = new CompanySignature(enabled && !string.IsNullOrWhiteSpace(html), html, allow);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller propagates; a timeout or cancellation not from
            // ct falls through to the warning below.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and Current keeps its last value, which may still
            // be null before any success.
            _logger.LogWarning("Company signature: refresh failed (" + ex.GetType().Name
                               + "); keeping the last known one");
        }
    }

    /// <summary>
    /// Should the company signature go onto mail from this mailbox?
    /// Compares the domain of the send-from address with the signed-in identity's address.
    /// </summary>
    public bool AppliesTo(string mailbox) =>
        DomainOf(_identity.Email) is { } mine
        && DomainOf(mailbox) is { } theirs
        && string.Equals(mine, theirs, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Build the final signature body for a message being sent/saved as a draft.
    ///
    /// <paramref name="personal"/> is the user's own signature. When the company
    /// signature applies for this mailbox, the company block is returned, followed by
    /// <paramref name="personal"/> only if a personal line is allowed and it is not blank.
    /// When it does not apply, <paramref name="personal"/> is returned unchanged
    /// (empty for null).
    /// </summary>
    public string Combine(string mailbox, string personal)
    {
        var company = Current;
        // A null Current, a disabled signature, or a mailbox on another domain all fall back to
        // the personal signature.
        if (company is not { Enabled: true, Html: { } } || !AppliesTo(mailbox))
            return personal ?? string.Empty;

        // Example: company "<p>Acme</p>", personal "Ravi" gives "<p>Acme</p><br>Ravi"; a blank
        // personal gives the company block alone.
        return company.AllowPersonalLine && !string.IsNullOrWhiteSpace(personal)
            ? company.Html + "<br>" + personal
            : company.Html;
    }

    /// <summary>
    /// Everything after the last @, lower-cased. Null for anything that is not a
    /// plausible address — a missing mailbox must not be read as "matches".
    /// </summary>
    private static string DomainOf(string address)
    {
        // Null, empty or whitespace addresses have no domain, so AppliesTo is false for them.
        if (string.IsNullOrWhiteSpace(address)) return null;
        var at = address.LastIndexOf('@');
        return at > 0 && at < address.Length - 1
            ? address[(at + 1)..].Trim().ToLowerInvariant()
            : null;
    }
}
