// Stand-in for the Telnotor Portal API's /portal/api/v1 routes other than Records and support:
// registration and billing (the unpaid, read-only answer), feature flags, the company signature,
// reply templates, out of office, server mail rules, shared mailboxes, large-file links, company
// contact lists, blocked senders, account transfers (QR), meeting links and profile photos.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServer;

public static class PortalRoutes
{
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static void Map(WebApplication app)
    {
        var v1 = app.MapGroup("/portal/api/v1");
        var me = v1.MapGroup("/me");

        // ---- registration, billing, features ----------------------------------------------------

        me.MapGet("/registration", async (HttpContext ctx, Store store) =>
        {
            // As the portal: no answer without a valid sign-in, which is how the app learns its sign-in is lost.
            if (!await Http.SignedInAsync(ctx)) return Results.Unauthorized();
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var a = store.State.Access;
                return Results.Json(new
                {
                    isRegistered = a.IsRegistered,
                    isActive = a.IsActive,
                    effectiveAccessLevel = a.Level,
                    readOnlyUntil = a.ReadOnlyUntil,
                    email = caller.Email,
                    company = store.State.Company.Name,
                });
            }
        });

        me.MapGet("/billing-summary", (Store store) =>
        {
            lock (store.Gate)
            {
                var s = store.State;
                var paid = s.Access.Level == "Full" && s.Access.IsActive && s.Access.IsRegistered;
                var features = new List<object>();
                decimal usage = 0;
                void Add(string code, decimal quantity, string unit, decimal price)
                {
                    if (quantity <= 0) return;
                    var cost = Math.Round(quantity * price, 2);
                    usage += cost;
                    features.Add(new { featureCode = code, quantity, unit, costInr = cost });
                }
                Add("AiAssist", s.Usage.AiCalls + s.Usage.MlCalls, "calls", 0.50m);
                Add("VoiceStt", (decimal)Math.Round(s.Usage.SttSeconds / 60.0, 2), "min", 1.20m);
                Add("VoiceTts", s.Usage.TtsChars / 1000m, "k chars", 0.80m);

                if (!paid)
                {
                    // Registered and active, but nothing paid: no credit, so AI stays off.
                    return Results.Json(new
                    {
                        billingTier = "Unpaid",
                        mode = "Trial",
                        renewalDate = (DateTimeOffset?)null,
                        creditInitialInr = 0m,
                        creditRemainingInr = 0m,
                        creditUsedPercent = 100m,
                        creditLow = true,
                        monthUsageInr = usage,
                        gstApplied = false,
                        storageUsedBytes = store.StoredBytes(),
                        storageCapGb = 1,
                        byFeature = features,
                    });
                }

                var seat = 499m * Math.Max(1, s.People.Count);
                var gst = Math.Round((usage + seat) * 0.18m, 2);
                return Results.Json(new
                {
                    billingTier = "Standard",
                    mode = "Active",
                    renewalDate = (s.Access.PaidSince ?? DateTimeOffset.UtcNow).AddMonths(1),
                    monthUsageInr = usage,
                    seatChargeInr = seat,
                    estimatedGstInr = gst,
                    estimatedTotalInr = usage + seat + gst,
                    gstApplied = true,
                    storageUsedBytes = store.StoredBytes(),
                    storageCapGb = 10,
                    byFeature = features,
                });
            }
        });

        v1.MapGet("/features/me", (Store store) => Results.Json(Features(store)));

        // ---- company signature --------------------------------------------------------------------

