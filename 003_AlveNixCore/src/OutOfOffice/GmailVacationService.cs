/*
 * Sends out-of-office settings to two places: straight to Gmail's vacation setting through the
 * Google API client, and to a portal REST route under /portal/api/v1/me/out-of-office that lists,
 * saves and deletes settings per mailbox. Both paths return failures as a user-facing message
 * instead of throwing. The one exception is cancellation requested through the caller's token,
 * which is rethrown. The portal client reports through OutOfOfficeResult. It sets NotSupported
 * when no base URL is set or the server answers 404. Otherwise it gives either the parsed value or
 * an error text, taken from the server's JSON or built from the status code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services.Gmail;
using AlveNix.Core.AppData;

namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// Keeps only the auth service and logger, and asks the auth service for a Gmail client for the
/// given account on each ApplyAsync call, so one instance can serve several accounts.
/// </summary>
public class GmailVacationService
{
    private readonly GmailAuthService _auth;
    private readonly ILoggerService _logger;

    public GmailVacationService(GmailAuthService auth, ILoggerService logger)
    {
        _auth = auth;
        _logger = logger;
    }

    /// Turn Gmail's own out-of-office on or off. While it's on, Google
    /// sends the replies on its server, even when this machine is off.
    /// Returns null on success.
    ///
    /// A refusal means the approval to use the setting is missing from the
    /// account, which is fixed by removing the account and adding it again.
    public async Task<string?> ApplyAsync(
        EmailAccount account,
        bool enabled,
        DateTimeOffset? startsAt,
        DateTimeOffset? endsAt,
        string message,
        bool companyOnly,
        CancellationToken ct = default)
    {
        try
        {
            var service = await _auth.GetAuthenticatedServiceAsync(account);
            // Times go out as Unix epoch milliseconds, and a null start or end leaves that bound
            // unset; for example, startsAt set with endsAt null means replies begin then with no
            // end. The subject is fixed and the body is sent as plain text only.
            await service.Users.Settings
                .UpdateVacation(new()
                {
                    EnableAutoReply = enabled,
                    ResponseSubject = "Automatic reply",
                    ResponseBodyPlainText = message,
                    RestrictToDomain = companyOnly,
                    StartTime = startsAt?.ToUnixTimeMilliseconds(),
                    EndTime = endsAt?.ToUnixTimeMilliseconds(),
                }, "me")
                .ExecuteAsync(ct);

            return null;
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            _logger.LogWarning("Out of office: Gmail refused the vacation setting (permission missing)");
            return "Google has not given TelnoTor permission to set your Gmail automatic reply. " +
                   "Remove this account and add it again, then try once more.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's own token fired; a cancellation from elsewhere, such
            // as an HTTP timeout, falls to the general handler and comes back as an error string.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so message text and account details don't
            // reach the log.
            _logger.LogWarning("Out of office: Gmail vacation update failed (" + ex.GetType().Name + ")");
            return UserFacingError.Explain(ex, "Gmail's automatic reply could not be changed");
        }
    }
}

/// <summary>
/// Every method checks IsConfigured first and maps a 404 to NotSupported, so callers can tell a
/// server without this route apart from one that failed.
/// </summary>
public class OutOfOfficeApiClient
{
    private readonly HttpClient _http;
    private readonly ILoggerService _logger;

    // Looked up at call time, so changing the server needs no restart.
    private readonly Func<string> _baseUrl;

    /// <summary>
    /// The app's instance: the Portal from ApiEndpoints, with the user's access token on each call.
    /// </summary>
    public OutOfOfficeApiClient(ILoggerService logger, Auth.IAccessTokenProvider? tokenProvider = null)
        : this(logger,
               new HttpClient(tokenProvider is null ? new HttpClientHandler() : new Auth.BearerTokenHandler(tokenProvider))
               { Timeout = TimeSpan.FromSeconds(30) },
               () => ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>
    /// Shared by the public constructor and ForTests; all three members stay fixed for the object's
    /// lifetime.
    /// </summary>
    private OutOfOfficeApiClient(ILoggerService logger, HttpClient http, Func<string> baseUrl)
    {
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// The injected handler and fixed base URL replace the real ones; no timeout is set, so
    /// HttpClient's default applies, and no bearer handler is added.
    /// </summary>
    public static OutOfOfficeApiClient ForTests(
        ILoggerService logger,
        HttpMessageHandler handler,
        string baseUrl)
        => new(logger, new HttpClient(handler), () => baseUrl);

    /// <summary>
    /// Trailing slashes are trimmed so route building never doubles them: a base ending in "/"
    /// loses it before "/portal/api/v1/..." is appended.
    /// </summary>
    private string BaseUrl => _baseUrl().TrimEnd('/');

    /// <summary>
    /// Evaluated on every call, so an empty base URL, or one made only of slashes, makes each
    /// method return NotSupported without touching the network.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(BaseUrl);

    private string Route => BaseUrl + "/portal/api/v1/me/out-of-office";

    private string For(string mailbox)
        => Route + "/" + Uri.EscapeDataString(mailbox.Trim().ToLowerInvariant());

    public async Task<OutOfOfficeResult<OutOfOfficeListDto>> GetAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return new(null, NotSupported: true, null);
        try
        {
            using var resp = await _http.GetAsync(Route, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new(null, NotSupported: true, null);

            var body = await resp.Content.ReadAsStringAsync(ct);
            // Non-success bodies go through ErrorFrom. Success bodies are deserialized with the
            // shared options, and a body of JSON null yields a null Value while Ok is still true.
            if (!resp.IsSuccessStatusCode) return new(null, NotSupported: false, ErrorFrom(body, resp.StatusCode));
            return new(
                JsonSerializer.Deserialize<OutOfOfficeListDto>(body, Json),
                NotSupported: false, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Lands here for network errors, HTTP timeouts and a success body that fails to
            // deserialize; all of them produce the same reach message.
            _logger.LogWarning("Out of office: list failed (" + ex.GetType().Name + ")");
            return new(null, NotSupported: false, "Couldn't reach TelnoTor. Check the connection and try again.");
        }
    }

    public async Task<OutOfOfficeResult<OutOfOfficeSettingDto>> SaveAsync(
        string mailbox, OutOfOfficeSaveRequest request, CancellationToken ct = default)
    {
        if (!IsConfigured) return new(null, NotSupported: true, null);
        try
        {
            // Serialized with the same Json options, so request property names go out in camelCase
            // and enums as their names.
            using var resp = await _http.PutAsJsonAsync(For(mailbox), request, Json, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new(null, NotSupported: true, null);

            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return new(null, NotSupported: false, ErrorFrom(body, resp.StatusCode));
            return new(
                JsonSerializer.Deserialize<OutOfOfficeSettingDto>(body, Json),
                NotSupported: false, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Out of office: save failed (" + ex.GetType().Name + ")");
            return new(null, NotSupported: false, "Couldn't reach TelnoTor, so out of office was not saved. Check the connection and try again.");
        }
    }

    public async Task<OutOfOfficeResult<bool>> DeleteAsync(string mailbox, CancellationToken ct = default)
    {
        // Value is true only after a success status; false accompanies NotSupported and errors
        // alike.
        if (!IsConfigured) return new(false, NotSupported: true, null);
        try
        {
            using var resp = await _http.DeleteAsync(For(mailbox), ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new(false, NotSupported: true, null);

            // The body is read only on failure, since the success path returns no content.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                return new(false, NotSupported: false, ErrorFrom(body, resp.StatusCode));
            }
            return new(true, NotSupported: false, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Out of office: delete failed (" + ex.GetType().Name + ")");
            return new(false, NotSupported: false, "Couldn't reach TelnoTor. Check the connection and try again.");
        }
    }

    /// The server's own translator produces exactly what the user must be
    /// shown, so it's used verbatim; the switch only covers the responses
    /// the server couldn't have produced (an error page, a proxy cutting in).
    private static string ErrorFrom(string body, HttpStatusCode status)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a non-blank string under a top-level "error" key counts. For example,
            // {"error":"Mailbox not found"} returns that text, while {"error":42}, an array, or an
            // empty body fall through to the status switch.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var code) &&
                code.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(code.GetString()))
            {
                return code.GetString()!;
            }
        }
        catch (JsonException)
        {
            // Not JSON at all; fall through to the status translation.
        }

        // For example, a 502 with an HTML page from a proxy yields the default text with "(502)"
        // in it.
        return status switch
        {
            HttpStatusCode.Unauthorized => "You are signed out of TelnoTor. Sign in again and retry.",
            HttpStatusCode.Forbidden => "Out of office is not available for your company right now.",
            _ => $"TelnoTor could not save out of office ({(int)status}). Try again in a minute.",
        };
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the enum converter reads and
    /// writes enums by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
