// Stand-in for the Gmail API (gmail.googleapis.com, v1): only the calls AlveNix makes through
// Google.Apis.Gmail.v1 — users.getProfile; users.messages list/get/send/insert/modify/trash/delete;
// users.labels list/get/create/patch/delete; users.settings getVacation/updateVacation. It keeps the
// messages it is given (raw RFC 822, base64url as the API carries it) and answers from them. Calls
// need a Bearer access token from the Google token stand-in; request bodies may be gzipped, as
// Google.Apis sends them. Test-control routes under /_test/gmail.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;

namespace SignInServer;

/// <summary>
/// Answers Gmail API calls from mailboxes kept in the shared StateStore. Each route first calls
/// Authorize, which checks the Bearer token, its scopes and the userId, and returns the caller's
/// mailbox, creating an empty one on first use. The route then reads or changes that mailbox under
/// store.Gate and calls store.Save after a change. Incoming raw messages go through Add, which
/// gives them an id and a thread, and list searches turn the q string into one predicate through
/// Query. One HistoryId counter is shared by every mailbox in the store, where Gmail keeps a
/// history id per mailbox, and the /_test/gmail routes have no Gmail counterpart.
/// </summary>
public static class GmailEndpoints
{
    private const string Base = "/gmail/v1/users/{userId}";

    // What each kind of call needs, as Google documents the scopes.
    private static readonly string[] ReadScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify", "https://www.googleapis.com/auth/gmail.readonly" };
    private static readonly string[] ModifyScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify" };
    private static readonly string[] InsertScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify", "https://www.googleapis.com/auth/gmail.insert" };
    private static readonly string[] SendScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify", "https://www.googleapis.com/auth/gmail.compose", "https://www.googleapis.com/auth/gmail.send" };
    private static readonly string[] LabelScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify", "https://www.googleapis.com/auth/gmail.labels" };
    private static readonly string[] LabelReadScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify", "https://www.googleapis.com/auth/gmail.readonly", "https://www.googleapis.com/auth/gmail.labels", "https://www.googleapis.com/auth/gmail.metadata" };
    private static readonly string[] DeleteScopes = { "https://mail.google.com/" };
    private static readonly string[] SettingsScopes =
        { "https://www.googleapis.com/auth/gmail.settings.basic" };
    private static readonly string[] SettingsReadScopes =
        { "https://mail.google.com/", "https://www.googleapis.com/auth/gmail.modify", "https://www.googleapis.com/auth/gmail.readonly", "https://www.googleapis.com/auth/gmail.settings.basic" };