        me.MapGet("/email-signature", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var sig = store.State.CompanySignature;
                if (sig == null) return Results.NotFound();
                var person = store.State.People.FirstOrDefault(x => x.Email.Equals(caller.Email, StringComparison.OrdinalIgnoreCase));
                var html = (sig.Html ?? "")
                    .Replace("{{name}}", System.Net.WebUtility.HtmlEncode(caller.Name))
                    .Replace("{{email}}", System.Net.WebUtility.HtmlEncode(caller.Email))
                    .Replace("{{title}}", System.Net.WebUtility.HtmlEncode(person?.Title ?? ""))
                    .Replace("{{company}}", System.Net.WebUtility.HtmlEncode(store.State.Company.Name));
                return Results.Json(new { enabled = sig.Enabled, html, allowPersonalLine = sig.AllowPersonalLine });
            }
        });

        // ---- reply templates ---------------------------------------------------------------------

        me.MapGet("/reply-templates", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var all = store.State.Templates;
                return Results.Json(new
                {
                    company = all.Where(t => t.IsCompany).OrderBy(t => t.Name).Select(TemplateJson),
                    personal = all.Where(t => !t.IsCompany && t.Owner == caller.Email).OrderBy(t => t.Name).Select(TemplateJson),
                    me = new { name = caller.Name, company = store.State.Company.Name },
                });
            }
        });

        me.MapPost("/reply-templates", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (ValidateTemplate(body) is { } problem) return Http.Error(400, problem);
            lock (store.Gate)
            {
                var t = new TemplateData
                {
                    Id = Guid.NewGuid(), Owner = caller.Email, IsCompany = false,
                    Name = Http.Str(body, "name")!.Trim(), Subject = Http.Str(body, "subject"),
                    Body = Http.Str(body, "body")!, UpdatedAt = DateTimeOffset.UtcNow,
                };
                store.State.Templates.Add(t);
                store.Save();
                return Results.Json(TemplateJson(t), statusCode: 201);
            }
        });

        me.MapPut("/reply-templates/{id:guid}", async (Guid id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (ValidateTemplate(body) is { } problem) return Http.Error(400, problem);
            lock (store.Gate)
            {
                var t = store.State.Templates.FirstOrDefault(x => x.Id == id);
                if (t == null || (!t.IsCompany && t.Owner != caller.Email)) return Http.Error(404, "That template no longer exists.");
                if (t.IsCompany) return Http.Error(403, "Company templates are changed by your administrator.");
                t.Name = Http.Str(body, "name")!.Trim();
                t.Subject = Http.Str(body, "subject");
                t.Body = Http.Str(body, "body")!;
                t.UpdatedAt = DateTimeOffset.UtcNow;
                store.Save();
                return Results.Json(TemplateJson(t));
            }
        });

        me.MapDelete("/reply-templates/{id:guid}", (Guid id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var t = store.State.Templates.FirstOrDefault(x => x.Id == id);
                if (t == null || (!t.IsCompany && t.Owner != caller.Email)) return Results.NotFound();
                if (t.IsCompany) return Http.Error(403, "Company templates are removed by your administrator.");
                store.State.Templates.Remove(t);
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- out of office -----------------------------------------------------------------------

        me.MapGet("/out-of-office", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    available = true,
                    items = store.State.OutOfOffice.Where(o => o.Owner == caller.Email)
                        .OrderBy(o => o.MailboxAddress).Select(OutOfOfficeJson).ToList(),
                });
            }
        });

        me.MapPut("/out-of-office/{mailbox}", async (string mailbox, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (body == null) return Http.Error(400, "The out-of-office setting could not be read.");
            var address = mailbox.Trim().ToLowerInvariant();
            if (!address.Contains('@')) return Http.Error(400, "That is not a mailbox address.");

            var enabled = Http.Bool(body, "enabled");
            var method = EnumName(body["method"], new[] { "Responder", "Gmail" }) ?? "Responder";
            var audience = EnumName(body["audience"], new[] { "Everyone", "CompanyOnly" }) ?? "Everyone";
            var startsAt = Http.DateOf(body, "startsAt");
            var endsAt = Http.DateOf(body, "endsAt");
            if (startsAt is { } s0 && endsAt is { } e0 && e0 <= s0)
                return Http.Error(400, "The end of your time away is before its start.");
            if (enabled && string.IsNullOrWhiteSpace(Http.Str(body, "externalMessage")) && string.IsNullOrWhiteSpace(Http.Str(body, "internalMessage")))
                return Http.Error(400, "Write the message people get while you're away.");
            var server = body["server"] is JsonObject so ? so.Deserialize<ServerData>(Store.Json) : null;
            if (enabled && method == "Responder" && !Http.Bool(body, "consent"))
                return Http.Error(400, "Tick \"I agree\" so TelnoTor may sign in to your mailbox to send the replies.");

            lock (store.Gate)
            {
                var row = store.State.OutOfOffice.FirstOrDefault(o => o.Owner == caller.Email && o.MailboxAddress == address);
                if (row == null)
                {
                    row = new OutOfOfficeData { Owner = caller.Email, MailboxAddress = address };
                    store.State.OutOfOffice.Add(row);
                }
                row.Method = method;
                row.Enabled = enabled;
                row.StartsAt = startsAt;
                row.EndsAt = endsAt;
                row.TimeZone = Http.Str(body, "timeZone");
                row.Audience = audience;
                row.InternalMessage = Http.Str(body, "internalMessage") ?? "";
                row.ExternalMessage = Http.Str(body, "externalMessage") ?? "";
                if (Http.Bool(body, "consent")) row.ConsentAt = DateTimeOffset.UtcNow;
                // Turned off or Gmail: the server keeps no login. Turned on: the login sent now
                // replaces the old one; one sent without a password keeps the stored password.
                if (!enabled || method == "Gmail") row.Server = null;
                else if (server != null)
                {
                    if (string.IsNullOrEmpty(server.Password)) server.Password = row.Server?.Password;
                    row.Server = server;
                }
                row.UpdatedAt = DateTimeOffset.UtcNow;
                store.Save();
                return Results.Json(OutOfOfficeJson(row));
            }
        });

        me.MapDelete("/out-of-office/{mailbox}", (string mailbox, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var address = mailbox.Trim().ToLowerInvariant();
            lock (store.Gate)
            {
                store.State.OutOfOffice.RemoveAll(o => o.Owner == caller.Email && o.MailboxAddress == address);
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- server-side mail rules --------------------------------------------------------------

        me.MapGet("/mail-rules", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    available = true,
                    items = store.State.RuleSets.Where(r => r.Owner == caller.Email).OrderBy(r => r.MailboxAddress)
                        .Select(RuleSetJson).ToList(),
                });
            }
        });

        me.MapPut("/mail-rules/{mailbox}", async (string mailbox, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (body == null) return Http.Error(400, "The rules could not be read.");
            var address = mailbox.Trim().ToLowerInvariant();
            var rules = body["rules"] as JsonArray ?? new JsonArray();
            var serverRules = Http.Bool(body, "serverRules");

            lock (store.Gate)
            {
                if (!serverRules)
                {
                    // No rules on the server: the set and its password are dropped.
                    store.State.RuleSets.RemoveAll(r => r.Owner == caller.Email && r.MailboxAddress == address);
                    store.Save();
                    return Results.NoContent();
                }
                var imap = body["imap"] as JsonObject;
                var password = Http.Str(imap, "password");
                if (imap == null || string.IsNullOrEmpty(password))
                    return Http.Error(400, "Rules on the server need your mailbox password; save them again from the app.");
                foreach (var rule in rules)
                    if (rule is not JsonObject r || string.IsNullOrWhiteSpace(Http.Str(r, "name")))
                        return Http.Error(400, "Every rule needs a name.");

                var set = store.State.RuleSets.FirstOrDefault(r => r.Owner == caller.Email && r.MailboxAddress == address);
                if (set == null)
                {
                    set = new RuleSetData { Owner = caller.Email, MailboxAddress = address };
                    store.State.RuleSets.Add(set);
                }
                set.Rules = (JsonArray)rules.DeepClone();
                set.Imap = new ServerData
                {
                    ImapHost = Http.Str(imap, "host") ?? "",
                    ImapPort = imap["port"] is JsonValue pv && pv.TryGetValue<int>(out var port) ? port : 0,
                    ImapSecurity = Http.Str(imap, "security") ?? "",
                    Username = Http.Str(imap, "username") ?? address,
                    Password = password,
                };
                set.UpdatedAt = DateTimeOffset.UtcNow;
                store.Save();
                return Results.Json(RuleSetJson(set));
            }
        });

        // ---- shared mailboxes --------------------------------------------------------------------

        me.MapGet("/shared-mailboxes", (string? have, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            // "have" lists id:credentialsVersion the app already holds; those come back without the password.
            var held = (have ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.Split(':'))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x[0], x => x[1]);
            lock (store.Gate)
            {
                return Results.Json(store.State.SharedMailboxes.Where(m => Granted(m, caller)).Select(m => new
                {
                    id = m.Id,
                    address = m.Address,
                    displayName = m.DisplayName,
                    imapHost = m.ImapHost,
                    imapPort = m.ImapPort,
                    smtpHost = m.SmtpHost,
                    smtpPort = m.SmtpPort,
                    username = m.Username,
                    credentialsVersion = m.CredentialsVersion,
                    password = held.TryGetValue(m.Id, out var v) && v == m.CredentialsVersion.ToString() ? null : m.Password,
                }).ToList());
            }
        });

        me.MapPost("/shared-mailboxes/{id}/replies", async (string id, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            var messageId = Http.Str(body, "messageId")?.Trim();
            if (string.IsNullOrEmpty(messageId)) return Http.Error(400, "messageId is required.");
            lock (store.Gate)
            {
                var mailbox = store.State.SharedMailboxes.FirstOrDefault(m => m.Id == id);
                if (mailbox == null) return Http.Error(404, "No such shared mailbox.");
                if (!Granted(mailbox, caller)) return Http.Error(403, "This shared mailbox isn't granted to you.");
                // The first reply is the one recorded.
                if (!store.State.SharedReplies.Any(r => r.MailboxId == id && r.MessageId == messageId))
                {
                    store.State.SharedReplies.Add(new SharedReplyData
                    {
                        MailboxId = id, MessageId = messageId, RepliedBy = caller.Name, RepliedAt = DateTimeOffset.UtcNow,
                    });
                    store.Save();
                }
                return Results.NoContent();
            }
        });

        me.MapGet("/shared-mailboxes/{id}/replies", (string id, string? ids, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var wanted = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
            lock (store.Gate)
            {
                var mailbox = store.State.SharedMailboxes.FirstOrDefault(m => m.Id == id);
                if (mailbox == null) return Http.Error(404, "No such shared mailbox.");
                if (!Granted(mailbox, caller)) return Http.Error(403, "This shared mailbox isn't granted to you.");
                return Results.Json(store.State.SharedReplies.Where(r => r.MailboxId == id && wanted.Contains(r.MessageId))
                    .Select(r => new { messageId = r.MessageId, repliedBy = r.RepliedBy, repliedAt = r.RepliedAt }).ToList());
            }
        });

        // ---- large files -------------------------------------------------------------------------

        me.MapPut("/large-files", async (string? name, int? days, HttpContext ctx, Store store, StandInOptions options) =>
        {
            var caller = Http.Me(ctx);
            var fileName = Path.GetFileName(name ?? "").Trim();
            if (fileName.Length == 0) return Http.Error(400, "The file needs a name.");
            if (days is not { } d || d < 1 || d > 30) return Http.Error(400, "A link can last from 1 to 30 days.");
            var bytes = await Http.ReadBodyAsync(ctx.Request, options.LargeFileMaxBytes);
            if (bytes == null) return Results.StatusCode(413);
            if (bytes.Length == 0) return Http.Error(400, "The file is empty.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            var now = DateTimeOffset.UtcNow;
            var blob = store.PutBlob(bytes);
            lock (store.Gate)
            {
                var file = new LargeFileData
                {
                    Token = token, Owner = caller.Email, FileName = fileName, SizeBytes = bytes.Length,
                    BlobId = blob, UploadedAt = now, ExpiresAt = now.AddDays(d),
                };
                store.State.LargeFiles.Add(file);
                store.Save();
                return Results.Json(new
                {
                    url = $"{Http.BaseUrl(ctx)}/files/{token}/{Uri.EscapeDataString(fileName)}",
                    fileName,
                    sizeBytes = file.SizeBytes,
                    expiresAt = file.ExpiresAt,
                });
            }
        });

        // The download link a large-file line carries.
        app.MapGet("/files/{token}/{name}", (string token, string name, Store store) =>
        {
            LargeFileData? file;
            lock (store.Gate) file = store.State.LargeFiles.FirstOrDefault(f => f.Token == token);
            if (file == null) return Results.NotFound();
            if (file.ExpiresAt < DateTimeOffset.UtcNow) return Results.Text("This link has expired.", statusCode: 410);
            var bytes = store.GetBlob(file.BlobId);
            return bytes == null ? Results.NotFound() : Results.File(bytes, "application/octet-stream", file.FileName);
        });

        // ---- company contact lists ---------------------------------------------------------------

        me.MapGet("/contact-lists", (Store store) =>
        {
            lock (store.Gate)
            {
                var lists = store.State.CompanyContactLists.Select(l =>
                {
                    var copy = (JsonObject)l.DeepClone();
                    copy["isCompany"] = true;
                    return copy;
                }).ToList();
                return Results.Json(new { lists });
            }
        });

        // ---- blocked senders ---------------------------------------------------------------------

        me.MapGet("/blocked-senders", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    company = store.State.CompanyBlocks.Select(b => new { value = b.Value, reason = b.Reason }).ToList(),
                    personal = store.State.PersonalBlocks.Where(b => b.Owner == caller.Email)
                        .OrderBy(b => b.MailboxAddress).ThenBy(b => b.Value)
                        .Select(b => new { mailboxAddress = b.MailboxAddress, value = b.Value, addedAt = b.AddedAt }).ToList(),
                });
            }
        });

        me.MapPost("/blocked-senders/{mailbox}", async (string mailbox, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            var value = NormalizeBlock(Http.Str(body, "value"));
            if (value == null) return Http.Error(400, "That is not an address or a domain.");
            var address = mailbox.Trim().ToLowerInvariant();
            lock (store.Gate)
            {
                var domain = store.State.Company.Domain.ToLowerInvariant();
                var inCompany = value == "@" + domain
                                || (domain.Length > 0 && value.EndsWith("@" + domain))
                                || store.State.People.Any(x => x.Email.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (inCompany)
                    return Http.Error(400, $"{value} is in your company, so it can't be blocked.");
                if (!store.State.PersonalBlocks.Any(b => b.Owner == caller.Email && b.MailboxAddress == address && b.Value == value))
                {
                    store.State.PersonalBlocks.Add(new PersonalBlockData
                    {
                        Owner = caller.Email, MailboxAddress = address, Value = value, AddedAt = DateTimeOffset.UtcNow,
                    });
                    store.Save();
                }
                return Results.NoContent();
            }
        });

        me.MapDelete("/blocked-senders/{mailbox}", (string mailbox, string? value, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var v = NormalizeBlock(value);
            var address = mailbox.Trim().ToLowerInvariant();
            lock (store.Gate)
            {
                store.State.PersonalBlocks.RemoveAll(b => b.Owner == caller.Email && b.MailboxAddress == address && b.Value == v);
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- account transfer (QR) ---------------------------------------------------------------

        me.MapPost("/account-transfers", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            if (string.IsNullOrWhiteSpace(Http.Str(body, "email")))
                return Http.Error(400, "The account to transfer has no address.");
            var code = string.Concat(Enumerable.Range(0, 10).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));
            var now = DateTimeOffset.UtcNow;
            lock (store.Gate)
            {
                store.State.Transfers.RemoveAll(t => t.ExpiresAt < now);
                store.State.Transfers.Add(new TransferData
                {
                    Code = code, Owner = caller.Email, Payload = body!, CreatedAt = now, ExpiresAt = now.AddMinutes(5),
                });
                store.Save();
            }
            return Results.Json(new { code, expiresAt = now.AddMinutes(5) }, statusCode: 201);
        });

        me.MapDelete("/account-transfers/{code}", (string code, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var removed = store.State.Transfers.RemoveAll(t => t.Code == code && t.Owner == caller.Email);
                store.Save();
                return removed > 0 ? Results.NoContent() : Results.NotFound();
            }
        });

        // What the phone app calls with the code it scanned: the account, once, before it expires.
        v1.MapPost("/account-transfers/{code}/redeem", (string code, Store store) =>
        {
            lock (store.Gate)
            {
                var t = store.State.Transfers.FirstOrDefault(x => x.Code == code);
                if (t == null) return Http.Error(404, "Unknown transfer code.");
                if (t.Redeemed || t.ExpiresAt < DateTimeOffset.UtcNow) return Http.Error(410, "This code has expired; make a new one on the computer.");
                t.Redeemed = true;
                store.Save();
                return Results.Json(t.Payload);
            }
        });

        // ---- meeting links -----------------------------------------------------------------------

        me.MapPost("/meeting-links", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            var starts = Http.DateOf(body, "startsAt");
            var ends = Http.DateOf(body, "endsAt");
            if (starts == null || ends == null) return Http.Error(400, "The meeting needs a start and an end.");
            if (ends <= starts) return Http.Error(400, "The meeting ends before it starts.");
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            var meeting = new MeetingData
            {
                Code = code, Owner = caller.Email, Title = Http.Str(body, "title") ?? "Meeting",
                StartsAt = starts.Value.UtcDateTime, EndsAt = ends.Value.UtcDateTime,
                Attendees = (body!["attendees"] as JsonArray)?.Select(a => a?.GetValue<string>() ?? "").Where(a => a.Length > 0).ToList() ?? new(),
            };
            lock (store.Gate)
            {
                store.State.Meetings.Add(meeting);
                store.Save();
            }
            return Results.Json(new { url = $"{Http.BaseUrl(ctx)}/meet/{code}", code }, statusCode: 201);
        });

        app.MapGet("/meet/{code}", (string code, Store store) =>
        {
            MeetingData? m;
            lock (store.Gate) m = store.State.Meetings.FirstOrDefault(x => x.Code == code);
            if (m == null) return Results.NotFound();
            var title = System.Net.WebUtility.HtmlEncode(m.Title);
            return Results.Content(
                $"<!doctype html><title>{title}</title><h1>{title}</h1><p>{m.StartsAt:u} – {m.EndsAt:u}</p>" +
                $"<p>Organiser: {System.Net.WebUtility.HtmlEncode(m.Owner)}; {m.Attendees.Count} invited.</p>", "text/html");
        });

        // ---- profile photos ----------------------------------------------------------------------

        me.MapGet("/photo", (HttpContext ctx, Store store) => PhotoOf(store, Http.Me(ctx).Email));
        v1.MapGet("/photos/{address}", (string address, Store store) => PhotoOf(store, address.Trim().ToLowerInvariant()));

        me.MapPut("/photo", async (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var bytes = await Http.ReadBodyAsync(ctx.Request, 2 * 1024 * 1024);
            if (bytes == null) return Results.StatusCode(413);
            var media = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 ? "image/png"
                : bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? "image/jpeg" : null;
            if (media == null) return Results.StatusCode(415);
            var blob = store.PutBlob(bytes);
            lock (store.Gate)
            {
                if (store.State.Photos.TryGetValue(caller.Email, out var old)) store.DeleteBlob(old.BlobId);
                store.State.Photos[caller.Email] = new PhotoData { BlobId = blob, MediaType = media };
                store.Save();
            }
            return Results.NoContent();
        });

        me.MapDelete("/photo", (HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                if (!store.State.Photos.Remove(caller.Email, out var old)) return Results.NotFound();
                store.DeleteBlob(old.BlobId);
                store.Save();
                return Results.NoContent();
            }
        });
    }

    /// <summary>
    /// The flags follow the plan: a paid (Full) seat gets every module; the unpaid answer keeps
    /// Records and job work and offers the AI modules as an upsell. A test may set them itself.
    /// </summary>
    public static Dictionary<string, string> Features(Store store)
    {
        var paid = Http.IsPaid(store);
        var flags = new Dictionary<string, string>
        {
            ["records"] = "Enabled",
            ["recordsAi"] = paid ? "Enabled" : "Upsell",
            ["voiceAssistant"] = paid ? "Enabled" : "Upsell",
            ["dailyBriefing"] = paid ? "Enabled" : "Upsell",
            ["jobWork"] = "Enabled",
        };
        lock (store.Gate)
        {
            if (store.State.FeatureOverrides is { } overrides)
                foreach (var (k, v) in overrides) flags[k] = v;
        }
        return flags;
    }

    private static IResult PhotoOf(Store store, string address)
    {
        PhotoData? photo;
        lock (store.Gate) store.State.Photos.TryGetValue(address, out photo);
        if (photo == null) return Results.NotFound();
        var bytes = store.GetBlob(photo.BlobId);
        return bytes == null ? Results.NotFound() : Results.File(bytes, photo.MediaType);
    }

    private static bool Granted(SharedMailboxData m, Caller caller)
        => m.GrantedTo.Count == 0 || m.GrantedTo.Contains(caller.Email, StringComparer.OrdinalIgnoreCase);

    private static string? ValidateTemplate(JsonObject? body)
    {
        if (body == null) return "The template could not be read.";
        if (string.IsNullOrWhiteSpace(Http.Str(body, "name"))) return "Give the template a name.";
        if (string.IsNullOrWhiteSpace(Http.Str(body, "body"))) return "The template has no text.";
        if (Http.Str(body, "name")!.Length > 200) return "The template name is too long.";
        return null;
    }

    private static object TemplateJson(TemplateData t) => new
    {
        id = t.Id, name = t.Name, subject = t.Subject, body = t.Body, isCompany = t.IsCompany,
    };

    private static object OutOfOfficeJson(OutOfOfficeData o)
    {
        var now = DateTimeOffset.UtcNow;
        var hasPassword = !string.IsNullOrEmpty(o.Server?.Password);
        var (status, detail) =
            !o.Enabled ? ("Off", (string?)null)
            : o.EndsAt is { } end && end <= now ? ("Off", "The time away has ended.")
            : o.Method == "Responder" && !hasPassword ? ("NeedsPassword", "TelnoTor has no password for this mailbox.")
            : o.StartsAt is { } start && start > now ? ("Scheduled", $"Starts {start:u}.")
            : ("On", o.Method == "Gmail" ? "Gmail sends the automatic reply." : "TelnoTor answers new mail for you.");
        return new
        {
            mailboxAddress = o.MailboxAddress,
            method = o.Method,
            enabled = o.Enabled,
            startsAt = o.StartsAt,
            endsAt = o.EndsAt,
            timeZone = o.TimeZone,
            audience = o.Audience,
            internalMessage = o.InternalMessage,
            externalMessage = o.ExternalMessage,
            status,
            statusDetail = detail,
            lastCheckedAt = o.UpdatedAt,
            repliesThisPeriod = 0,
            hasPassword,
            consentAt = o.ConsentAt,
            server = o.Server == null ? null : new
            {
                imapHost = o.Server.ImapHost, imapPort = o.Server.ImapPort, imapSecurity = o.Server.ImapSecurity,
                smtpHost = o.Server.SmtpHost, smtpPort = o.Server.SmtpPort, smtpSecurity = o.Server.SmtpSecurity,
                username = o.Server.Username,
            },
        };
    }

    private static object RuleSetJson(RuleSetData r) => new
    {
        mailboxAddress = r.MailboxAddress,
        rules = r.Rules,
        status = string.IsNullOrEmpty(r.Imap?.Password) ? "NeedsPassword" : "On",
        statusDetail = (string?)null,
        lastCheckedAt = r.UpdatedAt,
    };

    /// <summary>An enum sent by name or by number, as one of <paramref name="names"/>.</summary>
    private static string? EnumName(JsonNode? node, string[] names)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<string>(out var s))
            return names.FirstOrDefault(n => n.Equals(s, StringComparison.OrdinalIgnoreCase));
        if (v.TryGetValue<int>(out var i) && i >= 0 && i < names.Length) return names[i];
        return null;
    }

    /// <summary>A lower-case address, or "@domain" for a whole domain; null when it is neither.</summary>
    private static string? NormalizeBlock(string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        if (v.StartsWith("mailto:")) v = v[7..];
        if (v.Contains('<') && v.Contains('>')) v = v[(v.IndexOf('<') + 1)..v.IndexOf('>')];
        v = v.Trim();
        if (v.Length == 0 || v.Contains(' ')) return null;
        var at = v.LastIndexOf('@');
        if (at < 0) v = "@" + v;
        if (v.StartsWith('@')) return v.Length > 2 && v[1..].Contains('.') ? v : null;
        return at > 0 && at < v.Length - 1 && v[(at + 1)..].Contains('.') ? v : null;
    }
}
