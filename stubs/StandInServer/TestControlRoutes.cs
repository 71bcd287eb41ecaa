// Stand-in for the company's admin console and support staff, reachable only by tests under /_test:
// the paid level (the only way past the unpaid, read-only billing answer), feature flags, the
// denials the clients handle (403 upsell, 404 not available, 401 access_removed, refused
// registration), and the admin set-up a client can't make itself (company signature, shared
// mailboxes, company lists and blocks, held records, job reminders, releases, desk replies).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServer;

public static class TestControlRoutes
{
    private static readonly string[] Levels = { "Blocked", "ReadOnly", "Full" };

    public static void Map(WebApplication app)
    {
        var t = app.MapGroup("/_test");

        t.MapPost("/reset", (Store store) =>
        {
            store.Reset();
            return Results.NoContent();
        });

        t.MapGet("/state", (Store store) =>
        {
            lock (store.Gate) return Results.Text(JsonSerializer.Serialize(store.State, Store.Json), "application/json");
        });

        // ---- the billing answer --------------------------------------------------------------------

        t.MapPost("/access-level", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var level = Levels.FirstOrDefault(l => l.Equals(Http.Str(body, "level"), StringComparison.OrdinalIgnoreCase));
            if (level == null) return Http.Error(400, "level must be Blocked, ReadOnly or Full.");
            lock (store.Gate)
            {
                var a = store.State.Access;
                a.Level = level;
                if (body!["isRegistered"] is JsonValue r && r.TryGetValue<bool>(out var reg)) a.IsRegistered = reg;
                if (body["isActive"] is JsonValue act && act.TryGetValue<bool>(out var active)) a.IsActive = active;
                a.ReadOnlyUntil = Http.DateOf(body, "readOnlyUntil");
                a.PaidSince = level == "Full" ? a.PaidSince ?? DateTimeOffset.UtcNow : null;
                store.Save();
                return Results.Json(a);
            }
        });