    /// <summary>Google's error body: {"error": {code, message, errors[], status}}.</summary>
    public static IResult Error(int code, string message, string reason, string status)
    {
        var body = new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason }),
                ["status"] = status,
            },
        };
        return Results.Json(body, statusCode: code);
    }

    private static IResult NotFound() => Error(404, "Requested entity was not found.", "notFound", "NOT_FOUND");
    private static IResult BadRequest(string message) => Error(400, message, "invalidArgument", "INVALID_ARGUMENT");

    /// <summary>
    /// The mailbox a call is for: the Bearer token must be a live Google access token with one of
    /// <paramref name="scopes"/>, and userId "me" or the token's own address.
    /// </summary>
    private static (GmailMailbox? Box, IResult? Refusal) Authorize(HttpContext ctx, string userId, string[] scopes)
    {
        var tokens = ctx.RequestServices.GetRequiredService<GoogleAccessTokens>();
        var store = ctx.RequestServices.GetRequiredService<StateStore>();
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
        if (token == null || !tokens.Tokens.TryGetValue(token, out var grant) || grant.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            ctx.Response.Headers.WWWAuthenticate = "Bearer realm=\"https://accounts.google.com/\", error=\"invalid_token\"";
            return (null, Error(401,
                "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.",
                "authError", "UNAUTHENTICATED"));
        }
        var granted = OAuth.Scopes(grant.Scope);
        if (!scopes.Any(granted.Contains))
            return (null, Error(403, "Request had insufficient authentication scopes.", "insufficientPermissions", "PERMISSION_DENIED"));
        if (userId != "me" && !string.Equals(Uri.UnescapeDataString(userId), grant.Email, StringComparison.OrdinalIgnoreCase))
            return (null, Error(403, "Delegation denied for " + grant.Email, "forbidden", "PERMISSION_DENIED"));
        lock (store.Gate)
        {
            if (!store.State.Gmail.TryGetValue(grant.Email, out var box))
            {
                store.State.Gmail[grant.Email] = box = new GmailMailbox { Email = grant.Email };
                store.Save();
            }
            return (box, null);
        }
    }

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<StateStore>();

        // ---- profile ---------------------------------------------------------------------------

        app.MapGet(Base + "/profile", (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, LabelReadScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
                return Results.Json(new JsonObject
                {
                    ["emailAddress"] = box!.Email,
                    ["messagesTotal"] = box.Messages.Count,
                    ["threadsTotal"] = box.Messages.Select(m => m.ThreadId).Distinct().Count(),
                    ["historyId"] = store.State.HistoryId.ToString(CultureInfo.InvariantCulture),
                });
        });

        // ---- labels ----------------------------------------------------------------------------

        app.MapGet(Base + "/labels", (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, LabelReadScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
            {
                var labels = new JsonArray();
                foreach (var id in GmailMailbox.SystemLabels)
                    labels.Add(SystemLabelJson(id, counts: null));
                foreach (var l in box!.Labels)
                    labels.Add(LabelJson(l, counts: null));
                return Results.Json(new JsonObject { ["labels"] = labels });
            }
        });

        app.MapGet(Base + "/labels/{id}", (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, LabelReadScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
            {
                if (GmailMailbox.SystemLabels.Contains(id)) return Results.Json(SystemLabelJson(id, box));
                var label = box!.Labels.FirstOrDefault(l => l.Id == id);
                return label == null ? NotFound() : Results.Json(LabelJson(label, box));
            }
        });

        app.MapPost(Base + "/labels", async (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, LabelScopes);
            if (refusal != null) return refusal;
            var body = await JsonBody.ReadAsync(ctx.Request);
            var name = body.Str("name")?.Trim();
            if (string.IsNullOrEmpty(name)) return BadRequest("Invalid label name");
            lock (store.Gate)
            {
                if (NameTaken(box!, name, exceptId: null))
                    return Error(409, "Label name exists or conflicts", "duplicate", "ALREADY_EXISTS");
                var label = new GmailLabel
                {
                    Id = "Label_" + box!.NextLabelNumber++,
                    Name = name,
                    MessageListVisibility = body.Str("messageListVisibility"),
                    LabelListVisibility = body.Str("labelListVisibility"),
                };
                box.Labels.Add(label);
                store.State.HistoryId++;
                store.Save();
                return Results.Json(LabelJson(label, counts: null));
            }
        });

        async Task<IResult> UpdateLabel(string userId, string id, HttpContext ctx, bool replace)
        {
            var (box, refusal) = Authorize(ctx, userId, LabelScopes);
            if (refusal != null) return refusal;
            var body = await JsonBody.ReadAsync(ctx.Request);
            lock (store.Gate)
            {
                if (GmailMailbox.SystemLabels.Contains(id)) return BadRequest("Invalid label: " + id);
                var label = box!.Labels.FirstOrDefault(l => l.Id == id);
                if (label == null) return NotFound();
                var name = body.Str("name")?.Trim();
                if (name != null)
                {
                    if (name.Length == 0) return BadRequest("Invalid label name");
                    if (NameTaken(box, name, exceptId: id))
                        return Error(409, "Label name exists or conflicts", "duplicate", "ALREADY_EXISTS");
                    label.Name = name;
                }
                else if (replace) return BadRequest("Invalid label name");
                if (body.ContainsKey("messageListVisibility") || replace) label.MessageListVisibility = body.Str("messageListVisibility");
                if (body.ContainsKey("labelListVisibility") || replace) label.LabelListVisibility = body.Str("labelListVisibility");
                store.State.HistoryId++;
                store.Save();
                return Results.Json(LabelJson(label, counts: null));
            }
        }

        app.MapMethods(Base + "/labels/{id}", new[] { "PATCH" }, (string userId, string id, HttpContext ctx) => UpdateLabel(userId, id, ctx, replace: false));
        app.MapPut(Base + "/labels/{id}", (string userId, string id, HttpContext ctx) => UpdateLabel(userId, id, ctx, replace: true));

        app.MapDelete(Base + "/labels/{id}", (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, LabelScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
            {
                if (GmailMailbox.SystemLabels.Contains(id)) return BadRequest("Invalid label: " + id);
                var label = box!.Labels.FirstOrDefault(l => l.Id == id);
                if (label == null) return NotFound();
                box.Labels.Remove(label);
                foreach (var m in box.Messages) m.LabelIds.Remove(id);
                store.State.HistoryId++;
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- messages --------------------------------------------------------------------------

        app.MapGet(Base + "/messages", (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, ReadScopes);
            if (refusal != null) return refusal;
            var q = ctx.Request.Query;
            var labelIds = q["labelIds"].SelectMany(v => (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
            var includeSpamTrash = string.Equals(q["includeSpamTrash"], "true", StringComparison.OrdinalIgnoreCase);
            var max = int.TryParse(q["maxResults"], out var mr) ? Math.Clamp(mr, 1, 500) : 100;
            // pageToken is read as a plain count of results to skip, and nextPageToken is written
            // the same way, where Gmail's page tokens are opaque strings; resultSizeEstimate is
            // the exact number of matches here, not an estimate.
            var offset = int.TryParse(q["pageToken"], out var pt) ? Math.Max(pt, 0) : 0;
            Func<GmailMessage, bool> matches;
            try { matches = Query.Parse(q["q"].ToString(), box!); }
            catch (FormatException ex) { return BadRequest(ex.Message); }
            lock (store.Gate)
            {
                var showsSpamTrash = includeSpamTrash || labelIds.Contains("SPAM") || labelIds.Contains("TRASH")
                                     || Regex.IsMatch(q["q"].ToString(), @"\bin:(trash|spam|anywhere)\b", RegexOptions.IgnoreCase);
                var found = box!.Messages
                    .Where(m => labelIds.All(m.LabelIds.Contains))
                    .Where(m => showsSpamTrash || (!m.LabelIds.Contains("SPAM") && !m.LabelIds.Contains("TRASH")))
                    .Where(matches)
                    .OrderByDescending(m => m.InternalDate).ThenByDescending(m => m.HistoryId)
                    .ToList();
                var page = found.Skip(offset).Take(max).ToList();
                var body = new JsonObject();
                if (page.Count > 0)
                    body["messages"] = new JsonArray(page.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["threadId"] = m.ThreadId }).ToArray());
                if (offset + page.Count < found.Count)
                    body["nextPageToken"] = (offset + page.Count).ToString(CultureInfo.InvariantCulture);
                body["resultSizeEstimate"] = found.Count;
                return Results.Json(body);
            }
        });

        app.MapGet(Base + "/messages/{id}", (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, ReadScopes);
            if (refusal != null) return refusal;
            var format = ctx.Request.Query["format"].ToString() is { Length: > 0 } f ? f.ToLowerInvariant() : "full";
            if (format is not ("minimal" or "full" or "raw" or "metadata"))
                return BadRequest("Invalid value at 'format'");
            var headers = ctx.Request.Query["metadataHeaders"]
                .SelectMany(v => (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
            lock (store.Gate)
            {
                var m = box!.Find(id);
                return m == null ? NotFound() : Results.Json(MessageJson(m, format, headers));
            }
        });

        app.MapPost(Base + "/messages/send", async (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, SendScopes);
            if (refusal != null) return refusal;
            var body = await JsonBody.ReadAsync(ctx.Request);
            if (!TryRaw(body, out var bytes, out var error)) return BadRequest(error);
            MimeMessage parsed;
            try { parsed = MimeMessage.Load(new MemoryStream(bytes)); }
            catch (FormatException) { return BadRequest("Invalid raw message"); }
            var recipients = parsed.To.Mailboxes.Concat(parsed.Cc.Mailboxes).Concat(parsed.Bcc.Mailboxes)
                .Select(a => a.Address.ToLowerInvariant()).Distinct().ToList();
            if (recipients.Count == 0) return BadRequest("Recipient address required");

            // Gmail fills in what the sender left out, and never passes Bcc on to the recipients.
            if (parsed.From.Count == 0) parsed.From.Add(new MailboxAddress(null, box!.Email));
            if (string.IsNullOrEmpty(parsed.MessageId)) parsed.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("mail.gmail.com");
            if (!parsed.Headers.Contains(HeaderId.Date)) parsed.Date = DateTimeOffset.Now;
            // A From header that the sender set is kept as written, whereas Gmail replaces an
            // address that is not one of the account's send-as addresses.
            var sent = ToBytes(parsed);
            parsed.Headers.RemoveAll(HeaderId.Bcc);
            var delivered = ToBytes(parsed);

            lock (store.Gate)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var labels = new List<string> { "SENT" };
                if (recipients.Contains(box!.Email, StringComparer.OrdinalIgnoreCase)) labels.AddRange(new[] { "INBOX", "UNREAD" });
                var message = Add(store, box, sent, labels, now, body.Str("threadId"));
                // The copy without Bcc goes only to recipients whose mailbox already exists in
                // this store; any other address receives nothing and produces no bounce, unlike
                // Gmail, which delivers to outside addresses or returns a delivery failure.
                foreach (var address in recipients.Where(r => !string.Equals(r, box.Email, StringComparison.OrdinalIgnoreCase)))
                    if (store.State.Gmail.TryGetValue(address, out var other))
                        Add(store, other, delivered, new List<string> { "INBOX", "UNREAD" }, now, null);
                store.Save();
                app.Logger.LogInformation("[gmail] {From} sent a message to {Count} recipient(s)", box.Email, recipients.Count);
                return Results.Json(new JsonObject
                {
                    ["id"] = message.Id,
                    ["threadId"] = message.ThreadId,
                    ["labelIds"] = new JsonArray(message.LabelIds.Select(l => (JsonNode)l).ToArray()),
                });
            }
        });

        app.MapPost(Base + "/messages", async (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, InsertScopes);
            if (refusal != null) return refusal;
            var body = await JsonBody.ReadAsync(ctx.Request);
            if (!TryRaw(body, out var bytes, out var error)) return BadRequest(error);
            var labels = body.Strings("labelIds") ?? new List<string>();
            lock (store.Gate)
            {
                var bad = labels.FirstOrDefault(l => !box!.LabelExists(l));
                if (bad != null) return BadRequest("Invalid label: " + bad);
                GmailMessage message;
                try
                {
                    message = Add(store, box!, bytes, labels, InternalDate(ctx.Request.Query["internalDateSource"], bytes),
                        body.Str("threadId"));
                }
                catch (FormatException) { return BadRequest("Invalid raw message"); }
                store.Save();
                return Results.Json(MessageJson(message, "minimal", null));
            }
        });

        app.MapPost(Base + "/messages/{id}/modify", async (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, ModifyScopes);
            if (refusal != null) return refusal;
            var body = await JsonBody.ReadAsync(ctx.Request);
            var add = body.Strings("addLabelIds") ?? new List<string>();
            var remove = body.Strings("removeLabelIds") ?? new List<string>();
            lock (store.Gate)
            {
                var m = box!.Find(id);
                if (m == null) return NotFound();
                var bad = add.Concat(remove).FirstOrDefault(l => !box.LabelExists(l));
                if (bad != null) return BadRequest("Invalid label: " + bad);
                foreach (var l in remove) m.LabelIds.Remove(l);
                foreach (var l in add.Where(l => !m.LabelIds.Contains(l))) m.LabelIds.Add(l);
                m.HistoryId = ++store.State.HistoryId;
                store.Save();
                return Results.Json(Short(m));
            }
        });

        app.MapPost(Base + "/messages/{id}/trash", (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, ModifyScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
            {
                var m = box!.Find(id);
                if (m == null) return NotFound();
                m.LabelIds.Remove("INBOX");
                m.LabelIds.Remove("SPAM");
                if (!m.LabelIds.Contains("TRASH")) m.LabelIds.Add("TRASH");
                m.HistoryId = ++store.State.HistoryId;
                store.Save();
                return Results.Json(Short(m));
            }
        });

        app.MapPost(Base + "/messages/{id}/untrash", (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, ModifyScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
            {
                var m = box!.Find(id);
                if (m == null) return NotFound();
                if (m.LabelIds.Remove("TRASH") && !m.LabelIds.Contains("SENT") && !m.LabelIds.Contains("INBOX"))
                    m.LabelIds.Add("INBOX");
                m.HistoryId = ++store.State.HistoryId;
                store.Save();
                return Results.Json(Short(m));
            }
        });

        app.MapDelete(Base + "/messages/{id}", (string userId, string id, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, DeleteScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
            {
                var m = box!.Find(id);
                if (m == null) return NotFound();
                box.Messages.Remove(m);
                store.State.HistoryId++;
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- settings: vacation responder -------------------------------------------------------

        app.MapGet(Base + "/settings/vacation", (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, SettingsReadScopes);
            if (refusal != null) return refusal;
            lock (store.Gate)
                return Results.Json(box!.Vacation?.DeepClone() ?? new JsonObject { ["enableAutoReply"] = false });
        });

        app.MapPut(Base + "/settings/vacation", async (string userId, HttpContext ctx) =>
        {
            var (box, refusal) = Authorize(ctx, userId, SettingsScopes);
            if (refusal != null) return refusal;
            var body = await JsonBody.ReadAsync(ctx.Request);
            long? Millis(string name) =>
                body[name] is JsonValue v
                    ? (v.TryGetValue<long>(out var l) ? l : long.TryParse(v.ToString(), out var p) ? p : null)
                    : null;
            var start = Millis("startTime");
            var end = Millis("endTime");
            if (start != null && end != null && end < start)
                return BadRequest("Start time must be before end time");
            if (body.Bool("enableAutoReply") == true && string.IsNullOrEmpty(body.Str("responseBodyPlainText"))
                && string.IsNullOrEmpty(body.Str("responseBodyHtml")))
                return BadRequest("Vacation responder body is required");
            var settings = new JsonObject
            {
                ["enableAutoReply"] = body.Bool("enableAutoReply") == true,
                ["responseSubject"] = body.Str("responseSubject"),
                ["responseBodyPlainText"] = body.Str("responseBodyPlainText"),
                ["responseBodyHtml"] = body.Str("responseBodyHtml"),
                ["restrictToContacts"] = body.Bool("restrictToContacts") == true,
                ["restrictToDomain"] = body.Bool("restrictToDomain") == true,
            };
            if (start != null) settings["startTime"] = start.Value.ToString(CultureInfo.InvariantCulture);
            if (end != null) settings["endTime"] = end.Value.ToString(CultureInfo.InvariantCulture);
            foreach (var key in settings.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) settings.Remove(key);
            lock (store.Gate)
            {
                // The settings are only stored and echoed back: nothing in these routes sends an
                // automatic reply to incoming mail, as Gmail's vacation responder does.
                box!.Vacation = settings;
                store.Save();
            }
            app.Logger.LogInformation("[gmail] vacation responder of {Email} {State}", box.Email,
                settings["enableAutoReply"]!.GetValue<bool>() ? "on" : "off");
            return Results.Json(settings.DeepClone());
        });

        // ---- test control ----------------------------------------------------------------------

        // Puts a message into a mailbox as delivered mail: the body is the RFC 822 message itself;
        // ?labelIds=INBOX,UNREAD (the default) and ?internalDateSource=dateHeader|receivedTime.
        app.MapPost("/_test/gmail/{email}/messages", async (string email, HttpContext ctx) =>
        {
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0) return BadRequest("The body must be an RFC 822 message.");
            var labels = ctx.Request.Query["labelIds"].ToString() is { Length: > 0 } given
                ? given.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : new List<string> { "INBOX", "UNREAD" };
            var source = ctx.Request.Query["internalDateSource"].ToString() is { Length: > 0 } s ? s : "dateHeader";
            lock (store.Gate)
            {
                var key = email.Trim().ToLowerInvariant();
                // Unlike the Gmail routes, these need no token, and a POST for an address with no
                // mailbox creates that mailbox.
                if (!store.State.Gmail.TryGetValue(key, out var box))
                    store.State.Gmail[key] = box = new GmailMailbox { Email = key };
                var bad = labels.FirstOrDefault(l => !box.LabelExists(l));
                if (bad != null) return BadRequest("Invalid label: " + bad);
                GmailMessage message;
                try { message = Add(store, box, bytes, labels, InternalDate(source, bytes), null); }
                catch (FormatException) { return BadRequest("Invalid raw message"); }
                store.Save();
                return Results.Json(Short(message));
            }
        });

        app.MapGet("/_test/gmail/{email}/messages", (string email) =>
        {
            lock (store.Gate)
            {
                if (!store.State.Gmail.TryGetValue(email.Trim(), out var box)) return NotFound();
                return Results.Json(new JsonArray(box.Messages.OrderByDescending(m => m.InternalDate).Select(m =>
                {
                    var p = m.Parsed();
                    return (JsonNode)new JsonObject
                    {
                        ["id"] = m.Id,
                        ["threadId"] = m.ThreadId,
                        ["labelIds"] = new JsonArray(m.LabelIds.Select(l => (JsonNode)l).ToArray()),
                        ["subject"] = p.Subject,
                        ["from"] = p.From.ToString(),
                        ["to"] = p.To.ToString(),
                        ["internalDate"] = m.InternalDate,
                    };
                }).ToArray()));
            }
        });

        app.MapGet("/_test/gmail/{email}/labels", (string email) =>
        {
            lock (store.Gate)
                return store.State.Gmail.TryGetValue(email.Trim(), out var box)
                    ? Results.Json(box.Labels)
                    : NotFound();
        });

        app.MapGet("/_test/gmail/{email}/vacation", (string email) =>
        {
            lock (store.Gate)
                return store.State.Gmail.TryGetValue(email.Trim(), out var box)
                    ? Results.Json(box.Vacation?.DeepClone() ?? new JsonObject { ["enableAutoReply"] = false })
                    : NotFound();
        });
    }

    /// <summary>A few delivered messages for a configured account's new mailbox.</summary>
    public static void Seed(StateStore store, string email)
    {
        var box = new GmailMailbox { Email = email };
        store.State.Gmail[email] = box;
        var now = DateTimeOffset.UtcNow;
        (string From, string Subject, string Text, TimeSpan Age, string[] Labels)[] seed =
        {
            ("Asha Rao <asha.rao@alvenix.test>", "Quarterly numbers",
                "Hi,\n\nthe quarterly numbers are in the shared folder. Could you look at the travel costs before Friday?\n\nAsha",
                TimeSpan.FromHours(3), new[] { "INBOX", "UNREAD", "IMPORTANT" }),
            ("Vikram Shah <vikram.shah@alvenix.test>", "Site visit on Tuesday",
                "Hello,\n\nthe site visit is confirmed for Tuesday at 10:00. I will bring the drawings.\n\nVikram",
                TimeSpan.FromDays(1), new[] { "INBOX" }),
            ("Meera Iyer <meera.iyer@alvenix.test>", "Offer for the new client",
                "Hi,\n\nthe offer for the new client is ready for review. Prices are as agreed last week.\n\nMeera",
                TimeSpan.FromDays(3), new[] { "INBOX", "STARRED" }),
        };
        foreach (var (from, subject, text, age, labels) in seed)
        {
            var m = new MimeMessage();
            m.From.Add(MailboxAddress.Parse(from));
            m.To.Add(MailboxAddress.Parse(email));
            m.Subject = subject;
            m.Date = now - age;
            m.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("alvenix.test");
            m.Body = new TextPart("plain") { Text = text };
            Add(store, box, ToBytes(m), labels.ToList(), (now - age).ToUnixTimeMilliseconds(), null);
        }
    }

    // ---- helpers -----------------------------------------------------------------------------

    private static bool NameTaken(GmailMailbox box, string name, string? exceptId) =>
        GmailMailbox.SystemLabels.Contains(name.ToUpperInvariant())
        || name.Equals("Sent", StringComparison.OrdinalIgnoreCase) || name.Equals("Drafts", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Spam", StringComparison.OrdinalIgnoreCase) || name.Equals("Trash", StringComparison.OrdinalIgnoreCase)
        || box.Labels.Any(l => l.Id != exceptId && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    private static bool TryRaw(JsonObject body, out byte[] bytes, out string error)
    {
        bytes = Array.Empty<byte>();
        error = "'raw' RFC822 payload message string or uploading message via /upload/* URL required";
        var raw = body.Str("raw");
        if (string.IsNullOrEmpty(raw)) return false;
        try { bytes = B64.FromUrl(raw); }
        catch (FormatException) { error = "Invalid value for ByteString: raw"; return false; }
        return bytes.Length > 0;
    }

    private static byte[] ToBytes(MimeMessage m)
    {
        using var ms = new MemoryStream();
        m.WriteTo(FormatOptions.Default, ms);
        return ms.ToArray();
    }

    private static long InternalDate(string? source, byte[] bytes)
    {
        if (string.Equals(source, "dateHeader", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var m = MimeMessage.Load(new MemoryStream(bytes));
                if (m.Headers.Contains(HeaderId.Date)) return m.Date.ToUnixTimeMilliseconds();
            }
            catch (FormatException) { }
        }
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Files a message: a new id, the thread of the message it answers (by In-Reply-To/References)
    /// or a thread of its own. Call under the store's lock.
    /// </summary>
    private static GmailMessage Add(StateStore store, GmailMailbox box, byte[] bytes, List<string> labels, long internalDate, string? threadId)
    {
        var message = new GmailMessage
        {
            Id = (store.State.NextMessage++).ToString("x16", CultureInfo.InvariantCulture),
            Raw = Convert.ToBase64String(bytes),
            LabelIds = labels.Distinct().ToList(),
            InternalDate = internalDate,
            HistoryId = ++store.State.HistoryId,
        };
        var parsed = message.Parsed();
        var refs = new List<string>();
        if (!string.IsNullOrEmpty(parsed.InReplyTo)) refs.Add(parsed.InReplyTo);
        refs.AddRange(parsed.References);
        var parent = box.Messages.FirstOrDefault(m => refs.Contains(m.Parsed().MessageId ?? "\0"));
        // A given threadId is used whenever a message in this mailbox already carries it;
        // otherwise the first message whose Message-ID appears in In-Reply-To or References
        // supplies the thread. Subject is never compared, while Gmail also needs matching subjects
        // before it joins a message to a thread.
        message.ThreadId = threadId is { Length: > 0 } && box.Messages.Any(m => m.ThreadId == threadId)
            ? threadId
            : parent?.ThreadId ?? message.Id;
        box.Messages.Add(message);
        return message;
    }

    private static JsonObject Short(GmailMessage m) => new()
    {
        ["id"] = m.Id,
        ["threadId"] = m.ThreadId,
        ["labelIds"] = new JsonArray(m.LabelIds.Select(l => (JsonNode)l).ToArray()),
    };

    private static JsonObject MessageJson(GmailMessage m, string format, List<string>? metadataHeaders)
    {
        var json = new JsonObject
        {
            ["id"] = m.Id,
            ["threadId"] = m.ThreadId,
            ["labelIds"] = new JsonArray(m.LabelIds.Select(l => (JsonNode)l).ToArray()),
            ["snippet"] = m.Snippet(),
            ["sizeEstimate"] = m.SizeEstimate,
            ["historyId"] = m.HistoryId.ToString(CultureInfo.InvariantCulture),
            ["internalDate"] = m.InternalDate.ToString(CultureInfo.InvariantCulture),
        };
        var parsed = m.Parsed();
        switch (format)
        {
            case "raw":
                json["raw"] = B64.Url(m.Bytes());
                break;
            case "metadata":
                json["payload"] = new JsonObject
                {
                    ["partId"] = "",
                    ["mimeType"] = parsed.Body?.ContentType.MimeType ?? "text/plain",
                    ["filename"] = "",
                    ["headers"] = Headers(parsed.Headers, metadataHeaders),
                };
                break;
            case "full":
                json["payload"] = Part(parsed.Body, parsed.Headers, "");
                break;
        }
        return json;
    }

    private static JsonArray Headers(HeaderList headers, List<string>? only)
    {
        var list = new JsonArray();
        foreach (var h in headers)
        {
            if (only is { Count: > 0 } && !only.Contains(h.Field, StringComparer.OrdinalIgnoreCase)) continue;
            list.Add(new JsonObject { ["name"] = h.Field, ["value"] = GmailMessage.HeaderValue(h) });
        }
        return list;
    }

    /// <summary>The MIME tree as users.messages.get format=full gives it.</summary>
    private static JsonObject Part(MimeEntity? entity, HeaderList? messageHeaders, string partId)
    {
        var json = new JsonObject
        {
            ["partId"] = partId,
            ["mimeType"] = entity?.ContentType.MimeType ?? "text/plain",
            ["filename"] = (entity as MimePart)?.FileName ?? "",
            ["headers"] = Headers(messageHeaders ?? entity?.Headers ?? new HeaderList(), null),
        };
        if (entity is Multipart multipart)
        {
            json["body"] = new JsonObject { ["size"] = 0 };
            var parts = new JsonArray();
            for (var i = 0; i < multipart.Count; i++)
                parts.Add(Part(multipart[i], null, partId.Length == 0 ? i.ToString(CultureInfo.InvariantCulture) : $"{partId}.{i}"));
            json["parts"] = parts;
        }
        else if (entity is MimePart part)
        {
            using var ms = new MemoryStream();
            part.Content?.DecodeTo(ms);
            json["body"] = new JsonObject { ["size"] = ms.Length, ["data"] = B64.Url(ms.ToArray()) };
        }
        else if (entity is MessagePart rfc822)
        {
            using var ms = new MemoryStream();
            rfc822.Message?.WriteTo(ms);
            json["body"] = new JsonObject { ["size"] = ms.Length, ["data"] = B64.Url(ms.ToArray()) };
        }
        return json;
    }

    private static JsonObject SystemLabelJson(string id, GmailMailbox? counts)
    {
        var json = new JsonObject { ["id"] = id, ["name"] = id, ["type"] = "system" };
        if (id is "INBOX" or "SENT" or "DRAFT" or "SPAM" or "TRASH" or "STARRED" or "IMPORTANT" or "UNREAD" or "CHAT")
        {
            if (id is not ("SENT" or "DRAFT" or "SPAM" or "TRASH" or "UNREAD" or "CHAT")) json["messageListVisibility"] = "hide";
            json["labelListVisibility"] = id is "SPAM" or "TRASH" or "CHAT" ? "labelHide" : "labelShow";
        }
        if (counts != null) AddCounts(json, id, counts);
        return json;
    }

    private static JsonObject LabelJson(GmailLabel l, GmailMailbox? counts)
    {
        var json = new JsonObject { ["id"] = l.Id, ["name"] = l.Name, ["type"] = "user" };
        if (l.MessageListVisibility != null) json["messageListVisibility"] = l.MessageListVisibility;
        if (l.LabelListVisibility != null) json["labelListVisibility"] = l.LabelListVisibility;
        if (counts != null) AddCounts(json, l.Id, counts);
        return json;
    }

    private static void AddCounts(JsonObject json, string id, GmailMailbox box)
    {
        var with = box.Messages.Where(m => m.LabelIds.Contains(id)).ToList();
        json["messagesTotal"] = with.Count;
        json["messagesUnread"] = with.Count(m => m.LabelIds.Contains("UNREAD"));
        json["threadsTotal"] = with.Select(m => m.ThreadId).Distinct().Count();
        json["threadsUnread"] = with.Where(m => m.LabelIds.Contains("UNREAD")).Select(m => m.ThreadId).Distinct().Count();
    }

    /// <summary>
    /// The part of Gmail's search language the stand-in understands: newer_than:/older_than: (d, m, y),
    /// after:/before: (yyyy/mm/dd), is:unread|read|starred|important, in:/label:, from:, to:, cc:,
    /// subject:, rfc822msgid:, has:attachment, and plain words (all must occur). "-" negates a term.
    /// </summary>
    private static class Query
    {
        public static Func<GmailMessage, bool> Parse(string? q, GmailMailbox box)
        {
            var tests = new List<Func<GmailMessage, bool>>();
            foreach (Match token in Regex.Matches(q ?? "", "(-?)([a-zA-Z0-9_]+:)?(\"[^\"]*\"|\\S+)"))
            {
                var negate = token.Groups[1].Value == "-";
                var op = token.Groups[2].Value.TrimEnd(':').ToLowerInvariant();
                var value = token.Groups[3].Value.Trim('"');
                var test = Term(op, value, box);
                tests.Add(negate ? m => !test(m) : test);
            }
            return m => tests.All(t => t(m));
        }

        private static Func<GmailMessage, bool> Term(string op, string value, GmailMailbox box)
        {
            var v = value.ToLowerInvariant();
            switch (op)
            {
                case "newer_than":
                case "older_than":
                {
                    var cut = DateTimeOffset.UtcNow - Age(v);
                    var ms = cut.ToUnixTimeMilliseconds();
                    return op == "newer_than" ? m => m.InternalDate >= ms : m => m.InternalDate < ms;
                }
                case "after":
                case "before":
                {
                    // A date is taken as midnight UTC, while Gmail reads these dates as midnight
                    // US Pacific time, so mail received within several hours of the day boundary
                    // can fall on the other side of the cut here.
                    if (!DateTime.TryParseExact(v, new[] { "yyyy/M/d", "yyyy-M-d", "M/d/yyyy" }, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day))
                    {
                        if (!long.TryParse(v, out var seconds)) throw new FormatException("Invalid date: " + value);
                        day = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
                    }
                    var ms = new DateTimeOffset(day, TimeSpan.Zero).ToUnixTimeMilliseconds();
                    return op == "after" ? m => m.InternalDate >= ms : m => m.InternalDate < ms;
                }
                case "is":
                    // Any is: value other than the four listed matches no message, though Gmail
                    // also knows others, such as is:snoozed and is:muted.
                    return v switch
                    {
                        "unread" => m => m.LabelIds.Contains("UNREAD"),
                        "read" => m => !m.LabelIds.Contains("UNREAD"),
                        "starred" => m => m.LabelIds.Contains("STARRED"),
                        "important" => m => m.LabelIds.Contains("IMPORTANT"),
                        _ => _ => false,
                    };
                case "in":
                case "label":
                {
                    if (v == "anywhere") return _ => true;
                    var id = v switch
                    {
                        "inbox" => "INBOX", "sent" => "SENT", "drafts" or "draft" => "DRAFT", "spam" => "SPAM",
                        "trash" => "TRASH", "starred" => "STARRED", "important" => "IMPORTANT", "unread" => "UNREAD",
                        _ => box.Labels.FirstOrDefault(l => string.Equals(l.Name, value, StringComparison.OrdinalIgnoreCase)
                                                            || string.Equals(l.Name.Replace(' ', '-'), value, StringComparison.OrdinalIgnoreCase))?.Id,
                    };
                    return id == null ? _ => false : m => m.LabelIds.Contains(id);
                }
                case "from": return m => m.Parsed().From.ToString().Contains(v, StringComparison.OrdinalIgnoreCase);
                case "to": return m => m.Parsed().To.ToString().Contains(v, StringComparison.OrdinalIgnoreCase);
                case "cc": return m => m.Parsed().Cc.ToString().Contains(v, StringComparison.OrdinalIgnoreCase);
                case "subject": return m => (m.Parsed().Subject ?? "").Contains(v, StringComparison.OrdinalIgnoreCase);
                case "rfc822msgid":
                    return m => string.Equals(m.Parsed().MessageId, v.Trim('<', '>'), StringComparison.OrdinalIgnoreCase);
                case "has":
                    return v == "attachment" ? m => m.Parsed().Attachments.Any() : _ => false;
                case "":
                    // A plain word matches as a substring anywhere in the search text, so "port"
                    // also finds "report", which Gmail's word-based search would not.
                    return m => m.SearchText().Contains(v, StringComparison.OrdinalIgnoreCase);
                default:
                    // An operator the stand-in does not know is searched for as text, as Gmail does.
                    return m => m.SearchText().Contains(op + ":" + v, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static TimeSpan Age(string v)
        {
            var m = Regex.Match(v, "^(\\d+)([dmy])$");
            if (!m.Success) throw new FormatException("Invalid time period: " + v);
            var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value switch
            {
                "d" => TimeSpan.FromDays(n),
                "m" => TimeSpan.FromDays(30 * n),
                _ => TimeSpan.FromDays(365 * n),
            };
        }
    }
}
