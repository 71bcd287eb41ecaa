// Stand-in for the Telnotor Portal's Records (Vault) API under
// /portal/api/v1/tenants/{tenant}/records, plus the Vault's browser pages: filing (multipart), claims,
// conversations, browse and search, record detail and object download, unfile (held records refused),
// master data with ETag, filing memory, folder-sync rules, workspace creation while filing, Ask
// (answered from the filed records) and job work.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServer;

public static class RecordsRoutes
{
    private static readonly string[] Sensitivities = { "Public", "Internal", "Confidential", "Restricted" };

    public static void Map(WebApplication app)
    {
        var rec = app.MapGroup("/portal/api/v1/tenants/{tenant}/records");

        // ---- master data, memory, outcomes -------------------------------------------------------

        rec.MapGet("/master-data", (string tenant, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var md = (JsonObject)t.MasterData.DeepClone();
                md["recentLocations"] = new JsonArray(t.Records
                    .Where(r => !r.Deleted && r.FiledByEmail == caller.Email)
                    .GroupBy(r => (r.WorkspaceId, r.FolderId))
                    .Select(g => (g.Key, Last: g.Max(r => r.FiledAt)))
                    .OrderByDescending(x => x.Last)
                    .Take(10)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        ["workspaceId"] = x.Key.WorkspaceId,
                        ["folderId"] = x.Key.FolderId,
                        ["path"] = PathOf(t.MasterData, x.Key.WorkspaceId, x.Key.FolderId),
                        ["lastUsedAt"] = x.Last,
                    }).ToArray());
                var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(md.ToJsonString())))[..16].ToLowerInvariant() + "\"";
                md["etag"] = etag;
                ctx.Response.Headers.ETag = etag;
                if (ctx.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
                return Results.Text(md.ToJsonString(), "application/json");
            }
        });

        rec.MapGet("/memory", (string tenant, string? threadIds, string? senders, string? participants, Store store) =>
        {
            var threads = Split(threadIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var from = Split(senders).Select(s => s.ToLowerInvariant()).ToHashSet();
            var hashes = Split(participants).ToHashSet(StringComparer.OrdinalIgnoreCase);
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var hits = new List<(string Key, RecordData R)>();
                foreach (var r in t.Records.Where(r => !r.Deleted))
                {
                    var thread = new[] { r.SourceThreadId, r.SourceId }.FirstOrDefault(k => k != null && threads.Contains(k));
                    if (thread != null) hits.Add(("thread:" + thread, r));
                    var sender = AddressOf(r.From);
                    if (sender != null && from.Contains(sender)) hits.Add(("sender:" + sender, r));
                    var hash = ParticipantsHash(r.ParticipantAddresses);
                    if (hashes.Contains(hash)) hits.Add(("participants:" + hash, r));
                }
                return Results.Json(hits
                    .GroupBy(h => (h.Key, h.R.WorkspaceId, h.R.FolderId))
                    .Select(g =>
                    {
                        var last = g.OrderByDescending(h => h.R.FiledAt).First().R;
                        return new
                        {
                            workspaceId = g.Key.WorkspaceId,
                            key = g.Key.Key,
                            folderId = g.Key.FolderId,
                            documentTypeId = last.DocumentTypeId,
                            hits = g.Count(),
                            lastUsedAt = last.FiledAt,
                            filedByUserId = last.FiledByUserId,
                            filedByName = last.FiledByName,
                        };
                    }).ToList());
            }
        });

        rec.MapPost("/recommendations/outcomes", async (string tenant, HttpContext ctx, Store store) =>
        {
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch (JsonException) { return Http.Error(400, "The outcomes could not be read."); }
            if (body is not JsonArray list) return Http.Error(400, "Outcomes are sent as a list.");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                foreach (var item in list) t.Outcomes.Add(item?.DeepClone());
                store.Save();
            }
            return Results.NoContent();
        });

        // ---- filing ------------------------------------------------------------------------------

        rec.MapPost("", async (string tenant, HttpContext ctx, Store store, StandInOptions options) =>
        {
            var caller = Http.Me(ctx);
            if (ctx.Request.ContentLength is { } len && len > options.RecordMaxBytes) return Results.StatusCode(413);
            if (!ctx.Request.HasFormContentType) return Http.Error(400, "A filing is sent as multipart form data.");
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files.Sum(f => f.Length) > options.RecordMaxBytes) return Results.StatusCode(413);

            if (!Guid.TryParse(form["workspaceId"], out var workspaceId)) return Http.Error(400, "workspaceId is required.");
            Guid? folderId = Guid.TryParse(form["folderId"], out var f) ? f : null;
            Guid? documentTypeId = Guid.TryParse(form["documentTypeId"], out var dt) ? dt : null;
            Guid? conversationId = Guid.TryParse(form["conversationId"], out var cv) ? cv : null;
            var sensitivity = Sensitivities.FirstOrDefault(s => s.Equals(form["sensitivity"].ToString(), StringComparison.OrdinalIgnoreCase));
            if (sensitivity == null) return Http.Error(400, "Unknown sensitivity \"" + form["sensitivity"] + "\".");

            // Every part must match the hash the app computed before sending.
            Dictionary<string, string>? hashes = null;
            try { hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(form["hashes"].ToString() is { Length: > 0 } h ? h : "{}"); }
            catch (JsonException) { return Http.Error(400, "The file hashes could not be read."); }
            var parts = new List<(IFormFile File, byte[] Bytes, string Sha)>();
            foreach (var file in form.Files)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                var bytes = ms.ToArray();
                var sha = Store.Sha256Hex(bytes);
                if (hashes != null && hashes.TryGetValue(file.FileName, out var expected) && form.Files.Count(x => x.FileName == file.FileName) == 1
                    && !expected.Equals(sha, StringComparison.OrdinalIgnoreCase))
                    return Http.Error(400, $"\"{file.FileName}\" arrived damaged (its SHA-256 doesn't match); file it again.");
                parts.Add((file, bytes, sha));
            }
            var message = parts.FirstOrDefault(x => x.File.Name == "message" || x.File.ContentType == "message/rfc822");

            var participants = ParseJson(form["participants"]);
            var entities = ParseJson(form["entities"]);
            var recommendation = ParseJson(form["recommendation"]);
            var mail = MailText.Read(message.Bytes);

            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                if (Deny(t.MasterData, "Filing") is { } denied) return denied;
                var ws = Workspace(t.MasterData, workspaceId);
                if (ws == null) return Http.Error(404, "That workspace no longer exists.");
                if (Http.Str(ws, "status") is "Archived" or "Closed" || !Http.Bool(ws, "canFile"))
                    return Results.Json(new { reason = "no-workspace-access", error = "That workspace isn't open for filing." }, statusCode: 403);
                if (folderId is { } fid && !FolderIn(t.MasterData, workspaceId, fid))
                    return Http.Error(400, "That folder is not in the workspace.");
                if (documentTypeId is { } did && !Array(t.MasterData, "documentTypes").Any(d => Http.GuidOf(d, "id") == did))
                    return Http.Error(400, "Unknown document type.");
                if (conversationId is { } cid && !t.Conversations.Any(c => c.Id == cid))
                    return Http.Error(400, "That conversation does not exist.");

                var sourceId = form["sourceId"].ToString() is { Length: > 0 } sid ? sid : null;
                var existing = t.Records.FirstOrDefault(r => !r.Deleted && r.WorkspaceId == workspaceId && r.FolderId == folderId
                    && ((sourceId != null && r.SourceId == sourceId)
                        || (message.Bytes != null && r.Objects.Any(o => o.IsMessageItself && o.Sha256 == message.Sha))));
                if (existing != null)
                    return Results.Json(FilingAnswer(ctx, tenant, t, existing, duplicate: true));

                var addresses = ParticipantAddresses(participants);
                var record = new RecordData
                {
                    Id = Guid.NewGuid(),
                    SourceId = sourceId,
                    SourceThreadId = form["sourceThreadId"].ToString() is { Length: > 0 } th ? th : null,
                    Channel = form["channel"].ToString() is { Length: > 0 } ch ? ch : "Email",
                    Subject = form["subject"].ToString() is { Length: > 0 } subj ? subj : mail?.Subject ?? "(no subject)",
                    From = RoleList(participants, "From") ?? mail?.From,
                    To = RoleList(participants, "To") ?? mail?.To,
                    Text = mail?.Text,
                    Preview = mail?.Preview,
                    SourceDate = DateTimeOffset.TryParse(form["sourceDate"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var sd) ? sd : mail?.Date,
                    FiledAt = DateTimeOffset.UtcNow,
                    FiledByEmail = caller.Email,
                    FiledByName = caller.Name,
                    FiledByUserId = caller.Sub,
                    WorkspaceId = workspaceId,
                    FolderId = folderId,
                    DocumentTypeId = documentTypeId,
                    ConversationId = conversationId,
                    Sensitivity = sensitivity,
                    Automatic = form["automatic"] == "true",
                    ParticipantAddresses = addresses,
                    Participants = participants,
                    Entities = entities,
                    Recommendation = recommendation,
                };
                foreach (var (file, bytes, sha) in parts)
                {
                    var isMessage = file == message.File;
                    record.Objects.Add(new ObjectData
                    {
                        Id = Guid.NewGuid(),
                        FileName = file.FileName,
                        Kind = isMessage ? "Message" : "Attachment",
                        MimeType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
                        SizeBytes = bytes.Length,
                        IsMessageItself = isMessage,
                        Sha256 = sha,
                        BlobId = store.PutBlob(bytes),
                    });
                }
                record.SizeBytes = record.Objects.Sum(o => o.SizeBytes);
                record.AttachmentCount = record.Objects.Count(o => !o.IsMessageItself);
                t.Records.Add(record);
                store.Save();
                return Results.Json(FilingAnswer(ctx, tenant, t, record, duplicate: false), statusCode: 201);
            }
        });

        rec.MapPost("/conversations", async (string tenant, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            var wsId = Http.GuidOf(body, "workspaceId");
            var folderId = Http.GuidOf(body, "folderId");
            var title = Http.Str(body, "title")?.Trim();
            if (wsId == null) return Http.Error(400, "workspaceId is required.");
            if (string.IsNullOrEmpty(title)) return Http.Error(400, "The conversation needs a title.");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                if (Deny(t.MasterData, "Filing") is { } denied) return denied;
                if (Workspace(t.MasterData, wsId.Value) == null) return Http.Error(404, "That workspace no longer exists.");
                if (folderId is { } fid && !FolderIn(t.MasterData, wsId.Value, fid)) return Http.Error(400, "That folder is not in the workspace.");
                var c = new ConversationData
                {
                    Id = Guid.NewGuid(), WorkspaceId = wsId.Value, FolderId = folderId, Title = title,
                    DocumentTypeId = Http.GuidOf(body, "documentTypeId"), CreatedBy = caller.Email, CreatedAt = DateTimeOffset.UtcNow,
                };
                t.Conversations.Add(c);
                store.Save();
                return Results.Json(new { conversationId = c.Id }, statusCode: 201);
            }
        });

        rec.MapPost("/claims", async (string tenant, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var sourceId = Http.Str(body, "sourceId");
            var wsId = Http.GuidOf(body, "workspaceId");
            var folderId = Http.GuidOf(body, "folderId");
            if (string.IsNullOrWhiteSpace(sourceId) || wsId == null) return Http.Error(400, "sourceId and workspaceId are required.");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var r = t.Records.Where(r => !r.Deleted && r.SourceId == sourceId && r.WorkspaceId == wsId
                                             && (folderId == null || r.FolderId == folderId))
                    .OrderBy(r => r.FiledAt).FirstOrDefault();
                if (r == null) return Results.NotFound();
                return Results.Json(new
                {
                    recordId = r.Id.ToString(),
                    vaultUrl = VaultUrl(ctx, tenant, r.Id),
                    path = PathOf(t.MasterData, r.WorkspaceId, r.FolderId),
                    filedByName = r.FiledByName,
                    filedAt = r.FiledAt,
                    alsoFiledTo = OtherPlacements(t, r),
                });
            }
        });

        rec.MapPost("/collections/{collectionId:guid}/workspaces", async (string tenant, Guid collectionId, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var name = Http.Str(body, "name")?.Trim();
            var address = Http.Str(body, "address")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(name)) return Http.Error(400, "Give it a name.");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                if (Deny(t.MasterData, "Filing") is { } denied) return denied;
                if (!Array(t.MasterData, "collections").Any(c => Http.GuidOf(c, "id") == collectionId))
                    return Http.Error(400, "That collection no longer exists.");
                var same = Array(t.MasterData, "workspaces").FirstOrDefault(w => string.Equals(Http.Str(w, "name"), name, StringComparison.OrdinalIgnoreCase));
                if (same != null)
                    return Results.Json(new
                    {
                        error = $"\"{Http.Str(same, "name")}\" already exists.",
                        existing = new { id = Http.GuidOf(same, "id"), name = Http.Str(same, "name") },
                    }, statusCode: 409);
                var id = Guid.NewGuid();
                var domain = address != null && address.Contains('@') ? address[(address.LastIndexOf('@') + 1)..] : null;
                ((JsonArray)t.MasterData["workspaces"]!).Add(new JsonObject
                {
                    ["id"] = id.ToString(), ["name"] = name, ["collectionId"] = collectionId.ToString(), ["status"] = "Open",
                    ["accessType"] = "Public", ["isFavourite"] = false, ["canFile"] = true, ["canAutoFile"] = false,
                    ["addresses"] = address is { Length: > 0 } ? new JsonArray(address) : new JsonArray(),
                    ["domains"] = domain != null ? new JsonArray(domain) : new JsonArray(),
                    ["isJobWork"] = false, ["jobs"] = new JsonArray(),
                    ["createdFrom"] = ctx.Request.Headers["X-Mx-Client"].ToString(),
                });
                store.Save();
                return Results.Json(new { id }, statusCode: 201);
            }
        });

        // ---- folder-sync rules -------------------------------------------------------------------

        rec.MapGet("/folder-sync-rules", (string tenant, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate) return Results.Json(RulesJson(Tenant(store, tenant), caller));
        });

        rec.MapPut("/folder-sync-rules", async (string tenant, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            var body = await Http.ReadObjectAsync(ctx.Request);
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                if (Deny(t.MasterData, "FolderSync") is { } denied) return denied;
                if (ReadRule(t, body, caller, out var error) is not { } rule) return Http.Error(400, error!);
                Upsert(t, rule);
                store.Save();
                return Results.Json(RulesJson(t, caller));
            }
        });

        rec.MapPost("/folder-sync-rules/import", async (string tenant, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch (JsonException) { return Http.Error(400, "The rules could not be read."); }
            if (body is not JsonArray list) return Http.Error(400, "Rules are imported as a list.");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                if (Deny(t.MasterData, "FolderSync") is { } denied) return denied;
                var rules = new List<FolderSyncRuleData>();
                foreach (var item in list)
                {
                    if (ReadRule(t, item as JsonObject, caller, out var error) is not { } rule) return Http.Error(400, error!);
                    rules.Add(rule);
                }
                foreach (var rule in rules) Upsert(t, rule);
                store.Save();
                return Results.Json(new { rules = RulesJson(t, caller) });
            }
        });

        rec.MapDelete("/folder-sync-rules", (string tenant, string? mailboxAddress, string? folderPath, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            if (string.IsNullOrEmpty(mailboxAddress) || folderPath == null) return Http.Error(400, "mailboxAddress and folderPath are required.");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                t.FolderSyncRules.RemoveAll(r => r.Owner == caller.Email
                    && r.MailboxAddress.Equals(mailboxAddress, StringComparison.OrdinalIgnoreCase) && r.FolderPath == folderPath);
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- browse, search, placements ----------------------------------------------------------

        rec.MapGet("", (string tenant, HttpContext ctx, Store store) =>
        {
            var q = ctx.Request.Query;
            var page = int.TryParse(q["page"], out var pg) ? Math.Max(1, pg) : 1;
            var pageSize = int.TryParse(q["pageSize"], out var ps) ? Math.Clamp(ps, 1, 200) : 50;
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                IEnumerable<RecordData> rows = t.Records.Where(r => !r.Deleted);
                if (q["sourceIds"].ToString() is { Length: > 0 } sids)
                {
                    var set = Split(sids).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    rows = rows.Where(r => r.SourceId != null && set.Contains(r.SourceId));
                }
                if (Guid.TryParse(q["workspaceId"], out var wid)) rows = rows.Where(r => r.WorkspaceId == wid);
                if (Guid.TryParse(q["folderId"], out var fid)) rows = rows.Where(r => r.FolderId == fid);
                if (q["channel"].ToString() is { Length: > 0 } channel) rows = rows.Where(r => r.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase));
                if (DateTimeOffset.TryParse(q["from"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from))
                    rows = rows.Where(r => (r.SourceDate ?? r.FiledAt) >= from);
                if (DateTimeOffset.TryParse(q["to"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var to))
                    rows = rows.Where(r => (r.SourceDate ?? r.FiledAt) <= to);
                if (q["includeArchived"] != "true") rows = rows.Where(r => !r.IsArchived);
                if (q["q"].ToString() is { Length: > 0 } text)
                {
                    var terms = Terms(text, dropStopWords: false);
                    rows = rows.Where(r => terms.All(term => Haystack(r).Contains(term, StringComparison.OrdinalIgnoreCase)));
                }
                var asc = q["dir"] == "asc";
                Func<RecordData, object> key = q["sort"].ToString() switch
                {
                    "subject" => r => r.Subject.ToLowerInvariant(),
                    "from" => r => (r.From ?? "").ToLowerInvariant(),
                    "size" => r => r.SizeBytes,
                    "filed" or "filedAt" => r => r.FiledAt,
                    _ => r => r.SourceDate ?? r.FiledAt,
                };
                var sorted = (asc ? rows.OrderBy(key) : rows.OrderByDescending(key)).ToList();
                return Results.Json(new
                {
                    items = sorted.Skip((page - 1) * pageSize).Take(pageSize).Select(r => RecordJson(t, r)).ToList(),
                    total = sorted.Count,
                    page,
                    pageSize,
                });
            }
        });

        rec.MapGet("/{id:guid}", (string tenant, Guid id, HttpContext ctx, Store store) =>
        {
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var r = t.Records.FirstOrDefault(x => x.Id == id && !x.Deleted);
                if (r == null) return Http.Error(404, "That record is no longer in the Vault.");
                var groups = Groups(t.MasterData);
                return Results.Json(new
                {
                    id = r.Id,
                    subject = r.Subject,
                    version = 1,
                    myRole = groups.Contains("RecordsAdmin") ? "Manager" : groups.Contains("Filing") ? "Filer" : "Viewer",
                    path = PathOf(t.MasterData, r.WorkspaceId, r.FolderId),
                    filedByName = r.FiledByName,
                    filedAt = r.FiledAt,
                    objects = r.Objects.Select(o => new
                    {
                        id = o.Id, fileName = o.FileName, kind = o.Kind, mimeType = o.MimeType,
                        sizeBytes = o.SizeBytes, isMessageItself = o.IsMessageItself,
                    }).ToList(),
                });
            }
        });

        rec.MapGet("/{id:guid}/objects/{objectId:guid}", (string tenant, Guid id, Guid objectId, Store store) =>
        {
            ObjectData? o;
            lock (store.Gate)
            {
                var r = Tenant(store, tenant).Records.FirstOrDefault(x => x.Id == id && !x.Deleted);
                o = r?.Objects.FirstOrDefault(x => x.Id == objectId);
            }
            if (o == null) return Http.Error(404, "That file is no longer in the Vault.");
            var bytes = store.GetBlob(o.BlobId);
            return bytes == null ? Http.Error(404, "That file is no longer in the Vault.") : Results.File(bytes, o.MimeType, o.FileName);
        });

        rec.MapDelete("/{id:guid}", (string tenant, Guid id, string? reason, HttpContext ctx, Store store) =>
        {
            var caller = Http.Me(ctx);
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var r = t.Records.FirstOrDefault(x => x.Id == id && !x.Deleted);
                if (r == null) return Http.Error(404, "That record is no longer in the Vault.");
                if (r.IsHeld)
                    return Results.Json(new { reason = "held", error = "This record is under legal hold and can't be unfiled." }, statusCode: 409);
                if (r.FiledByEmail != caller.Email && Deny(t.MasterData, "Delete") is { } denied) return denied;
                r.Deleted = true;
                r.DeleteReason = reason;
                r.DeletedAt = DateTimeOffset.UtcNow;
                store.Save();
                return Results.NoContent();
            }
        });

        // ---- Ask ---------------------------------------------------------------------------------

        rec.MapPost("/ask", async (string tenant, HttpContext ctx, Store store) =>
        {
            var body = await Http.ReadObjectAsync(ctx.Request);
            var question = Http.Str(body, "question")?.Trim();
            if (string.IsNullOrEmpty(question)) return Http.Error(400, "Ask a question.");
            if (!Http.IsPaid(store) || PortalRoutes.Features(store)["recordsAi"] != "Enabled")
                return Results.Json(new { reason = "upsell", error = "Records AI isn't in your plan." }, statusCode: 403);
            var workspaceId = Http.GuidOf(body, "workspaceId");
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                store.State.Usage.AiCalls++;
                store.Save();
                var terms = Terms(question, dropStopWords: true);
                var ranked = t.Records.Where(r => !r.Deleted && (workspaceId == null || r.WorkspaceId == workspaceId))
                    .Select(r => (R: r, Score: terms.Sum(term => Score(r, term))))
                    .Where(x => x.Score > 0)
                    .OrderByDescending(x => x.Score).ThenByDescending(x => x.R.SourceDate ?? x.R.FiledAt)
                    .Take(3).ToList();
                if (ranked.Count == 0)
                    return Results.Json(new
                    {
                        answer = $"Nothing filed in the Vault mentions {string.Join(", ", terms.Select(x => "\"" + x + "\""))}.",
                        citations = System.Array.Empty<object>(),
                    });
                var best = ranked[0].R;
                var sb = new StringBuilder();
                sb.Append(ranked.Count == 1 ? "One filed record matches. " : $"{ranked.Count} filed records match. ");
                sb.Append($"The closest is \"{best.Subject}\"");
                if (!string.IsNullOrEmpty(best.From)) sb.Append($" from {best.From}");
                sb.Append($", dated {(best.SourceDate ?? best.FiledAt):d MMM yyyy}, filed in {PathOf(t.MasterData, best.WorkspaceId, best.FolderId)}");
                sb.Append(best.FiledByName != null ? $" by {best.FiledByName}." : ".");
                if (AiText.FirstSentences(best.Text ?? best.Preview ?? "", 2) is { Length: > 0 } gist) sb.Append(" It says: " + gist);
                return Results.Json(new
                {
                    answer = sb.ToString(),
                    citations = ranked.Select(x => new { recordId = x.R.Id.ToString(), title = x.R.Subject }).ToList(),
                });
            }
        });

        // ---- job work ----------------------------------------------------------------------------

        rec.MapGet("/jobwork/me/summary", (string tenant, Store store) =>
        {
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var jobWs = Array(t.MasterData, "workspaces").Where(w => Http.Bool(w, "isJobWork")).ToList();
                var jobs = jobWs.SelectMany(w => Array(w, "jobs").Select(j => (Ws: w, Job: j))).ToList();
                var jobFolders = jobs.Select(j => Http.GuidOf(j.Job, "folderId")).Where(g => g != null).ToHashSet();
                var wsIds = jobWs.Select(w => Http.GuidOf(w, "id")).ToHashSet();
                var now = DateTimeOffset.UtcNow;
                var recent = t.Records.Where(r => !r.Deleted && wsIds.Contains(r.WorkspaceId)).ToList();
                var today = DateOnly.FromDateTime(DateTime.UtcNow);
                // A reminder whose job is no longer in a job-work workspace is not shown.
                var reminders = t.Reminders.Where(r => jobs.Any(j => Http.GuidOf(j.Job, "id") == r.JobId)).Select(r =>
                {
                    var job = jobs.First(j => Http.GuidOf(j.Job, "id") == r.JobId);
                    var jobNo = Http.Str(job.Job, "jobNo") ?? "";
                    var days = r.Due.DayNumber - today.DayNumber;
                    return new
                    {
                        jobId = r.JobId,
                        jobNo,
                        workspaceId = Http.GuidOf(job.Ws, "id"),
                        workspace = Http.Str(job.Ws, "name") ?? "",
                        kind = r.Kind,
                        due = r.Due,
                        days,
                        overdue = days < 0,
                        text = r.Text ?? $"{r.Kind} for {jobNo}",
                    };
                }).OrderBy(r => r.days).ToList();
                return Results.Json(new
                {
                    toReview = recent.Count(r => r.FolderId is { } f && jobFolders.Contains(f) && r.FiledAt > now.AddDays(-7)),
                    needsJob = recent.Count(r => r.FolderId is not { } f || !jobFolders.Contains(f)),
                    overdue = reminders.Count(r => r.overdue),
                    workspaces = jobWs.Select(w => new { id = Http.GuidOf(w, "id"), name = Http.Str(w, "name") }).ToList(),
                    reminders,
                });
            }
        });

        rec.MapGet("/jobwork/workspaces/{ws:guid}/documents/by-record/{recordId}", (string tenant, Guid ws, string recordId, Store store) =>
        {
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var r = Guid.TryParse(recordId, out var rid) ? t.Records.FirstOrDefault(x => x.Id == rid && !x.Deleted && x.WorkspaceId == ws) : null;
                var job = r == null ? null : Workspace(t.MasterData, ws) is { } w
                    ? Array(w, "jobs").FirstOrDefault(j => r.FolderId != null && Http.GuidOf(j, "folderId") == r.FolderId)
                    : null;
                if (r == null || job == null) return Results.NotFound();
                var text = r.Subject + " " + r.Text;
                object? proposal = null;
                var amount = Regex.Match(text, @"(?:₹|Rs\.?|INR|\$|USD|EUR|€)\s?([\d,]+(?:\.\d{1,2})?)", RegexOptions.IgnoreCase);
                if (Regex.IsMatch(text, @"\binvoice\b", RegexOptions.IgnoreCase))
                    proposal = new { kind = "Invoice", amount = amount.Success ? decimal.Parse(amount.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture) : (decimal?)null };
                else if (Regex.IsMatch(text, @"\b(purchase order|PO)\b", RegexOptions.IgnoreCase))
                    proposal = new { kind = "AcknowledgePo", amount = (decimal?)null };
                return Results.Json(new { jobNo = Http.Str(job, "jobNo"), stage = proposal == null ? "Filed" : "Review", proposal });
            }
        });

        // ---- the Vault's browser pages -----------------------------------------------------------

        app.MapGet("/vault/{tenant}/records/{id:guid}", (string tenant, Guid id, Store store) =>
        {
            lock (store.Gate)
            {
                var t = Tenant(store, tenant);
                var r = t.Records.FirstOrDefault(x => x.Id == id);
                if (r == null) return Results.NotFound();
                string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
                var files = string.Concat(r.Objects.Select(o =>
                    $"<li><a href=\"/portal/api/v1/tenants/{H(tenant)}/records/{r.Id}/objects/{o.Id}\">{H(o.FileName)}</a> ({o.SizeBytes} bytes)</li>"));
                return Results.Content(
                    $"<!doctype html><title>{H(r.Subject)}</title><h1>{H(r.Subject)}</h1>" +
                    $"<p>{H(PathOf(t.MasterData, r.WorkspaceId, r.FolderId))} · filed by {H(r.FiledByName)} on {r.FiledAt:u}" +
                    $"{(r.Deleted ? " · unfiled" : "")}{(r.IsHeld ? " · on legal hold" : "")}</p>" +
                    $"<p>From {H(r.From)} to {H(r.To)}</p><pre>{H(r.Preview)}</pre><ul>{files}</ul>", "text/html");
            }
        });

        app.MapGet("/filing", (string? tab) => Results.Content(
            $"<!doctype html><title>Filing</title><h1>Filing</h1><p>Tab: {System.Net.WebUtility.HtmlEncode(tab ?? "inbox")}</p>", "text/html"));
    }

    // ---- helpers -----------------------------------------------------------------------------------

    /// <summary>The tenant's Vault, started from the seed the first time the tenant is seen. Call under the gate.</summary>
    public static TenantRecords Tenant(Store store, string tenant)
    {
        if (!store.State.Tenants.TryGetValue(tenant, out var t))
        {
            var md = (JsonObject)store.State.RecordsSeed.DeepClone();
            foreach (var list in new[] { "workspaces", "folders", "collections", "documentTypes", "myGroups" })
                md[list] ??= new JsonArray();
            t = new TenantRecords { MasterData = md };
            store.State.Tenants[tenant] = t;
        }
        return t;
    }

    public static IEnumerable<JsonObject> Array(JsonObject o, string name)
        => (o[name] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private static HashSet<string> Groups(JsonObject md)
        => (md["myGroups"] as JsonArray ?? new JsonArray()).Select(g => g?.GetValue<string>() ?? "").ToHashSet();

    /// <summary>A 403 naming the group the caller lacks, or null when they are in it.</summary>
    private static IResult? Deny(JsonObject md, string group)
        => Groups(md).Contains(group) ? null
            : Results.Json(new { reason = "group-required", group, error = $"You need to be in the {group} group." }, statusCode: 403);

    private static JsonObject? Workspace(JsonObject md, Guid id) => Array(md, "workspaces").FirstOrDefault(w => Http.GuidOf(w, "id") == id);

    private static bool FolderIn(JsonObject md, Guid workspaceId, Guid folderId)
        => Array(md, "folders").Any(f => Http.GuidOf(f, "id") == folderId && Http.GuidOf(f, "workspaceId") == workspaceId);

    /// <summary>"Collection · Workspace · Folder/Path", as the app builds it.</summary>
    public static string PathOf(JsonObject md, Guid workspaceId, Guid? folderId)
    {
        var ws = Workspace(md, workspaceId);
        if (ws == null) return "";
        var parts = new List<string>();
        var collection = Array(md, "collections").FirstOrDefault(c => Http.GuidOf(c, "id") == Http.GuidOf(ws, "collectionId"));
        if (Http.Str(collection, "name") is { Length: > 0 } cn) parts.Add(cn);
        parts.Add(Http.Str(ws, "name") ?? "");
        if (folderId is { } fid && Array(md, "folders").FirstOrDefault(f => Http.GuidOf(f, "id") == fid && Http.GuidOf(f, "workspaceId") == workspaceId) is { } folder)
            parts.Add(Http.Str(folder, "path") is { Length: > 0 } p ? p : Http.Str(folder, "name") ?? "");
        return string.Join(" · ", parts);
    }

    private static string VaultUrl(HttpContext ctx, string tenant, Guid id) => $"{Http.BaseUrl(ctx)}/vault/{Uri.EscapeDataString(tenant)}/records/{id}";

    private static object FilingAnswer(HttpContext ctx, string tenant, TenantRecords t, RecordData r, bool duplicate) => new
    {
        recordId = r.Id.ToString(),
        vaultUrl = VaultUrl(ctx, tenant, r.Id),
        duplicate,
        path = PathOf(t.MasterData, r.WorkspaceId, r.FolderId),
        alsoFiledTo = OtherPlacements(t, r),
        filedByName = r.FiledByName,
        filedAt = r.FiledAt,
    };

    private static List<object> OtherPlacements(TenantRecords t, RecordData r)
        => t.Records.Where(x => !x.Deleted && x.Id != r.Id && x.SourceId != null && x.SourceId == r.SourceId)
            .Select(x => (object)new
            {
                recordId = x.Id.ToString(),
                workspaceId = x.WorkspaceId,
                folderId = x.FolderId,
                path = PathOf(t.MasterData, x.WorkspaceId, x.FolderId),
                sensitivity = x.Sensitivity,
                filedByUserId = x.FiledByUserId,
                filedByName = x.FiledByName,
                filedAt = x.FiledAt,
            }).ToList();

    private static object RecordJson(TenantRecords t, RecordData r) => new
    {
        id = r.Id,
        sourceId = r.SourceId,
        channel = r.Channel,
        subject = r.Subject,
        from = r.From,
        to = r.To,
        preview = r.Preview,
        sourceDate = r.SourceDate,
        filedAt = r.FiledAt,
        filedByName = r.FiledByName,
        filedByUserId = r.FiledByUserId,
        workspaceId = r.WorkspaceId,
        folderId = r.FolderId,
        documentTypeId = r.DocumentTypeId,
        sensitivity = r.Sensitivity,
        sizeBytes = r.SizeBytes,
        attachmentCount = r.AttachmentCount,
        isHeld = r.IsHeld,
        isArchived = r.IsArchived,
        retainUntil = r.RetainUntil,
        path = PathOf(t.MasterData, r.WorkspaceId, r.FolderId),
    };

    private static List<object> RulesJson(TenantRecords t, Caller caller)
        => t.FolderSyncRules.Where(r => r.Owner == caller.Email).OrderBy(r => r.MailboxAddress).ThenBy(r => r.FolderPath)
            .Select(r => (object)new
            {
                mailboxAddress = r.MailboxAddress,
                folderPath = r.FolderPath,
                includeSubfolders = r.IncludeSubfolders,
                sensitivity = r.Sensitivity,
                locations = r.Locations.Select(l => new
                {
                    workspaceId = l.WorkspaceId,
                    folderId = l.FolderId,
                    path = PathOf(t.MasterData, l.WorkspaceId, l.FolderId),
                    available = Workspace(t.MasterData, l.WorkspaceId) is { } w && Http.Bool(w, "canFile")
                                && Http.Str(w, "status") is not ("Archived" or "Closed")
                                && (l.FolderId == null || FolderIn(t.MasterData, l.WorkspaceId, l.FolderId.Value)),
                }).ToList(),
            }).ToList();

    private static FolderSyncRuleData? ReadRule(TenantRecords t, JsonObject? body, Caller caller, out string? error)
    {
        error = null;
        var mailbox = Http.Str(body, "mailboxAddress")?.Trim().ToLowerInvariant();
        var path = Http.Str(body, "folderPath");
        if (string.IsNullOrEmpty(mailbox) || string.IsNullOrEmpty(path)) { error = "A rule needs a mailbox and a folder."; return null; }
        var sensitivity = body!["sensitivity"] is JsonValue sv
            ? sv.TryGetValue<string>(out var s) ? Sensitivities.FirstOrDefault(x => x.Equals(s, StringComparison.OrdinalIgnoreCase))
              : sv.TryGetValue<int>(out var i) && i >= 0 && i < Sensitivities.Length ? Sensitivities[i] : null
            : "Internal";
        if (sensitivity == null) { error = "Unknown sensitivity."; return null; }
        var locations = new List<FolderSyncLocationData>();
        foreach (var l in (body["locations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (Http.GuidOf(l, "workspaceId") is not { } ws || Workspace(t.MasterData, ws) == null) { error = "A rule names a workspace that doesn't exist."; return null; }
            var folder = Http.GuidOf(l, "folderId");
            if (folder is { } fid && !FolderIn(t.MasterData, ws, fid)) { error = "A rule names a folder outside its workspace."; return null; }
            locations.Add(new FolderSyncLocationData { WorkspaceId = ws, FolderId = folder });
        }
        if (locations.Count == 0) { error = "A rule needs at least one place to file to."; return null; }
        return new FolderSyncRuleData
        {
            Owner = caller.Email, MailboxAddress = mailbox, FolderPath = path,
            IncludeSubfolders = Http.Bool(body, "includeSubfolders"), Sensitivity = sensitivity, Locations = locations,
        };
    }

    private static void Upsert(TenantRecords t, FolderSyncRuleData rule)
    {
        t.FolderSyncRules.RemoveAll(r => r.Owner == rule.Owner && r.MailboxAddress == rule.MailboxAddress && r.FolderPath == rule.FolderPath);
        t.FolderSyncRules.Add(rule);
    }

    private static IEnumerable<string> Split(string? csv)
        => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static JsonNode? ParseJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    private static List<string> ParticipantAddresses(JsonNode? participants)
        => (participants as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(p => Http.Str(p, "address")?.Trim().ToLowerInvariant())
            .Where(a => !string.IsNullOrEmpty(a)).Select(a => a!).Distinct().ToList();

    /// <summary>The participants of one role as a header line ("Name &lt;addr&gt;, …"); null when none.</summary>
    private static string? RoleList(JsonNode? participants, string role)
    {
        var list = (participants as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(p => string.Equals(Http.Str(p, "role"), role, StringComparison.OrdinalIgnoreCase))
            .Select(p => Http.Str(p, "display") is { Length: > 0 } d ? $"{d} <{Http.Str(p, "address")}>" : Http.Str(p, "address"))
            .Where(s => !string.IsNullOrEmpty(s)).ToList();
        return list.Count == 0 ? null : string.Join(", ", list);
    }

    private static string? AddressOf(string? header)
    {
        if (string.IsNullOrEmpty(header)) return null;
        var first = header.Split(',')[0];
        var m = Regex.Match(first, @"<([^>]+)>");
        return (m.Success ? m.Groups[1].Value : first).Trim().ToLowerInvariant();
    }

    /// <summary>The same hash the app's RecommendationEngine.ParticipantsHash makes.</summary>
    private static string ParticipantsHash(IEnumerable<string> addresses)
    {
        var sorted = addresses.Select(a => a.ToLowerInvariant()).Distinct().OrderBy(a => a, StringComparer.Ordinal);
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join(';', sorted)))).ToLowerInvariant();
    }

    private static string Haystack(RecordData r)
        => string.Join("\n", r.Subject, r.From, r.To, r.Preview, r.Text, string.Join(" ", r.Objects.Select(o => o.FileName)));

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "is", "are", "was", "were", "what", "which", "who", "whom", "when", "where", "why", "how",
        "do", "does", "did", "of", "in", "on", "for", "to", "from", "and", "or", "any", "about", "our", "we", "i",
        "me", "my", "you", "your", "it", "its", "this", "that", "these", "those", "with", "by", "at", "be", "have",
        "has", "had", "there", "tell", "show", "find", "last", "latest", "please", "can", "could", "would",
    };

    private static List<string> Terms(string text, bool dropStopWords)
        => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}][\p{L}\p{N}@._-]*")
            .Select(m => m.Value.Trim('.', '-', '_'))
            .Where(w => w.Length > 1 && !(dropStopWords && StopWords.Contains(w)))
            .Distinct().ToList();

    private static int Score(RecordData r, string term)
    {
        var score = 0;
        if (r.Subject.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 3;
        if ((r.From ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)) score += 2;
        if (r.Objects.Any(o => o.FileName.Contains(term, StringComparison.OrdinalIgnoreCase))) score += 2;
        if ((r.Text ?? r.Preview ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)) score += 1;
        return score;
    }
}

/// <summary>What the stand-in reads out of a filed .eml.</summary>
public sealed record MailText(string? Subject, string? From, string? To, DateTimeOffset? Date, string Text, string Preview)
{
    public static MailText? Read(byte[]? eml)
    {
        if (eml == null || eml.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(eml);
            var m = MimeKit.MimeMessage.Load(stream);
            var text = m.TextBody ?? AiText.StripHtml(m.HtmlBody ?? "");
            text = text.Length > 20000 ? text[..20000] : text;
            var flat = Regex.Replace(text, @"\s+", " ").Trim();
            return new MailText(m.Subject, m.From?.ToString(), m.To?.ToString(),
                m.Date == DateTimeOffset.MinValue ? null : m.Date, text, flat.Length > 200 ? flat[..200] + "…" : flat);
        }
        catch (Exception ex) when (ex is FormatException or MimeKit.ParseException)
        {
            return null;
        }
    }
}
