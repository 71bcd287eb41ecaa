// Stand-in for the company calendar API (/api/calendar: events, attendee answers, rooms, room and
// people free/busy) and the company directory API (/api/directory: search and typeahead over the
// tenant's people). Changing events needs the paid level, as the app's own check says.
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandInServer;

public static class CalendarRoutes
{
    private static readonly string[] ResponseStatuses = { "NeedsAction", "Accepted", "Declined", "Tentative" };

    public static void Map(WebApplication app)
    {
        var cal = app.MapGroup("/api/calendar");

        cal.MapGet("/events", (string? userId, string? from, string? to, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var who = (string.IsNullOrWhiteSpace(userId) ? caller.Email : userId).Trim();
            if (!TryDate(from, out var start) || !TryDate(to, out var end)) return Http.Error(400, "from and to are required (UTC, ISO 8601).");
            lock (store.Gate)
            {
                var email = EmailFor(store, who);
                return Results.Json(store.State.Events
                    .Where(e => e.StartTimeUtc < end && e.EndTimeUtc > start)
                    .Where(e => string.Equals(e.OrganizerUserId, who, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(e.OrganizerEmail, email, StringComparison.OrdinalIgnoreCase)
                                || e.Attendees.Contains(email, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(e => e.StartTimeUtc).Select(EventJson).ToList());
            }
        });

        cal.MapPost("/events", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            if (!Http.IsPaid(store)) return Http.Error(403, "Calendar changes need full TelnoTor access; your plan is read-only (unpaid).");
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (Validate(body, store) is { } problem) return Http.Error(400, problem);
            lock (store.Gate)
            {
                var e = new EventData { Id = store.State.NextEventId++ };
                Apply(e, body!);
                e.OrganizerEmail ??= caller.Email;
                e.OrganizerUserId ??= caller.Sub ?? caller.Email;
                e.Sequence = 0;
                e.Responses = e.Attendees.Select(a => new ResponseData { Email = a, Status = "NeedsAction" }).ToList();
                store.State.Events.Add(e);
                store.Save();
                return Results.Json(EventJson(e), statusCode: 201);
            }
        });

        cal.MapPut("/events/{id:long}", async (long id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            if (!Http.IsPaid(store)) return Http.Error(403, "Calendar changes need full TelnoTor access; your plan is read-only (unpaid).");
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (Validate(body, store) is { } problem) return Http.Error(400, problem);
            lock (store.Gate)
            {
                var e = store.State.Events.FirstOrDefault(x => x.Id == id);
                if (e == null) return Http.Error(404, "That event no longer exists.");
                if (!string.Equals(e.OrganizerEmail, caller.Email, StringComparison.OrdinalIgnoreCase))
                    return Http.Error(403, "Only the organiser can change this event.");
                if (body!["sequence"] is JsonValue sv && sv.TryGetValue<int>(out var seq) && seq < e.Sequence)
                    return Http.Error(409, "The event was changed elsewhere. Refresh the calendar and try again.");
                var organizer = (e.OrganizerEmail, e.OrganizerUserId);
                Apply(e, body);
                (e.OrganizerEmail, e.OrganizerUserId) = organizer;
                e.Sequence++;
                // Answers are kept for attendees who stay; new attendees have not answered yet.
                e.Responses = e.Attendees.Select(a => e.Responses.FirstOrDefault(r => r.Email.Equals(a, StringComparison.OrdinalIgnoreCase))
                                                      ?? new ResponseData { Email = a, Status = "NeedsAction" }).ToList();
                store.Save();
                return Results.Json(EventJson(e));
            }
        });

        cal.MapDelete("/events/{id:long}", (long id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            if (!Http.IsPaid(store)) return Http.Error(403, "Calendar changes need full TelnoTor access; your plan is read-only (unpaid).");
            lock (store.Gate)
            {
                var e = store.State.Events.FirstOrDefault(x => x.Id == id);
                if (e == null) return Results.NotFound();
                if (!string.Equals(e.OrganizerEmail, caller.Email, StringComparison.OrdinalIgnoreCase))
                    return Http.Error(403, "Only the organiser can delete this event.");
                store.State.Events.Remove(e);
                store.Save();
                return Results.NoContent();
            }
        });

        cal.MapGet("/events/{id:long}/responses", (long id, Store store) =>
        {
            lock (store.Gate)
            {
                var e = store.State.Events.FirstOrDefault(x => x.Id == id);
                return e == null ? Http.Error(404, "That event no longer exists.") : Results.Json(e.Responses.Select(ResponseJson).ToList());
            }
        });

        cal.MapPost("/events/{id:long}/responses/{email}", async (long id, string email, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var status = ResponseStatuses.FirstOrDefault(s => s.Equals(Http.Str(body, "status"), StringComparison.OrdinalIgnoreCase));
            if (status == null) return Http.Error(400, "status must be one of " + string.Join(", ", ResponseStatuses) + ".");
            var address = email.Trim().ToLowerInvariant();
            lock (store.Gate)
            {
                var e = store.State.Events.FirstOrDefault(x => x.Id == id);
                if (e == null) return Http.Error(404, "That event no longer exists.");
                if (!e.Attendees.Contains(address, StringComparer.OrdinalIgnoreCase)
                    && !string.Equals(e.OrganizerEmail, address, StringComparison.OrdinalIgnoreCase))
                    return Http.Error(400, $"{address} is not invited to this event.");
                var r = e.Responses.FirstOrDefault(x => x.Email.Equals(address, StringComparison.OrdinalIgnoreCase));
                if (r == null) e.Responses.Add(r = new ResponseData { Email = address });
                r.Status = status;
                r.Comment = Http.Str(body, "comment");
                r.Source = Http.Str(body, "source") ?? "Email";
                r.RespondedAt = DateTimeOffset.UtcNow;
                store.Save();
                return Results.Json(ResponseJson(r));
            }
        });

        cal.MapGet("/rooms", (Store store) =>
        {
            lock (store.Gate)
            {
                if (store.State.Rooms.Count == 0) return Results.NotFound();
                return Results.Json(store.State.Rooms.Select(r => new { id = r.Id, name = r.Name, capacity = r.Capacity, where = r.Where }).ToList());
            }
        });

        cal.MapGet("/rooms/busy", (string? roomIds, string? from, string? to, Store store) =>
        {
            if (!TryDate(from, out var start) || !TryDate(to, out var end)) return Http.Error(400, "from and to are required (UTC, ISO 8601).");
            var ids = (roomIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => Guid.TryParse(s, out var g) ? g : (Guid?)null).Where(g => g != null).Select(g => g!.Value).ToList();
            lock (store.Gate)
            {
                return Results.Json(ids.Select(id => new
                {
                    roomId = id,
                    busy = store.State.Events.Where(e => e.RoomId == id && e.StartTimeUtc < end && e.EndTimeUtc > start)
                        .OrderBy(e => e.StartTimeUtc).Select(e => new { startTimeUtc = Utc(e.StartTimeUtc), endTimeUtc = Utc(e.EndTimeUtc) }).ToList(),
                }).ToList());
            }
        });

        cal.MapGet("/free-busy", (string? emails, string? from, string? to, Store store) =>
        {
            if (!TryDate(from, out var start) || !TryDate(to, out var end)) return Http.Error(400, "from and to are required (UTC, ISO 8601).");
            var list = (emails ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(e => e.ToLowerInvariant()).Distinct().ToList();
            lock (store.Gate)
            {
                return Results.Json(list.Select(email => new
                {
                    email,
                    busy = store.State.Events
                        .Where(e => e.StartTimeUtc < end && e.EndTimeUtc > start)
                        .Where(e => string.Equals(e.OrganizerEmail, email, StringComparison.OrdinalIgnoreCase)
                                    || (e.Attendees.Contains(email, StringComparer.OrdinalIgnoreCase)
                                        && e.Responses.FirstOrDefault(r => r.Email == email)?.Status != "Declined"))
                        .OrderBy(e => e.StartTimeUtc).Select(e => new { startTimeUtc = Utc(e.StartTimeUtc), endTimeUtc = Utc(e.EndTimeUtc) }).ToList(),
                }).ToList());
            }
        });

        // ---- directory ---------------------------------------------------------------------------

        var dir = app.MapGroup("/api/directory");

        dir.MapGet("/search", (string? q, int? page, int? pageSize, Store store) =>
        {
            var size = Math.Clamp(pageSize ?? 20, 1, 100);
            var p = Math.Max(1, page ?? 1);
            lock (store.Gate)
            {
                var matches = Match(store, q).ToList();
                return Results.Json(new
                {
                    items = matches.Skip((p - 1) * size).Take(size).Select(PersonJson).ToList(),
                    total = matches.Count,
                    page = p,
                    pageSize = size,
                });
            }
        });

        dir.MapGet("/typeahead", (string? q, int? take, Store store) =>
        {
            lock (store.Gate) return Results.Json(Match(store, q).Take(Math.Clamp(take ?? 10, 1, 50)).Select(PersonJson).ToList());
        });
    }

    /// <summary>People whose name or address contains every word typed; names starting with the text come first.</summary>
    private static IEnumerable<PersonData> Match(Store store, string? q)
    {
        var text = (q ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0) return Enumerable.Empty<PersonData>();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return store.State.People
            .Where(x => words.All(w => x.Name.Contains(w, StringComparison.OrdinalIgnoreCase) || x.Email.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase) || x.Email.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(x => x.Name);
    }

    private static object PersonJson(PersonData x) => new { email = x.Email, displayName = x.Name, title = x.Title };

    private static string EmailFor(Store store, string userId)
        => userId.Contains('@') ? userId.ToLowerInvariant()
            : store.State.People.FirstOrDefault(x => x.Sub == userId)?.Email ?? userId.ToLowerInvariant();

    private static string? Validate(JsonObject? body, Store store)
    {
        if (body == null) return "The event could not be read.";
        if (string.IsNullOrWhiteSpace(Http.Str(body, "title"))) return "The event needs a title.";
        if (!TryDate(Http.Str(body, "startTimeUtc"), out var start) || !TryDate(Http.Str(body, "endTimeUtc"), out var end))
            return "The event needs a start and an end.";
        if (end <= start) return "The event ends before it starts.";
        if (Http.GuidOf(body, "roomId") is { } room)
        {
            lock (store.Gate)
            {
                if (!store.State.Rooms.Any(r => r.Id == room)) return "That room doesn't exist.";
                var id = body["id"] is JsonValue iv && iv.TryGetValue<long>(out var l) ? l : 0;
                var clash = store.State.Events.FirstOrDefault(e => e.Id != id && e.RoomId == room && e.StartTimeUtc < end && e.EndTimeUtc > start);
                if (clash != null) return $"The room is booked then (\"{clash.Title}\").";
            }
        }
        return null;
    }

    private static void Apply(EventData e, JsonObject body)
    {
        TryDate(Http.Str(body, "startTimeUtc"), out var start);
        TryDate(Http.Str(body, "endTimeUtc"), out var end);
        e.Title = Http.Str(body, "title")!.Trim();
        e.Description = Http.Str(body, "description");
        e.Location = Http.Str(body, "location");
        e.StartTimeUtc = start;
        e.EndTimeUtc = end;
        e.IsAllDay = Http.Bool(body, "isAllDay");
        e.EventType = body["eventType"] is JsonValue tv && tv.TryGetValue<int>(out var type) && type is >= 0 and <= 4 ? type : 1;
        e.ColorHex = Http.Str(body, "colorHex");
        e.Attendees = (body["attendees"] as JsonArray ?? new JsonArray())
            .Select(a => a is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim().ToLowerInvariant() : "")
            .Where(a => a.Length > 0).Distinct().ToList();
        e.OrganizerEmail = Http.Str(body, "organizerEmail")?.Trim().ToLowerInvariant() ?? e.OrganizerEmail;
        e.OrganizerUserId = Http.Str(body, "organizerUserId") ?? e.OrganizerUserId;
        e.RoomId = Http.GuidOf(body, "roomId");
        e.MeetingLink = Http.Str(body, "meetingLink");
    }

    private static object EventJson(EventData e) => new
    {
        id = e.Id,
        title = e.Title,
        description = e.Description,
        location = e.Location,
        startTimeUtc = Utc(e.StartTimeUtc),
        endTimeUtc = Utc(e.EndTimeUtc),
        isAllDay = e.IsAllDay,
        eventType = e.EventType,
        colorHex = e.ColorHex,
        attendees = e.Attendees,
        organizerUserId = e.OrganizerUserId,
        organizerEmail = e.OrganizerEmail,
        roomId = e.RoomId,
        meetingLink = e.MeetingLink,
        sequence = e.Sequence,
        responses = e.Responses.Select(ResponseJson).ToList(),
    };

    private static object ResponseJson(ResponseData r) => new
    {
        email = r.Email, status = r.Status, comment = r.Comment, source = r.Source, respondedAt = r.RespondedAt,
    };

    private static DateTime Utc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc);

    private static bool TryDate(string? text, out DateTime utc)
    {
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
        {
            utc = d.UtcDateTime;
            return true;
        }
        utc = default;
        return false;
    }
}
