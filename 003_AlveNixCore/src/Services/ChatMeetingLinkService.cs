using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>
/// Makes an online meeting room on the company's chat for a calendar event and hands back its
/// join link, which the event editor puts into the event's location and the invitation.
/// </summary>
public class ChatMeetingLinkService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;
    private readonly Func<string?> _baseUrl;

    public ChatMeetingLinkService(IdentitySession identity, ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(identity, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               () => ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>Test seam — points the service at a canned handler.</summary>
    public static ChatMeetingLinkService ForTests(IdentitySession identity, ILoggerService logger,
                                                  HttpMessageHandler handler, string baseUrl)
        => new(identity, logger, new HttpClient(handler), () => baseUrl);

    private ChatMeetingLinkService(IdentitySession identity, ILoggerService logger, HttpClient http, Func<string?> baseUrl)
    {
        _identity = identity;
        _logger = logger;
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(20);
        _baseUrl = baseUrl;
    }

    private string? Route
    {
        get
        {
            var url = (_baseUrl() ?? string.Empty).TrimEnd('/');
            return url.Length == 0 ? null : url + "/portal/api/v1/me/meeting-links";
        }
    }

    /// <summary>Whether a link can be asked for: a server is configured and someone is signed in.</summary>
    public bool IsAvailable => Route is not null && _identity.IsSignedIn;

    /// <summary>
    /// Makes a meeting room for the event and returns its join link, with an error sentence
    /// instead when none could be made (the event can still be saved without one).
    /// </summary>
    public async Task<(string? Url, string? Error)> CreateLinkAsync(
        string title, DateTime startUtc, DateTime endUtc, IEnumerable<string>? attendees = null,
        CancellationToken ct = default)
    {
        var route = Route;
        if (route is null || !_identity.IsSignedIn)
            return (null, "Meeting links aren't available for this sign-in.");

        try
        {
            using var resp = await _http.PostAsJsonAsync(route, new
            {
                title = string.IsNullOrWhiteSpace(title) ? "Meeting" : title.Trim(),
                startsAt = DateTime.SpecifyKind(startUtc.Kind == DateTimeKind.Local ? startUtc.ToUniversalTime() : startUtc, DateTimeKind.Utc),
                endsAt = DateTime.SpecifyKind(endUtc.Kind == DateTimeKind.Local ? endUtc.ToUniversalTime() : endUtc, DateTimeKind.Utc),
                attendees = (attendees ?? Enumerable.Empty<string>())
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Select(a => a.Trim().ToLowerInvariant())
                    .Distinct()
                    .ToList(),
            }, Json, ct);

            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return (null, "Your company's TelnoTor doesn't make meeting links yet.");
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning($"[MeetingLink] HTTP {(int)resp.StatusCode}");
                return (null, ErrorOf(body) ?? $"The meeting link couldn't be made ({(int)resp.StatusCode}).");
            }

            using var doc = JsonDocument.Parse(body);
            var url = doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString()
                : null;
            // Only a web address is accepted, since it goes into invitations as a link.
            return Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
                   (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
                ? (url, null)
                : (null, "The server returned no usable meeting link.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[MeetingLink] failed ({ex.GetType().Name})");
            return (null, "Couldn't reach TelnoTor to make a meeting link. Check the connection and try again.");
        }
    }

    private static string? ErrorOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String &&
                   !string.IsNullOrWhiteSpace(e.GetString())
                ? e.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
