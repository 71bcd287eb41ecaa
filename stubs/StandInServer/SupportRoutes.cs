// Stand-in for the TelnoTor support desk on the Portal (/portal/api/v1/support): reports (tickets)
// with their screenshots, logs and files, the reporter's list and history, replies, and crash
// summaries. The desk staff's side (answering, changing the status) is a test-control route.
using System.Text.Json.Nodes;

namespace StandInServer;

public static class SupportRoutes
{
    private static readonly string[] Types = { "problem", "suggestion", "change" };
    public static readonly string[] Statuses = { "new", "triaged", "needInfo", "inProgress", "planned", "fixed", "closed", "wontDo" };

    public static void Map(WebApplication app)
    {
        var support = app.MapGroup("/portal/api/v1/support");

        support.MapPost("/tickets", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            var title = Http.Str(body, "title")?.Trim();
            var type = Http.Str(body, "type")?.Trim();
            if (body == null) return Message(400, "The report could not be read.");
            if (string.IsNullOrEmpty(title)) return Message(400, "Give the report a short title.");
            if (title.Length > 200) return Message(400, "The title is too long (200 characters at most).");
            if (type == null || !Types.Contains(type)) return Message(400, "Choose whether this is a problem, a suggestion or a change.");
            var now = DateTimeOffset.UtcNow;
            lock (store.Gate)
            {
                // A burst of reports from one person is refused, as the desk does.
                if (store.State.Tickets.Count(t => t.Owner == caller.Email && t.CreatedAt > now.AddMinutes(-1)) >= 10)
                    return Message(429, "Too many reports in a short time.");
                var ticket = new TicketData
                {
                    Id = Guid.NewGuid().ToString("N")[..12],
                    Number = "TT-" + store.State.NextTicketNumber++,
                    Owner = caller.Email,
                    Type = type,
                    Title = title,
                    Description = Http.Str(body, "description") ?? "",
                    Status = "new",
                    Request = (JsonObject)body.DeepClone(),
                    CreatedAt = now,
                    UpdatedAt = now,
                    SeenByReporterAt = now,
                };
                store.State.Tickets.Add(ticket);
                store.Save();
                return Results.Json(new { id = ticket.Id, number = ticket.Number }, statusCode: 201);
            }
        });