        t.MapPut("/features", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (body == null) return Http.Error(400, "Send {\"records\":\"Enabled\", ...}.");
            var modes = new[] { "Hidden", "Upsell", "Enabled" };
            var overrides = new Dictionary<string, string>();
            foreach (var (k, v) in body)
            {
                var mode = modes.FirstOrDefault(m => m.Equals(v?.GetValue<string>(), StringComparison.OrdinalIgnoreCase));
                if (mode == null) return Http.Error(400, $"{k}: mode must be Hidden, Upsell or Enabled.");
                overrides[k] = mode;
            }
            lock (store.Gate)
            {
                store.State.FeatureOverrides = overrides;
                store.Save();
            }
            return Results.Json(PortalRoutes.Features(store));
        });

        t.MapDelete("/features", (Store store) =>
        {
            lock (store.Gate)
            {
                store.State.FeatureOverrides = null;
                store.Save();
            }
            return Results.NoContent();
        });

        // ---- denials -------------------------------------------------------------------------------

        // { "path": "/portal/api/v1/tenants", "kind": "upsell" | "module-disabled" | "not-available"
        //   | "access-removed" | "refused" | "unavailable", "method": "GET"?, "times": 1? }
        // or { "path": ..., "status": 4xx/5xx, "body": { ... } } for any other answer.
        t.MapPost("/faults", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var path = Http.Str(body, "path");
            if (string.IsNullOrEmpty(path) || !path.StartsWith('/')) return Http.Error(400, "path (a prefix starting with /) is required.");
            var fault = new FaultData
            {
                Id = Guid.NewGuid().ToString("N")[..8],
                PathPrefix = path,
                Method = Http.Str(body, "method")?.ToUpperInvariant(),
                Remaining = body!["times"] is JsonValue tv && tv.TryGetValue<int>(out var times) && times > 0 ? times : null,
            };
            switch (Http.Str(body, "kind"))
            {
                case "upsell":
                    fault.Status = 403;
                    fault.Body = new JsonObject { ["reason"] = "upsell", ["error"] = "not_entitled", ["message"] = "This feature is not part of your plan." };
                    break;
                case "module-disabled":
                    fault.Status = 403;
                    fault.Body = new JsonObject { ["reason"] = "module-disabled" };
                    break;
                case "not-available":
                    fault.Status = 404;
                    break;
                case "access-removed":
                    fault.Status = 401;
                    fault.AccessRemoved = true;
                    fault.Body = new JsonObject { ["error"] = "access_removed" };
                    break;
                case "refused":
                    fault.Status = 403;
                    fault.Body = new JsonObject { ["error"] = "not_registered", ["message"] = "This user is not registered for TelnoTor." };
                    break;
                case "unavailable":
                    fault.Status = 503;
                    break;
                case null:
                    if (body["status"] is not JsonValue sv || !sv.TryGetValue<int>(out var status) || status < 400 || status > 599)
                        return Http.Error(400, "Give a kind, or a status from 400 to 599.");
                    fault.Status = status;
                    fault.Body = body["body"] is JsonObject b ? (JsonObject)b.DeepClone() : null;
                    fault.AccessRemoved = Http.Bool(body, "accessRemoved");
                    break;
                default:
                    return Http.Error(400, "Unknown kind.");
            }
            lock (store.Gate)
            {
                store.State.Faults.Add(fault);
                store.Save();
            }
            return Results.Json(fault, statusCode: 201);
        });

        t.MapDelete("/faults", (Store store) =>
        {
            lock (store.Gate)
            {
                store.State.Faults.Clear();
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapDelete("/faults/{id}", (string id, Store store) =>
        {
            lock (store.Gate)
            {
                var removed = store.State.Faults.RemoveAll(f => f.Id == id);
                store.Save();
                return removed > 0 ? Results.NoContent() : Results.NotFound();
            }
        });

        // ---- admin set-up --------------------------------------------------------------------------

        t.MapPut("/company-signature", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (body == null) return Http.Error(400, "Send {enabled, html, allowPersonalLine}.");
            lock (store.Gate)
            {
                store.State.CompanySignature = new CompanySignatureData
                {
                    Enabled = Http.Bool(body, "enabled"),
                    Html = Http.Str(body, "html"),
                    AllowPersonalLine = body["allowPersonalLine"] is not JsonValue a || !a.TryGetValue<bool>(out var allow) || allow,
                };
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapDelete("/company-signature", (Store store) =>
        {
            lock (store.Gate)
            {
                store.State.CompanySignature = null;
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapPost("/reply-templates", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (string.IsNullOrWhiteSpace(Http.Str(body, "name")) || string.IsNullOrWhiteSpace(Http.Str(body, "body")))
                return Http.Error(400, "A company template needs a name and a body.");
            var template = new TemplateData
            {
                Id = Guid.NewGuid(), IsCompany = true, Owner = "", Name = Http.Str(body, "name")!,
                Subject = Http.Str(body, "subject"), Body = Http.Str(body, "body")!, UpdatedAt = DateTimeOffset.UtcNow,
            };
            lock (store.Gate)
            {
                store.State.Templates.Add(template);
                store.Save();
            }
            return Results.Json(new { id = template.Id }, statusCode: 201);
        });

        t.MapPost("/shared-mailboxes", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var m = body?.Deserialize<SharedMailboxData>(Store.Json);
            if (m == null || string.IsNullOrWhiteSpace(m.Address) || string.IsNullOrWhiteSpace(m.Password))
                return Http.Error(400, "A shared mailbox needs an address and a password.");
            if (string.IsNullOrEmpty(m.Id)) m.Id = Guid.NewGuid().ToString("N")[..10];
            if (string.IsNullOrEmpty(m.Username)) m.Username = m.Address;
            if (string.IsNullOrEmpty(m.DisplayName)) m.DisplayName = m.Address;
            if (m.CredentialsVersion < 1) m.CredentialsVersion = 1;
            lock (store.Gate)
            {
                store.State.SharedMailboxes.RemoveAll(x => x.Id == m.Id);
                store.State.SharedMailboxes.Add(m);
                store.Save();
            }
            return Results.Json(new { id = m.Id }, statusCode: 201);
        });

        // A new password for a shared mailbox: the version moves on, so clients fetch it again.
        t.MapPost("/shared-mailboxes/{id}/password", async (string id, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var password = Http.Str(body, "password");
            if (string.IsNullOrEmpty(password)) return Http.Error(400, "password is required.");
            lock (store.Gate)
            {
                var m = store.State.SharedMailboxes.FirstOrDefault(x => x.Id == id);
                if (m == null) return Results.NotFound();
                m.Password = password;
                m.CredentialsVersion++;
                store.Save();
                return Results.Json(new { id, credentialsVersion = m.CredentialsVersion });
            }
        });

        t.MapDelete("/shared-mailboxes/{id}", (string id, Store store) =>
        {
            lock (store.Gate)
            {
                var removed = store.State.SharedMailboxes.RemoveAll(x => x.Id == id);
                store.Save();
                return removed > 0 ? Results.NoContent() : Results.NotFound();
            }
        });

        t.MapPut("/contact-lists", async (HttpContext ctx, Store store) =>
        {
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch (JsonException) { return Http.Error(400, "Send a list of {id, name, describe, members:[{name,email}]}."); }
            if (body is not JsonArray list) return Http.Error(400, "Send a list of contact lists.");
            var lists = new List<JsonObject>();
            foreach (var item in list)
            {
                if (item is not JsonObject o || string.IsNullOrWhiteSpace(Http.Str(o, "name"))) return Http.Error(400, "Every list needs a name.");
                var copy = (JsonObject)o.DeepClone();
                if (Http.GuidOf(copy, "id") == null) copy["id"] = Guid.NewGuid();
                copy["members"] ??= new JsonArray();
                lists.Add(copy);
            }
            lock (store.Gate)
            {
                store.State.CompanyContactLists = lists;
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapPut("/company-blocks", async (HttpContext ctx, Store store) =>
        {
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch (JsonException) { return Http.Error(400, "Send a list of {value, reason}."); }
            var blocks = (body as JsonArray)?.Deserialize<List<CompanyBlockData>>(Store.Json);
            if (blocks == null || blocks.Any(b => string.IsNullOrWhiteSpace(b.Value))) return Http.Error(400, "Send a list of {value, reason}.");
            lock (store.Gate)
            {
                store.State.CompanyBlocks = blocks.Select(b => new CompanyBlockData { Value = b.Value.Trim().ToLowerInvariant(), Reason = b.Reason }).ToList();
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapPost("/directory", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var person = body?.Deserialize<PersonData>(Store.Json);
            if (person == null || !person.Email.Contains('@') || string.IsNullOrWhiteSpace(person.Name))
                return Http.Error(400, "A person needs an email and a name.");
            person.Email = person.Email.Trim().ToLowerInvariant();
            lock (store.Gate)
            {
                store.State.People.RemoveAll(x => x.Email == person.Email);
                store.State.People.Add(person);
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapPost("/records/{tenant}/{id:guid}/hold", async (string tenant, Guid id, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            lock (store.Gate)
            {
                var r = RecordsRoutes.Tenant(store, tenant).Records.FirstOrDefault(x => x.Id == id);
                if (r == null) return Results.NotFound();
                r.IsHeld = body == null || body["held"] is not JsonValue h || !h.TryGetValue<bool>(out var held) || held;
                store.Save();
                return Results.Json(new { id, isHeld = r.IsHeld });
            }
        });

        t.MapPut("/records/{tenant}/groups", async (string tenant, HttpContext ctx, Store store) =>
        {
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch (JsonException) { return Http.Error(400, "Send a list of group names."); }
            if (body is not JsonArray groups) return Http.Error(400, "Send a list of group names.");
            lock (store.Gate)
            {
                RecordsRoutes.Tenant(store, tenant).MasterData["myGroups"] = groups.DeepClone();
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapPost("/records/{tenant}/reminders", async (string tenant, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var reminder = body?.Deserialize<ReminderData>(Store.Json);
            if (reminder == null || reminder.JobId == Guid.Empty) return Http.Error(400, "Send {jobId, kind, due: \"yyyy-MM-dd\", text?}.");
            lock (store.Gate)
            {
                RecordsRoutes.Tenant(store, tenant).Reminders.Add(reminder);
                store.Save();
            }
            return Results.NoContent();
        });

        // ---- update feed ---------------------------------------------------------------------------

        t.MapPost("/updates/releases", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var release = body?.Deserialize<ReleaseData>(Store.Json);
            if (release == null || string.IsNullOrWhiteSpace(release.Version)) return Http.Error(400, "A release needs at least a version.");
            release.PublishedAt = DateTimeOffset.UtcNow;
            lock (store.Gate)
            {
                store.State.Releases.RemoveAll(r => r.Product == release.Product && r.Platform == release.Platform && r.Version == release.Version);
                store.State.Releases.Add(release);
                store.Save();
            }
            return Results.NoContent();
        });

        t.MapDelete("/updates/releases", (Store store) =>
        {
            lock (store.Gate)
            {
                store.State.Releases.Clear();
                store.Save();
            }
            return Results.NoContent();
        });

        // { "mode": "signature" | "key" | "installer" | null }
        t.MapPost("/updates/tamper", async (HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var mode = Http.Str(body, "mode");
            if (mode is not (null or "signature" or "key" or "installer")) return Http.Error(400, "mode must be signature, key, installer or null.");
            lock (store.Gate)
            {
                store.State.UpdateTamper = mode;
                store.Save();
            }
            return Results.NoContent();
        });

        // ---- the support desk's side ---------------------------------------------------------------

        // { "body": "text"?, "status": "needInfo"?, "fixedInVersion": "1.2.3"?, "author": "name"? }
        t.MapPost("/support/tickets/{id}/answer", async (string id, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var text = Http.Str(body, "body");
            var status = Http.Str(body, "status");
            if (status != null && !SupportRoutes.Statuses.Contains(status)) return Http.Error(400, "Unknown status.");
            if (string.IsNullOrWhiteSpace(text) && status == null) return Http.Error(400, "Send a body, a status or both.");
            lock (store.Gate)
            {
                var ticket = SupportRoutes.Find(store, id);
                if (ticket == null) return Results.NotFound();
                var now = DateTimeOffset.UtcNow;
                var author = Http.Str(body, "author") ?? "TelnoTor Support";
                if (!string.IsNullOrWhiteSpace(text))
                    ticket.Events.Add(new TicketEventData { Id = Guid.NewGuid().ToString("N")[..12], Kind = "comment", Author = author, FromSupport = true, Text = text, At = now });
                if (status != null && status != ticket.Status)
                {
                    ticket.Status = status;
                    ticket.Events.Add(new TicketEventData { Id = Guid.NewGuid().ToString("N")[..12], Kind = "status", Author = author, FromSupport = true, Text = status, At = now });
                }
                if (Http.Str(body, "fixedInVersion") is { } fixedIn) ticket.FixedInVersion = fixedIn;
                ticket.UpdatedAt = now;
                store.Save();
                return Results.Json(SupportRoutes.Detail(ticket));
            }
        });

        t.MapGet("/support/tickets", (Store store) =>
        {
            lock (store.Gate) return Results.Json(store.State.Tickets.Select(SupportRoutes.Detail).ToList());
        });

        t.MapGet("/support/crashes", (Store store) =>
        {
            lock (store.Gate) return Results.Json(store.State.Crashes);
        });
    }
}
