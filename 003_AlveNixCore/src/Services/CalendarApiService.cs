using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models.Calendar;

namespace AlveNix.Core.Services;

/// <summary>
/// The company calendar API (<see cref="ApiEndpoints.CalendarApiUrl"/>): events, attendee answers,
/// meeting rooms and free/busy.
///
/// Reading never needs more than a sign-in. Creating, changing and deleting events is the same
/// entitlement as sending mail, so those calls stop at <see cref="IdentitySession.CanCreateCalendarEvent"/>
/// before anything is sent.
/// </summary>
public class CalendarApiService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;
    private readonly Func<string?> _baseUrl;

    public CalendarApiService(IdentitySession identity, ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(identity, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               () => ApiEndpoints.CalendarApiUrl)
    {
    }

    /// <summary>Test seam — points the service at a canned handler.</summary>
    public static CalendarApiService ForTests(IdentitySession identity, ILoggerService logger,
                                              HttpMessageHandler handler, string baseUrl)
        => new(identity, logger, new HttpClient(handler), () => baseUrl);

    private CalendarApiService(IdentitySession identity, ILoggerService logger, HttpClient http, Func<string?> baseUrl)
    {
        _identity = identity;
        _logger = logger;
        _http = http;
        // Bounded so a stuck calendar never strands the page or the briefing.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _baseUrl = baseUrl;
    }

    /// <summary>False while no calendar address is configured; every call then does nothing.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_baseUrl());

    // ---- paths: every route of the calendar API, in one place ---------------------------------

    private string Root => (_baseUrl() ?? string.Empty).TrimEnd('/') + "/api/calendar";
    private string Events => Root + "/events";
    private string Event(long id) => $"{Events}/{id}";
    private string Responses(long id) => $"{Event(id)}/responses";
    private string Response(long id, string email) => $"{Responses(id)}/{Uri.EscapeDataString(email.Trim().ToLowerInvariant())}";
    private string Rooms => Root + "/rooms";
    private string RoomsBusy => Rooms + "/busy";
    private string FreeBusy => Root + "/free-busy";

    private static string Utc(DateTime t) => Uri.EscapeDataString(
        (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToString("o"));

    // ---- events ---------------------------------------------------------------------------------

    /// <summary>
    /// Events of <paramref name="userId"/> (organised or attended) overlapping the UTC range. Not
    /// configured gives an empty list; a failed request throws, so callers can tell "no events"
    /// from "calendar unavailable".
    /// </summary>
    public async Task<List<CalendarEventDto>> GetEventsAsync(
        string userId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        if (!IsConfigured) return new List<CalendarEventDto>();

        var url = $"{Events}?userId={Uri.EscapeDataString(userId)}&from={Utc(fromUtc)}&to={Utc(toUtc)}";
        using var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<CalendarEventDto>>(Json, ct) ?? new List<CalendarEventDto>();
    }

    /// <summary>
    /// Creates the event and returns it as stored, with its server id.
    /// </summary>
    /// <exception cref="CalendarRefusedException">No entitlement, or the server refused the event.</exception>
    public async Task<CalendarEventDto> CreateEventAsync(CalendarEventDto evt, CancellationToken ct = default)
    {
        EnsureMayChange();
        using var resp = await _http.PostAsJsonAsync(Events, evt, Json, ct);
        return await ReadSavedAsync(resp, "create", ct);
    }

    /// <summary>
    /// Replaces the stored event with <paramref name="evt"/> (matched by its id) and returns it as
    /// stored.
    /// </summary>
    /// <exception cref="CalendarRefusedException">No entitlement, or the server refused the change.</exception>
    public async Task<CalendarEventDto> UpdateEventAsync(CalendarEventDto evt, CancellationToken ct = default)
    {
        EnsureMayChange();
        using var resp = await _http.PutAsJsonAsync(Event(evt.Id), evt, Json, ct);
        return await ReadSavedAsync(resp, "update", ct);
    }

    /// <summary>
    /// Deletes the event. An event the server no longer has counts as deleted.
    /// </summary>
    /// <exception cref="CalendarRefusedException">No entitlement, or the server refused the delete.</exception>
    public async Task DeleteEventAsync(long eventId, CancellationToken ct = default)
    {
        EnsureMayChange();
        using var resp = await _http.DeleteAsync(Event(eventId), ct);
        if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound) return;
        throw new CalendarRefusedException(await RefusalAsync(resp, "delete", ct));
    }

    private void EnsureMayChange()
    {
        if (!IsConfigured)
            throw new CalendarRefusedException("The calendar isn't set up for this sign-in.");
        // Same entitlement as sending mail: read-only and blocked access may look, not change.
        if (!_identity.CanCreateCalendarEvent)
            throw new CalendarRefusedException("Calendar changes need full TelnoTor access. Your plan is read-only right now.");
    }

    private async Task<CalendarEventDto> ReadSavedAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        if (!resp.IsSuccessStatusCode)
            throw new CalendarRefusedException(await RefusalAsync(resp, what, ct));
        return await resp.Content.ReadFromJsonAsync<CalendarEventDto>(Json, ct)
               ?? throw new CalendarRefusedException($"The calendar did not return the event after the {what}.");
    }

    /// <summary>The server's own "error" text when it gave one, otherwise a sentence for the status.</summary>
    private async Task<string> RefusalAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        var body = await resp.Content.ReadAsStringAsync(ct);
        _logger.LogWarning($"[Calendar] {what} refused: HTTP {(int)resp.StatusCode}");
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var e) &&
                e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()))
                return e.GetString()!;
        }
        catch (JsonException) { /* not JSON: fall back to the status */ }

        return resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "You are signed out of TelnoTor. Sign in again and retry.",
            HttpStatusCode.Forbidden => "The calendar refused this change for your account.",
            HttpStatusCode.Conflict => "The event was changed elsewhere. Refresh the calendar and try again.",
            _ => $"The calendar could not {what} the event ({(int)resp.StatusCode}). Try again in a minute.",
        };
    }

    // ---- attendee answers -----------------------------------------------------------------------

    /// <summary>
    /// Records <paramref name="attendeeEmail"/>'s answer to an event. <paramref name="source"/> says
    /// where it came from ("Email" when answered here, "ImportedReply" for a reply found in mail).
    /// True when the server stored it; false on any failure, so the caller can try again later.
    /// </summary>
    public async Task<bool> RecordResponseAsync(
        long eventId, string attendeeEmail, string status, string source = "Email",
        string? comment = null, CancellationToken ct = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(attendeeEmail)) return false;
        try
        {
            var body = new RecordResponseRequest { Status = status, Comment = comment, Source = source };
            using var resp = await _http.PostAsJsonAsync(Response(eventId, attendeeEmail), body, Json, ct);
            if (!resp.IsSuccessStatusCode)
                _logger.LogWarning($"[Calendar] response for event {eventId} not recorded: HTTP {(int)resp.StatusCode}");
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Calendar] response for event {eventId} failed ({ex.GetType().Name})");
            return false;
        }
    }

    /// <summary>Every attendee's answer to one event. A failed request throws.</summary>
    public async Task<List<AttendeeResponseDto>> GetResponsesAsync(long eventId, CancellationToken ct = default)
    {
        if (!IsConfigured) return new List<AttendeeResponseDto>();
        using var resp = await _http.GetAsync(Responses(eventId), ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<AttendeeResponseDto>>(Json, ct) ?? new List<AttendeeResponseDto>();
    }

    // ---- rooms and availability -----------------------------------------------------------------

    /// <summary>
    /// The company's bookable meeting rooms. Empty when not configured or when the company has no
    /// rooms (404); other failures throw.
    /// </summary>
    public async Task<List<RoomChoice>> GetRoomsAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return new List<RoomChoice>();
        using var resp = await _http.GetAsync(Rooms, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return new List<RoomChoice>();
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<RoomChoice>>(Json, ct) ?? new List<RoomChoice>();
    }

    /// <summary>
    /// The booked slots of each room in the UTC range. A room with no bookings comes back with an
    /// empty list. A failed request throws.
    /// </summary>
    public async Task<List<RoomBusyDto>> GetRoomBusyAsync(
        IEnumerable<Guid> roomIds, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        var ids = roomIds.Distinct().ToList();
        if (!IsConfigured || ids.Count == 0) return new List<RoomBusyDto>();

        var url = $"{RoomsBusy}?roomIds={Uri.EscapeDataString(string.Join(",", ids))}&from={Utc(fromUtc)}&to={Utc(toUtc)}";
        using var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<RoomBusyDto>>(Json, ct) ?? new List<RoomBusyDto>();
    }

    /// <summary>
    /// Whether one room is free for the whole UTC range: true free, false booked, null when it
    /// could not be asked (the editor then shows no badge). One slot at <paramref name="ownUtc"/>, the
    /// booking of the event being edited, is not counted.
    /// </summary>
    public async Task<bool?> IsRoomFreeAsync(
        Guid roomId, DateTime fromUtc, DateTime toUtc, (DateTime Start, DateTime End)? ownUtc = null, CancellationToken ct = default)
    {
        try
        {
            var busy = await GetRoomBusyAsync(new[] { roomId }, fromUtc, toUtc, ct);
            var slots = busy.FirstOrDefault(b => b.RoomId == roomId)?.Busy ?? new List<RoomBusySlot>();
            if (ownUtc is { } own && slots.FindIndex(s => s.StartTimeUtc == own.Start && s.EndTimeUtc == own.End) is var i and >= 0) slots.RemoveAt(i);
            var from = fromUtc.Kind == DateTimeKind.Local ? fromUtc.ToUniversalTime() : fromUtc;
            var to = toUtc.Kind == DateTimeKind.Local ? toUtc.ToUniversalTime() : toUtc;
            // Touching ends are not a clash: a 10:00 booking after a 9:00–10:00 one is free.
            return !slots.Any(s => s.StartTimeUtc < to && s.EndTimeUtc > from);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Calendar] room availability unavailable ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>
    /// The booked slots of each person in the UTC range, for the attendee availability check. A
    /// failed request throws.
    /// </summary>
    public async Task<List<AttendeeBusyDto>> GetFreeBusyAsync(
        IEnumerable<string> emails, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        var list = emails.Where(e => !string.IsNullOrWhiteSpace(e))
                         .Select(e => e.Trim().ToLowerInvariant())
                         .Distinct()
                         .ToList();
        if (!IsConfigured || list.Count == 0) return new List<AttendeeBusyDto>();

        var url = $"{FreeBusy}?emails={Uri.EscapeDataString(string.Join(",", list))}&from={Utc(fromUtc)}&to={Utc(toUtc)}";
        using var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<AttendeeBusyDto>>(Json, ct) ?? new List<AttendeeBusyDto>();
    }
}
