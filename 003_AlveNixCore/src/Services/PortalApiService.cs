using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>
/// The Portal's registration and billing answers for the signed-in user.
///
/// Registration decides the access level (<see cref="IdentitySession.SetRegistrationStatus"/>).
/// A failed call never invents one: it returns null and says whether the Portal explicitly
/// refused (<see cref="LastRegistrationWasRefused"/>, the caller then goes read-only) or simply
/// could not be asked (the caller falls back to the level it recorded from a real answer).
/// </summary>
public class PortalApiService
{
    // The Portal paths this client calls, kept in one place.
    internal const string RegistrationPath = "/portal/api/v1/me/registration";
    internal const string BillingSummaryPath = "/portal/api/v1/me/billing-summary";

    private readonly HttpClient _http;
    private readonly ILoggerService _logger;
    private readonly Func<string> _baseUrl;

    public PortalApiService(ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(logger,
               // Bearer token when the app supplies a provider; without one the Portal answers
               // 401, which reads as a refusal — never as access.
               tokenProvider != null
                   ? new HttpClient(new BearerTokenHandler(tokenProvider)) { Timeout = TimeSpan.FromSeconds(30) }
                   : new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
               () => AppData.ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>Test seam — points the service at a handler and base URL of the test's choosing.</summary>
    public static PortalApiService ForTests(ILoggerService logger, HttpMessageHandler handler, string baseUrl)
        => new(logger, new HttpClient(handler), () => baseUrl);

    private PortalApiService(ILoggerService logger, HttpClient http, Func<string> baseUrl)
    {
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// True when the last registration call got an explicit refusal from the Portal (a 4xx other
    /// than 408/429). False after a success, a transport failure, a timeout or a 5xx.
    /// </summary>
    public bool LastRegistrationWasRefused { get; private set; }

    /// <summary>The HTTP status of the last registration call; null when no response arrived.</summary>
    public int? LastRegistrationHttpStatus { get; private set; }

    /// <summary>
    /// The signed-in user's registration. Null when there is no answer: see
    /// <see cref="LastRegistrationWasRefused"/> for whether the Portal refused.
    /// </summary>
    public async Task<PortalRegistrationStatus?> GetRegistrationStatusAsync(CancellationToken ct = default)
    {
        LastRegistrationWasRefused = false;
        LastRegistrationHttpStatus = null;

        var baseUrl = (_baseUrl() ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            _logger.LogWarning("[Portal] registration not checked: no Portal URL configured");
            return null;
        }

        try
        {
            using var resp = await _http.GetAsync(baseUrl + RegistrationPath, ct);
            var status = (int)resp.StatusCode;
            LastRegistrationHttpStatus = status;

            if (!resp.IsSuccessStatusCode)
            {
                // The Portal said no (401 signed out, 402/403 not allowed, 404 unknown user):
                // an explicit refusal. Timeouts, throttling and server errors are only "no answer".
                LastRegistrationWasRefused = status is >= 400 and < 500 and not 408 and not 429;
                _logger.LogWarning($"[Portal] registration HTTP {status}{(LastRegistrationWasRefused ? " (refused)" : "")}");
                return null;
            }

            try
            {
                var result = await resp.Content.ReadFromJsonAsync<PortalRegistrationStatus>(Json, ct);
                if (result == null) _logger.LogWarning("[Portal] registration answer was empty");
                return result;
            }
            catch (JsonException ex)
            {
                // Unreadable is not an answer either way; the caller treats it as unreachable.
                _logger.LogWarning("[Portal] registration answer unreadable: " + ex.Message);
                return null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Portal] registration check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The tenant's billing summary for the Plan panel (see <see cref="BillingSummaryFormatter"/>).
    /// Null when it can't be had — not configured, refused, unreachable or unreadable.
    /// </summary>
    public async Task<PortalBillingSummary?> GetBillingSummaryAsync(CancellationToken ct = default)
    {
        var baseUrl = (_baseUrl() ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0) return null;

        try
        {
            using var resp = await _http.GetAsync(baseUrl + BillingSummaryPath, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning($"[Portal] billing summary HTTP {(int)resp.StatusCode}");
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<PortalBillingSummary>(Json, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Portal] billing summary failed: " + ex.Message);
            return null;
        }
    }
}