        support.MapGet("/tickets/mine", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    items = store.State.Tickets.Where(t => t.Owner == caller.Email).OrderByDescending(t => t.UpdatedAt).Select(t => new
                    {
                        id = t.Id,
                        number = t.Number,
                        title = t.Title,
                        type = t.Type,
                        status = t.Status,
                        updatedAt = t.UpdatedAt,
                        hasNewReply = t.Events.Any(e => e.FromSupport && e.At > (t.SeenByReporterAt ?? DateTimeOffset.MinValue)),
                    }).ToList(),
                });
            }
        });

        support.MapGet("/tickets/{id}", (string id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var t = Find(store, id);
                if (t == null || t.Owner != caller.Email) return Message(404, "This report could not be found.");
                t.SeenByReporterAt = DateTimeOffset.UtcNow;
                store.Save();
                return Results.Json(Detail(t));
            }
        });

        support.MapPost("/tickets/{id}/replies", async (string id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            var text = Http.Str(body, "body")?.Trim();
            if (string.IsNullOrEmpty(text)) return Message(400, "Write a message first.");
            lock (store.Gate)
            {
                var t = Find(store, id);
                if (t == null || t.Owner != caller.Email) return Message(404, "This report could not be found.");
                if (t.Status is "closed" or "wontDo") return Message(409, "This report is closed; make a new one.");
                var e = new TicketEventData
                {
                    Id = Guid.NewGuid().ToString("N")[..12], Kind = "comment", Author = caller.Name, Text = text, At = DateTimeOffset.UtcNow,
                };
                t.Events.Add(e);
                // An answer to "waiting for you" goes back to the desk.
                if (t.Status == "needInfo") t.Status = "triaged";
                t.UpdatedAt = e.At;
                t.SeenByReporterAt = e.At;
                store.Save();
                return Results.Json(EventJson(e), statusCode: 201);
            }
        });

        support.MapPost("/tickets/{id}/attachments", async (string id, HttpContext ctx, Store store, StandInOptions options) =>
        {
            var caller = Http.Me(ctx);
            if (ctx.Request.ContentLength is { } len && len > options.SupportAttachmentMaxBytes + 64 * 1024) return Results.StatusCode(413);
            if (!ctx.Request.HasFormContentType) return Message(400, "Send the file as multipart form data.");
            var form = await ctx.Request.ReadFormAsync();
            var kind = form["kind"].ToString() is { Length: > 0 } k ? k : "file";
            if (kind is not ("screenshot" or "logs" or "file")) return Message(400, "kind must be screenshot, logs or file.");
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Message(400, "The file is missing or empty.");
            var limit = kind == "screenshot" ? Math.Min(5L * 1024 * 1024, options.SupportAttachmentMaxBytes) : options.SupportAttachmentMaxBytes;
            if (file.Length > limit) return Results.StatusCode(413);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            lock (store.Gate)
            {
                var t = Find(store, id);
                if (t == null || t.Owner != caller.Email) return Message(404, "This report could not be found.");
                var e = new TicketEventData
                {
                    Id = Guid.NewGuid().ToString("N")[..12], Kind = "attachment", Author = caller.Name,
                    Text = $"Added {file.FileName}", FileName = Path.GetFileName(file.FileName),
                    ContentType = file.ContentType, SizeBytes = ms.Length, AttachmentKind = kind,
                    BlobId = store.PutBlob(ms.ToArray()), At = DateTimeOffset.UtcNow,
                };
                t.Events.Add(e);
                t.UpdatedAt = e.At;
                store.Save();
                return Results.Json(AttachmentJson(e), statusCode: 201);
            }
        });

        support.MapPost("/crashes", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (body == null || string.IsNullOrWhiteSpace(Http.Str(body, "exceptionType")))
                return Message(400, "A crash summary needs the exception type.");
            lock (store.Gate)
            {
                store.State.Crashes.Add(new CrashData
                {
                    Id = Guid.NewGuid().ToString("N")[..12], Owner = caller.Email, Summary = body, ReceivedAt = DateTimeOffset.UtcNow,
                });
                store.Save();
            }
            return Results.Json(new { accepted = true });
        });
    }

    /// <summary>A ticket by id or by its number ("TT-1001").</summary>
    public static TicketData? Find(Store store, string idOrNumber)
        => store.State.Tickets.FirstOrDefault(t => t.Id == idOrNumber || t.Number.Equals(idOrNumber, StringComparison.OrdinalIgnoreCase));

    private static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

    public static object Detail(TicketData t) => new
    {
        id = t.Id,
        number = t.Number,
        title = t.Title,
        description = t.Description,
        type = t.Type,
        status = t.Status,
        createdAt = t.CreatedAt,
        appVersion = Http.Str(t.Request, "appVersion"),
        fixedInVersion = t.FixedInVersion,
        attachments = t.Events.Where(e => e.Kind == "attachment").Select(AttachmentJson).ToList(),
        events = t.Events.Select(EventJson).ToList(),
    };

    private static object AttachmentJson(TicketEventData e) => new
    {
        id = e.Id, kind = e.AttachmentKind ?? "file", fileName = e.FileName ?? "", contentType = e.ContentType, size = e.SizeBytes ?? 0,
    };

    private static object EventJson(TicketEventData e) => new
    {
        at = e.At,
        kind = e.Kind,
        body = e.Kind == "status" ? null : e.Text,
        authorName = e.Author,
        fromStaff = e.FromSupport,
        status = e.Kind == "status" ? e.Text : null,
    };
}
