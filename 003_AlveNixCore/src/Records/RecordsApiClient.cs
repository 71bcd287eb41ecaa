using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.Services;

namespace AlveNix.Core.Records;

public partial class RecordsApiClient
{
 private readonly HttpClient _http;
 private readonly IdentitySession _session;
 private readonly AlveNix.Core.Interfaces.ILoggerService _logger;

 public RecordsApiClient(IdentitySession session, AlveNix.Core.Interfaces.ILoggerService logger, AlveNix.Core.Auth.IAccessTokenProvider? tokenProvider = null)
 {
 _session = session;
 _logger = logger;
 // Bearer-token client when a token provider is supplied.
 if (tokenProvider != null)
 {
 // Each request made through this client is capped at 60 seconds, with or without the bearer
 // handler.
 _http = new HttpClient(new AlveNix.Core.Auth.BearerTokenHandler(tokenProvider)) { Timeout = TimeSpan.FromSeconds(60) };
 }
 else
 {
 _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
 }
 }

 /// <summary>
 /// The trailing slash is trimmed so the paths below don't produce "//".
 /// </summary>
 private static string BaseUrl => Core.AppData.ApiEndpoints.PortalApiUrl.TrimEnd('/');
 /// <summary>
 /// The tenant id is read on every access, so a change to the session is picked up by the next
 /// call.
 /// </summary>
 private string Records => $"{BaseUrl}/portal/api/v1/tenants/{_session.TenantId}/records";

 /// <summary>A Portal address and a signed-in tenant; without both no Records call is made.</summary>
 public bool IsConfigured => !string.IsNullOrEmpty(BaseUrl) && _session.TenantId != null;

 /// <summary>Ask the tenant Vault a question.</summary>
 public async Task<(AskResultDto? Result, string? Error)> AskAsync(string question, CancellationToken ct = default)
 {
  if (!IsConfigured)
  {
   return (null, "Records is not configured for this sign-in.");
  }
  try
  {
   using var resp = await _http.PostAsJsonAsync(Records + "/ask",
    new { question, workspaceId = (System.Guid?)null },
    Json, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (!resp.IsSuccessStatusCode)
   {
    var denial = TryParse<RecordsDenial>(body);
    // A denial reason of "upsell" gets the plan message. Otherwise the server's "error" text is
    // used, and the status code only when that is absent too.
    return (null, denial?.Reason == "upsell"
     ? "Records AI isn't in your plan yet — ask your administrator."
     : TryError(body) ?? $"Ask failed ({(int)resp.StatusCode}).");
   }
   return (JsonSerializer.Deserialize<AskResultDto>(body, Json), null);
  }
  catch (OperationCanceledException) when (ct.IsCancellationRequested)
  {
   // Cancellation returns no result and no error, so the caller has nothing to show.
   return (null, null);
  }
  catch (Exception ex)
  {
   _logger.LogWarning("Records: ask failed: " + ex.Message);
   return (null, "Couldn't reach the Vault — check the connection and try again.");
  }
 }

 private static T? TryParse<T>(string body) where T : class
 {
  try { return JsonSerializer.Deserialize<T>(body, Json); }
  catch (JsonException) { return null; }
 }

 private static string? TryError(string body)
 {
  try
  {
   using var doc = JsonDocument.Parse(body);
   return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
  }
  catch (JsonException) { return null; }
 }

 /// <summary>The job-work keys attached to one filed email (by its record id): the form
 /// receipts and the invoice. The flag is true when the server has nothing keyed (404);
 /// false with a null DTO when the lookup itself fails.</summary>
 public async Task<(JobWorkFollowUpDto? Follow, bool Found)> GetJobWorkFollowUpAsync(Guid workspaceId, string recordId, CancellationToken ct = default)
 {
  if (!IsConfigured) return (null, false);
  try
  {
   using var resp = await _http.GetAsync($"{Records}/jobwork/workspaces/{workspaceId}/documents/by-record/{recordId}", ct);
   // A 404 is reported as true with no DTO. Every other outcome reports false.
   if (resp.StatusCode == HttpStatusCode.NotFound) return (null, true);
   if (!resp.IsSuccessStatusCode)
   {
    _logger.LogWarning($"[JobWork] by-record HTTP {(int)resp.StatusCode}");
    return (null, false);
   }
   return (await resp.Content.ReadFromJsonAsync<JobWorkFollowUpDto>(Json, ct), false);
  }
  catch (OperationCanceledException) { return (null, false); }
  catch (Exception ex)
  {
   _logger.LogWarning("[JobWork] by-record failed: " + ex.Message);
   return (null, false);
  }
 }

 /// <summary>The signed-in person's open job-work summary.</summary>
 public async Task<JobWorkSummaryDto?> GetJobWorkSummaryAsync(CancellationToken ct = default)
 {
  if (!IsConfigured) return null;
  try
  {
   using var resp = await _http.GetAsync($"{Records}/jobwork/me/summary", ct);
   if (!resp.IsSuccessStatusCode)
   {
    _logger.LogWarning($"[JobWork] me/summary HTTP {(int)resp.StatusCode}");
    return null;
   }
   return await resp.Content.ReadFromJsonAsync<JobWorkSummaryDto>(Json, ct);
  }
  catch (OperationCanceledException) { return null; }
  catch (Exception ex)
  {
   _logger.LogWarning("[JobWork] me/summary failed: " + ex.Message);
   return null;
  }
 }

 /// <summary>The tenant's effective Documents capabilities. Null means "unknown".</summary>
 public async Task<FeatureFlagsDto?> GetFeatureFlagsAsync(CancellationToken ct = default)
 {
  // Not guarded by IsConfigured; only a missing base URL skips the call.
  if (string.IsNullOrEmpty(BaseUrl)) return null;
  try
  {
   using var resp = await _http.GetAsync(BaseUrl + "/portal/api/v1/features/me", ct);
   if (!resp.IsSuccessStatusCode)
   {
    _logger.LogWarning($"[Records] features/me HTTP {(int)resp.StatusCode}");
    return null;
   }
   return await resp.Content.ReadFromJsonAsync<FeatureFlagsDto>(Json, ct);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] features/me failed: " + ex.Message);
   return null;
  }
 }

 /// <summary>The tenant lists the filing controls draw on in one call. Sending the previous
 /// ETag gets a 304 instead of the payload — NotModified is true then.</summary>
 public async Task<(MasterDataDto? Data, bool NotModified, RecordsDenial? Denial)> GetMasterDataAsync(string? etag, CancellationToken ct = default)
 {
  if (!IsConfigured) return (null, false, null);
  try
  {
   using var req = new HttpRequestMessage(HttpMethod.Get, Records + "/master-data");
   // The ETag is sent unvalidated, exactly as cached, quotes included.
   if (!string.IsNullOrEmpty(etag)) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
   using var resp = await _http.SendAsync(req, ct);
   // On 304 the caller keeps its cached copy. No data is returned.
   if (resp.StatusCode == HttpStatusCode.NotModified) return (null, true, null);
   if (resp.StatusCode == HttpStatusCode.Forbidden)
   {
    return (null, false, await ReadDenialAsync(resp, ct));
   }
   if (!resp.IsSuccessStatusCode)
   {
    _logger.LogWarning($"[Records] master-data HTTP {(int)resp.StatusCode}");
    return (null, false, null);
   }
   var data = await resp.Content.ReadFromJsonAsync<MasterDataDto>(Json, ct);
   if (data != null)
   {
    // The fetch time is stamped here on the client, not taken from the server.
    data.FetchedAtUtc = DateTimeOffset.UtcNow;
    // The body's own etag is preferred. The response header is used only when the body has none,
    // and it keeps its quotes.
    if (string.IsNullOrEmpty(data.Etag) && resp.Headers.ETag is { } serverTag)
     data.Etag = serverTag.ToString();
   }
   return (data, false, null);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] master-data failed: " + ex.Message);
   return (null, false, null);
  }
 }

 /// <summary>Prior filings for the message being looked at — by thread, by sender and by participant.</summary>
 public async Task<List<MemoryHintDto>> GetMemoryAsync(IEnumerable<string> threadIds, IEnumerable<string> senders, IEnumerable<string> participantHashes, CancellationToken ct = default)
 {
  if (!IsConfigured) return new List<MemoryHintDto>();
  try
  {
   var parts = new List<string>();
   // Blank entries are dropped before the caps apply: 20 thread ids, 5 senders, 5 participant
   // hashes. Each list is joined with commas and then escaped as one value.
   var ids = string.Join(',', threadIds.Where(s => !string.IsNullOrWhiteSpace(s)).Take(20));
   var fromList = string.Join(',', senders.Where(s => !string.IsNullOrWhiteSpace(s)).Take(5));
   var partList = string.Join(',', participantHashes.Where(s => !string.IsNullOrWhiteSpace(s)).Take(5));
   if (ids.Length > 0) parts.Add("threadIds=" + Uri.EscapeDataString(ids));
   if (fromList.Length > 0) parts.Add("senders=" + Uri.EscapeDataString(fromList));
   if (partList.Length > 0) parts.Add("participants=" + Uri.EscapeDataString(partList));
   // With every list empty, no request is made.
   if (parts.Count == 0) return new List<MemoryHintDto>();

   // Bounded to 4 seconds so one slow query can't stall the caller.
   using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
   // The linked source ends the request on whichever comes first, the caller's token or 4 seconds.
   // The same token also bounds reading the body.
   cts.CancelAfter(TimeSpan.FromSeconds(4));
   using var resp = await _http.GetAsync(Records + "/memory?" + string.Join('&', parts), cts.Token);
   if (!resp.IsSuccessStatusCode) return new List<MemoryHintDto>();
   return await resp.Content.ReadFromJsonAsync<List<MemoryHintDto>>(Json, cts.Token) ?? new();
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] memory failed: " + ex.Message);
   return new List<MemoryHintDto>();
  }
  catch (OperationCanceledException) // the caller's own cancellation
  {
   return new List<MemoryHintDto>();
  }
 }

 /// <summary>Report what became of the suggestions shown (fire-and-forget).</summary>
 public async Task PostOutcomesAsync(IReadOnlyList<object> outcomes, CancellationToken ct = default)
 {
  // An empty outcome list sends nothing.
  if (!IsConfigured || outcomes.Count == 0) return;
  try
  {
   using var resp = await _http.PostAsJsonAsync(Records + "/recommendations/outcomes", outcomes, Json, ct);
   // Failures are only logged. Nothing is returned to the caller.
   if (!resp.IsSuccessStatusCode) _logger.LogWarning($"[Records] outcomes HTTP {(int)resp.StatusCode}");
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] outcomes failed: " + ex.Message);
  }
 }

 /// <summary>
 /// File one email as a new Vault record (multipart create). On transient failure
 /// the caller queues the item for retry.
 /// </summary>
 public async Task<FilingResult> FileAsync(
  FilingQueueItem item, string sourceId, string? threadId, DateTime? sourceDate,
  IReadOnlyList<object> participants, IReadOnlyList<object> entities,
  IReadOnlyList<FilePart> parts, CancellationToken ct)
 {
  if (!IsConfigured) return FilingResult.Fail("Records is not configured for this sign-in.", null, true);

  try
  {
   using var form = new MultipartFormDataContent();
   form.Add(new StringContent(item.TargetWorkspaceId.ToString()), "workspaceId");
   form.Add(new StringContent("Email"), "channel");
   // The subject is cut to its first 1000 UTF-16 characters. A shorter subject is sent as is.
   form.Add(new StringContent(item.Subject.Length > 1000 ? item.Subject[..1000] : item.Subject), "subject");
   form.Add(new StringContent(item.Sensitivity), "sensitivity");
   if (item.TargetFolderId is { } fid) form.Add(new StringContent(fid.ToString()), "folderId");
   if (item.DocumentTypeId is { } tid) form.Add(new StringContent(tid.ToString()), "documentTypeId");
   if (item.ConversationId is { } cidVal) form.Add(new StringContent(cidVal.ToString()), "conversationId");
   if (!string.IsNullOrEmpty(sourceId)) form.Add(new StringContent(sourceId), "sourceId");
   if (!string.IsNullOrEmpty(threadId)) form.Add(new StringContent(threadId), "sourceThreadId");
   // A DateTime of Unspecified kind is treated as local by ToUniversalTime. It is sent as
   // round-trip "o" text, for example 2024-01-02T03:04:05.0000000Z.
   if (sourceDate is { } sd) form.Add(new StringContent(sd.ToUniversalTime().ToString("o")), "sourceDate");
   // Participants and entities are always sent, even when empty, as JSON text parts ("[]" for an
   // empty list).
   form.Add(new StringContent(JsonSerializer.Serialize(participants, Json), Encoding.UTF8, "application/json"), "participants");
   form.Add(new StringContent(JsonSerializer.Serialize(entities, Json), Encoding.UTF8, "application/json"), "entities");
   // Why we filed this where we did — confirmed choice vs what was auto-applied.
   if (!string.IsNullOrEmpty(item.RecommendationJson))
    form.Add(new StringContent(item.RecommendationJson, Encoding.UTF8, "application/json"), "recommendation");
   // The auto-sort rule filed this itself.
   if (item.Automatic) form.Add(new StringContent("true"), "automatic");

   // Each hash is the lowercase hex SHA-256 of the part's bytes, 64 characters long.
   var hashes = new Dictionary<string, string>();
   foreach (var part in parts)
   {
    // Hashes are keyed by file name, so two parts with the same FileName leave only the last
    // part's hash. Every part is still uploaded.
    hashes[part.FileName] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(part.Bytes)).ToLowerInvariant();
    var content = new ByteArrayContent(part.Bytes);
    content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(part.ContentType);
    form.Add(content, part.PartName, part.FileName);
   }
   form.Add(new StringContent(JsonSerializer.Serialize(hashes), Encoding.UTF8, "application/json"), "hashes");

   using var resp = await _http.PostAsync(Records, form, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (resp.IsSuccessStatusCode)
   {
    using var doc = JsonDocument.Parse(body);
    var recordId = doc.RootElement.TryGetProperty("recordId", out var r) ? r.GetString() : null;
    var vaultUrl = doc.RootElement.TryGetProperty("vaultUrl", out var v) ? v.GetString() : null;
    // Only a JSON true counts as a duplicate. The string "true" or a missing field reads as false.
    var duplicate = doc.RootElement.TryGetProperty("duplicate", out var d) && d.ValueKind == JsonValueKind.True;
    var filedPath = doc.RootElement.TryGetProperty("path", out var p) ? p.GetString() : null;
    var alsoFiledTo = doc.RootElement.TryGetProperty("alsoFiledTo", out var a) && a.ValueKind == JsonValueKind.Array
     ? JsonSerializer.Deserialize<List<PlacementDto>>(a, Json) ?? new()
     : new List<PlacementDto>();
    var filedByName = doc.RootElement.TryGetProperty("filedByName", out var n) ? n.GetString() : null;
    // filedAt is kept only when it is a string that parses as a date. Anything else leaves it
    // null.
    var filedAt = doc.RootElement.TryGetProperty("filedAt", out var ft)
     && ft.ValueKind == JsonValueKind.String
     && DateTimeOffset.TryParse(ft.GetString(), out var parsed)
     ? (DateTimeOffset?)parsed : null;
    // A 2xx without an id must not read as success.
    if (recordId == null)
     return FilingResult.Fail("Vault accepted the filing but returned no record id.", (int)resp.StatusCode, false);
    return FilingResult.Ok(recordId, vaultUrl, duplicate, filedPath, alsoFiledTo, filedByName, filedAt, false);
   }

   var status = (int)resp.StatusCode;
   var reason = ExplainFailure(resp.StatusCode, body);
   // Only 5xx, 408 and 429 count as transient, which lets the caller queue a retry. Any other 4xx
   // is final.
   var transient = status >= 500 || status == 408 || status == 429;
   return FilingResult.Fail(reason, status, transient);
  }
  // Propagate OCE so a caller's cancellation isn't read as a connection failure.
  catch (OperationCanceledException) { throw; }
  catch (Exception ex)
  {
   return FilingResult.Fail("Vault unreachable — " + AlveNix.Core.Helper.UserFacingError.Explain(ex), null, true);
  }
 }

 /// <summary>Start a new conversation in a workspace folder; the returned id identifies it for every later continuation.</summary>
 public async Task<(Guid? ConversationId, string? Error, bool Transient)> CreateConversationAsync(
  Guid workspaceId, Guid? folderId, string title, Guid? documentTypeId, CancellationToken ct)
 {
  if (!IsConfigured) return (null, "Records is not configured for this sign-in.", true);
  try
  {
   using var resp = await _http.PostAsJsonAsync(Records + "/conversations",
    new { workspaceId, folderId, title = title.Length > 500 ? title[..500] : title, documentTypeId }, Json, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (resp.IsSuccessStatusCode)
   {
    using var doc = JsonDocument.Parse(body);
    var id = doc.RootElement.GetProperty("conversationId");
    return (id.GetGuid(), null, false);
   }
   var status = (int)resp.StatusCode;
   var reason = ExplainFailure(resp.StatusCode, body);
   // Same transient rule as FileAsync: 5xx, 408 and 429.
   var transient = status >= 500 || status is 408 or 429;
   return (null, reason, transient);
  }
  // Propagate OCE so a caller's ct-cancel path doesn't read as a connection
  // problem — see FileAsync's rethrow rationale.
  catch (OperationCanceledException) { throw; }
  catch (Exception ex)
  {
   return (null, "Vault unreachable — " + AlveNix.Core.Helper.UserFacingError.Explain(ex), true);
  }
 }

 /// <summary>Parse one placement from a record JSON element.</summary>
 public static PlacementDto ParsePlacement(JsonElement item) => new()
 {
  RecordId = item.GetProperty("id").GetString(),
  WorkspaceId = item.GetProperty("workspaceId").GetGuid(),
  FolderId = NullableGuid(item, "folderId"),
  FiledByUserId = NullableGuid(item, "filedByUserId"),
  FiledByName = item.TryGetProperty("filedByName", out var fbn) && fbn.ValueKind == JsonValueKind.String ? fbn.GetString() : null,
  FiledAt = item.TryGetProperty("filedAt", out var fa) && fa.ValueKind == JsonValueKind.String
   && DateTimeOffset.TryParse(fa.GetString(), out var dto) ? dto : null,
  Sensitivity = ReadSensitivity(item),
 };

 private static RecordSensitivity ReadSensitivity(JsonElement item)
 {
  // Accepts the enum name or its number; anything absent or unrecognised
  // falls back to Confidential, never to a lower rating.
  if (item.TryGetProperty("sensitivity", out var s))
  {
   if (s.ValueKind == JsonValueKind.String && Enum.TryParse<RecordSensitivity>(s.GetString(), ignoreCase: true, out var parsed))
    return parsed;
   if (s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var num) && Enum.IsDefined(typeof(RecordSensitivity), num))
    return (RecordSensitivity)num;
  }
  return RecordSensitivity.Confidential;
 }

 /// <summary>
 /// Filed-at lookup for a batch of source ids, carrying the full placement set per id
 /// (at most 200 distinct ids).
 /// </summary>
 public async Task<Dictionary<string, List<PlacementDto>>> LookupBySourceIdsAsync(IEnumerable<string> sourceIds, CancellationToken ct = default)
 {
  // Keys ignore case, so callers can look up a source id in any casing.
  var map = new Dictionary<string, List<PlacementDto>>(StringComparer.OrdinalIgnoreCase);
  if (!IsConfigured) return map;
  // Blank ids are dropped and duplicates removed before the 200 cap. Distinct here is
  // case-sensitive while the map ignores case, so ids differing only in case each still take a
  // slot.
  var distinct = sourceIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Take(200).ToList();
  if (distinct.Count == 0) return map;
  try
  {
   foreach (var batch in SourceIdBatches(distinct))
   {
    // pageSize 200 matches the 200-id cap. The batch text is already escaped by SourceIdBatches,
    // so it is not escaped again here.
    using var resp = await _http.GetAsync($"{Records}?sourceIds={batch}&pageSize=200", ct);
    // A failed batch is skipped, so the map can hold results for only some of the ids. Ids with no
    // filing never get a key.
    if (!resp.IsSuccessStatusCode) continue;
    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
    {
     var sid = item.TryGetProperty("sourceId", out var si) ? si.GetString() : null;
     if (string.IsNullOrEmpty(sid)) continue;
     // One source id can have several placements, one per record returned for it.
     if (!map.TryGetValue(sid, out var list)) map[sid] = list = new List<PlacementDto>();
     list.Add(ParsePlacement(item));
    }
   }
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] lookup failed: " + ex.Message);
  }
  return map;
 }

 // Each id is escaped and joined with an escaped comma, so the URLs carry exactly one
 // layer of encoding. A new batch starts whenever the next id would push the current
 // one past maxChars, keeping each request URL within server length limits.
 public static System.Collections.Generic.IEnumerable<string> SourceIdBatches(System.Collections.Generic.IEnumerable<string> ids, int maxChars = 6000)
 {
  var sb = new System.Text.StringBuilder();
  // The escaped comma is "%2C", three characters, and it counts toward maxChars.
  var comma = Uri.EscapeDataString(",");
  foreach (var id in ids)
  {
   var escaped = Uri.EscapeDataString(id);
   // The sb.Length > 0 test means an id longer than maxChars on its own still goes out as a batch
   // by itself. Example: with maxChars 10, ids "a b" and "cdef" become "a%20b%2Ccdef" (12 chars).
   // That is over the limit, so they yield "a%20b" and then "cdef".
   if (sb.Length > 0 && sb.Length + comma.Length + escaped.Length > maxChars)
   {
    yield return sb.ToString();
    sb.Clear();
   }
   if (sb.Length > 0) sb.Append(comma);
   sb.Append(escaped);
  }
  // No ids give no batches at all, not one empty batch.
  if (sb.Length > 0) yield return sb.ToString();
 }

 /// <summary>Claim check for one email in a workspace (and optional folder); null when nothing matches.</summary>
 public async Task<ClaimResultDto?> ClaimAsync(string sourceId, Guid workspaceId, Guid? folderId, CancellationToken ct = default)
 {
  // A blank source id short-circuits to null without a request, the same as "nothing matches".
  if (!IsConfigured || string.IsNullOrWhiteSpace(sourceId)) return null;
  try
  {
   using var resp = await _http.PostAsJsonAsync(Records + "/claims", new { sourceId, workspaceId, folderId }, Json, ct);
   if (resp.StatusCode == HttpStatusCode.NotFound) return null;
   if (!resp.IsSuccessStatusCode)
   {
    _logger.LogWarning($"[Records] claim HTTP {(int)resp.StatusCode}");
    return null;
   }
   return await resp.Content.ReadFromJsonAsync<ClaimResultDto>(Json, ct);
  }
  catch (OperationCanceledException) { throw; }
  catch (Exception ex)
  {
   _logger.LogWarning("[Records] claim failed: " + ex.Message);
   return null;
  }
 }

 /// <summary>Result of a create-while-filing call. A null Id is not always a failure: 409 returns the existing workspace to file into anyway.</summary>
 /// <param name="Id">The created workspace's id, on success.</param>
 /// <param name="ExistingId">On a 409 (name already in use), the existing workspace's id.</param>
 /// <param name="ExistingName">On a 409, the existing workspace's exact name.</param>
 /// <param name="Error">A user-facing message on failure; on a 409 the server's error text, if any.</param>
 public sealed record CreateWorkspaceResult(Guid? Id, Guid? ExistingId, string? ExistingName, string? Error);

 /// <summary>Creates a new workspace in the collection for filing. A null Id is not always a failure — 409 carries an existing workspace to file into anyway.</summary>
 public async Task<CreateWorkspaceResult> CreateWorkspaceWhileFilingAsync(Guid collectionId, string name, string address, CancellationToken ct = default)
 {
  if (!IsConfigured) return new(null, null, null, "Records is not configured for this sign-in.");
  try
  {
   using var req = new HttpRequestMessage(HttpMethod.Post, $"{Records}/collections/{collectionId}/workspaces")
    { Content = JsonContent.Create(new { name, address }, options: Json) };
   // This header marks the call as coming from the email client.
   req.Headers.TryAddWithoutValidation("X-Mx-Client", "email");
   using var resp = await _http.SendAsync(req, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (resp.IsSuccessStatusCode)
   {
    using var doc = JsonDocument.Parse(body);
    return new(doc.RootElement.GetProperty("id").GetGuid(), null, null, null);
   }
   if (resp.StatusCode == HttpStatusCode.Conflict)
   {
    // Surface the existing workspace so the UI can offer to file into it instead of erroring out.
    using var doc = JsonDocument.Parse(body);
    // A 409 without an "existing" object falls through to the generic error at the end.
    if (doc.RootElement.TryGetProperty("existing", out var existing) && existing.ValueKind == JsonValueKind.Object)
     return new(null, existing.GetProperty("id").GetGuid(), existing.GetProperty("name").GetString(), TryError(body));
   }
   if (resp.StatusCode == HttpStatusCode.NotFound)
    // The one expected 404: a portal deployment that predates our endpoint.
    return new(null, null, null, "This Portal can't add new ones from the app yet.");
   return new(null, null, null, TryError(body) ?? $"Couldn't create it ({(int)resp.StatusCode}).");
  }
  catch (OperationCanceledException) { return new(null, null, null, null); }
  catch (Exception ex)
  {
   _logger.LogWarning("[Records] create-while-filing failed: " + ex.Message);
   return new(null, null, null, "Couldn't reach the Portal — check the connection and try again.");
  }
 }

 /// <summary>Result shape for every FolderSyncRule CRUD endpoint. Ok carries the refreshed list; Unsupported flags a portal build without the endpoint.</summary>
 /// <param name="Ok">Whether the call succeeded.</param>
 /// <param name="Unsupported">Whether the portal build predates this endpoint (404).</param>
 /// <param name="Rules">The refreshed rule list on success; null otherwise.</param>
 /// <param name="Error">A user-facing message on failure; null on success.</param>
 public sealed record FolderRulesResult(bool Ok, bool Unsupported, List<FolderSyncRuleDto>? Rules, string? Error);

 /// <summary>GET the signed-in user's FolderSyncRule rows.</summary>
 public async Task<FolderRulesResult> GetFolderRulesAsync(CancellationToken ct = default)
 {
  if (!IsConfigured) return new(false, false, null, null);
  try
  {
   using var resp = await _http.GetAsync(Records + "/folder-sync-rules", ct);
   // 404 means this portal lacks the endpoint. That differs from a plain failure, which has both
   // flags false.
   if (resp.StatusCode == HttpStatusCode.NotFound) return new(false, true, null, null);
   if (!resp.IsSuccessStatusCode)
   {
    _logger.LogWarning($"[Records] folder-sync-rules HTTP {(int)resp.StatusCode}");
    return new(false, false, null, null);
   }
   var rules = await resp.Content.ReadFromJsonAsync<List<FolderSyncRuleDto>>(Json, ct);
   // A null body becomes an empty list, so Ok always carries a non-null list.
   return new(true, false, rules ?? new(), null);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] folder-sync-rules failed: " + ex.Message);
   return new(false, false, null, null);
  }
 }

 /// <summary>Create or update a rule server-side (PUT).</summary>
 public Task<FolderRulesResult> PutFolderRuleAsync(FolderSyncRuleDto rule, CancellationToken ct = default)
  => SendRulesAsync(HttpMethod.Put, Records + "/folder-sync-rules", rule, ct);

 /// <summary>Import a set of rules to the server in one call; the response carries the resulting rule list.</summary>
 public async Task<FolderRulesResult> ImportFolderRulesAsync(IReadOnlyList<FolderSyncRuleDto> rules, CancellationToken ct = default)
 {
  if (!IsConfigured) return new(false, false, null, null);
  try
  {
   using var resp = await _http.PostAsJsonAsync(Records + "/folder-sync-rules/import", rules, Json, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (resp.StatusCode == HttpStatusCode.NotFound) return new(false, true, null, null);
   // The server's "error" text is preferred. Otherwise the error is the bare status.
   if (!resp.IsSuccessStatusCode) return new(false, false, null, TryError(body) ?? $"HTTP {(int)resp.StatusCode}");
   using var doc = JsonDocument.Parse(body);
   // The refreshed list is read from the "rules" property. If it is absent, an empty list is
   // returned with Ok still true.
   var merged = doc.RootElement.TryGetProperty("rules", out var el)
    ? JsonSerializer.Deserialize<List<FolderSyncRuleDto>>(el, Json) : null;
   return new(true, false, merged ?? new(), null);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] folder-sync-rules import failed: " + ex.Message);
   return new(false, false, null, ex.Message);
  }
 }

 /// <summary>Remove a rule by mailbox and folder path. A 404 reports the endpoint as unsupported.</summary>
 public async Task<FolderRulesResult> DeleteFolderRuleAsync(string mailboxAddress, string folderPath, CancellationToken ct = default)
 {
  if (!IsConfigured) return new(false, false, null, null);
  try
  {
   using var resp = await _http.DeleteAsync(Records + "/folder-sync-rules"
    + "?mailboxAddress=" + Uri.EscapeDataString(mailboxAddress)
    + "&folderPath=" + Uri.EscapeDataString(folderPath), ct);
   if (resp.StatusCode == HttpStatusCode.NotFound) return new(false, true, null, null);
   // The delete returns no rule list. Callers refetch if they need one.
   return new(resp.IsSuccessStatusCode, false, null, resp.IsSuccessStatusCode ? null : $"HTTP {(int)resp.StatusCode}");
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] folder-sync-rules delete failed: " + ex.Message);
   return new(false, false, null, ex.Message);
  }
 }

 // Shared body for rule mutations — the response carries the refreshed list
 // in one round-trip so the UI doesn't need a follow-up GET.
 private async Task<FolderRulesResult> SendRulesAsync(HttpMethod method, string url, object body, CancellationToken ct)
 {
  if (!IsConfigured) return new(false, false, null, null);
  try
  {
   using var req = new HttpRequestMessage(method, url) { Content = JsonContent.Create(body, options: Json) };
   using var resp = await _http.SendAsync(req, ct);
   var text = await resp.Content.ReadAsStringAsync(ct);
   // The body is read before the 404 check. A 404 never inspects it.
   if (resp.StatusCode == HttpStatusCode.NotFound) return new(false, true, null, null);
   if (!resp.IsSuccessStatusCode) return new(false, false, null, TryError(text) ?? $"HTTP {(int)resp.StatusCode}");
   // A body that isn't a rule list still returns Ok, with an empty list.
   return new(true, false, TryParse<List<FolderSyncRuleDto>>(text) ?? new(), null);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning($"[Records] folder-sync-rules {method} failed: {ex.Message}");
   return new(false, false, null, ex.Message);
  }
 }
 /// <summary>Browse workspace records (thread drill-down).</summary>
 public async Task<(List<VaultRecordDto> Items, int Total, string? Error)> BrowseAsync(Guid workspaceId, Guid? folderId, string? query, int page, int pageSize, CancellationToken ct = default)
 {
  if (!IsConfigured) return (new(), 0, "Records is not configured for this sign-in.");
  try
  {
   // page is raised to at least 1 and pageSize kept within 1–200. For example, page 0 with size
   // 500 sends page=1&pageSize=200.
   var url = $"{Records}?workspaceId={workspaceId}&page={Math.Max(1, page)}&pageSize={Math.Clamp(pageSize, 1, 200)}";
   if (folderId is { } fid) url += $"&folderId={fid}";
   if (!string.IsNullOrWhiteSpace(query)) url += "&q=" + Uri.EscapeDataString(query);
   using var resp = await _http.GetAsync(url, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (!resp.IsSuccessStatusCode) return (new(), 0, ExplainFailure(resp.StatusCode, body));
   using var doc = JsonDocument.Parse(body);
   var items = doc.RootElement.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array
    ? JsonSerializer.Deserialize<List<VaultRecordDto>>(it, Json) ?? new() : new List<VaultRecordDto>();
   // Without a numeric "total" the count falls back to the items on this page.
   var total = doc.RootElement.TryGetProperty("total", out var t) && t.TryGetInt32(out var tt) ? tt : items.Count;
   return (items, total, null);
  }
  catch (OperationCanceledException) { throw; }
  catch (Exception ex)
  {
   return (new(), 0, "Vault unreachable — " + AlveNix.Core.Helper.UserFacingError.Explain(ex));
  }
 }

 /// <summary>Cross-workspace search (filtered view) over the same GET endpoint.</summary>
 public async Task<(List<VaultRecordDto> Items, int Total, string? Error)> SearchAsync(VaultSearchFilters filters, int page, int pageSize, CancellationToken ct = default)
 {
  if (!IsConfigured) return (new(), 0, "Records is not configured for this sign-in.");
  try
  {
   // Same page clamps as BrowseAsync. Every filter is optional.
   var url = $"{Records}?page={Math.Max(1, page)}&pageSize={Math.Clamp(pageSize, 1, 200)}";
   if (filters.WorkspaceId is { } wid) url += $"&workspaceId={wid}";
   if (filters.FolderId is { } fid) url += $"&folderId={fid}";
   if (!string.IsNullOrWhiteSpace(filters.Query)) url += "&q=" + Uri.EscapeDataString(filters.Query);
   if (!string.IsNullOrWhiteSpace(filters.Channel)) url += "&channel=" + Uri.EscapeDataString(filters.Channel);
   // Dates go out as UTC round-trip text, escaped because of "+" and ":".
   if (filters.From is { } from) url += "&from=" + Uri.EscapeDataString(from.UtcDateTime.ToString("o"));
   if (filters.To is { } to) url += "&to=" + Uri.EscapeDataString(to.UtcDateTime.ToString("o"));
   if (filters.IncludeArchived) url += "&includeArchived=true";
   // "date" is left out because it is the server's default sort.
   if (!string.IsNullOrWhiteSpace(filters.Sort) && filters.Sort != "date") url += "&sort=" + filters.Sort;
   // Descending is the default, so only ascending adds a parameter.
   if (!filters.Descending) url += "&dir=asc";
   using var resp = await _http.GetAsync(url, ct);
   var body = await resp.Content.ReadAsStringAsync(ct);
   if (!resp.IsSuccessStatusCode) return (new(), 0, ExplainFailure(resp.StatusCode, body));
   using var doc = JsonDocument.Parse(body);
   var items = doc.RootElement.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array
    ? JsonSerializer.Deserialize<List<VaultRecordDto>>(it, Json) ?? new() : new List<VaultRecordDto>();
   var total = doc.RootElement.TryGetProperty("total", out var t) && t.TryGetInt32(out var tt) ? tt : items.Count;
   return (items, total, null);
  }
  catch (OperationCanceledException) { throw; }
  catch (Exception ex)
  {
   return (new(), 0, "Vault unreachable — " + AlveNix.Core.Helper.UserFacingError.Explain(ex));
  }
 }

 /// <summary>Record detail with versions, lineage, filings, processing.</summary>
 public async Task<RecordDetailDto?> GetRecordAsync(string recordId, CancellationToken ct = default)
 {
  if (!IsConfigured) return null;
  try
  {
   using var resp = await _http.GetAsync(Records + "/" + recordId, ct);
   if (!resp.IsSuccessStatusCode) { _logger.LogWarning($"[Records] get record {recordId} HTTP {(int)resp.StatusCode}"); return null; }
   return await resp.Content.ReadFromJsonAsync<RecordDetailDto>(Json, ct);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   _logger.LogWarning("[Records] get record failed: " + ex.Message);
   return null;
  }
 }

 /// <summary>Download an object's raw bytes (attachments, full EML).</summary>
 public async Task<(byte[]? Bytes, string? Error)> DownloadObjectAsync(string recordId, Guid objectId, CancellationToken ct = default)
 {
  if (!IsConfigured) return (null, "Records is not configured for this sign-in.");
  try
  {
   // ResponseHeadersRead so the failure path can read the body without buffering first.
   using var resp = await _http.GetAsync(Records + "/" + recordId + "/objects/" + objectId,
    HttpCompletionOption.ResponseHeadersRead, ct);
   if (!resp.IsSuccessStatusCode)
   {
    var status = resp.StatusCode;
    var body = await resp.Content.ReadAsStringAsync(ct);
    return (null, ExplainFailure(status, body));
   }
   var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
   return (bytes, null);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   return (null, "Vault unreachable — " + AlveNix.Core.Helper.UserFacingError.Explain(ex));
  }
 }

 // ── Unfile ───────────────────────────────────────────────────────────────

 /// <summary>Remove a record from the visible Vault; a held record is refused with held=true.</summary>
 public async Task<(bool Ok, string? Error, bool Held)> UnfileAsync(
  string recordId, string? reason, CancellationToken ct = default)
 {
  if (!IsConfigured) return (false, "Records is not configured for this sign-in.", false);
  try
  {
   // The query string is added only for a non-blank reason.
   var q = string.IsNullOrWhiteSpace(reason) ? "" : "?reason=" + Uri.EscapeDataString(reason);
   using var resp = await _http.DeleteAsync(Records + "/" + recordId + q, ct);
   if (resp.IsSuccessStatusCode) return (true, null, false);
   var body = await resp.Content.ReadAsStringAsync(ct);
   // Held is set only on a 409 whose body contains the quoted word "held" in any case. The message
   // itself comes from ExplainFailure.
   var held = resp.StatusCode == HttpStatusCode.Conflict && body.Contains("\"held\"", StringComparison.OrdinalIgnoreCase);
   return (false, ExplainFailure(resp.StatusCode, body), held);
  }
  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
  {
   return (false, "Vault unreachable — " + AlveNix.Core.Helper.UserFacingError.Explain(ex), false);
  }
 }

 // ── failure vocabulary ───────────────────────────────────────────────────

 /// <summary>Turn an HTTP failure into the plain-English status users act on (reasons: module-disabled, no-workspace-access, group-required, held; else the server's error or the status code).</summary>
 public static string ExplainFailure(HttpStatusCode status, string? body)
 {
  try
  {
   // An empty or blank body is parsed as "{}", so it falls through to the status-code messages
   // instead of throwing.
   using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
   var reason = doc.RootElement.TryGetProperty("reason", out var r) ? r.GetString() : null;
   var group = doc.RootElement.TryGetProperty("group", out var g) ? g.GetString() : null;
   var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
   // For 403 the reason decides the message. An unknown or missing reason gives the generic
   // permission text and never uses the server's error.
   if (status == HttpStatusCode.Forbidden)
   {
    return reason switch
    {
     "group-required" => "Ask your admin to add you to the " + group + " group.",
     "no-workspace-access" => "That filing location isn't available to you — ask its owner.",
     "module-disabled" => "Records isn't enabled for your company.",
     _ => "You don't have permission to do that.",
    };
   }
   if (status == HttpStatusCode.Conflict && reason == "held")
    return "This record is under legal hold and can't be unfiled.";
   // Outside 403 and held-409, the server's "error" text wins over the status-code fallbacks
   // below.
   if (!string.IsNullOrEmpty(error)) return error!;
  }
  catch (JsonException) { }
  return status switch
  {
   HttpStatusCode.Unauthorized => "Your sign-in has expired — sign in again.",
   HttpStatusCode.RequestEntityTooLarge => "This message is too large to file (limit 256 MB).",
   HttpStatusCode.ServiceUnavailable => "The Vault is temporarily unavailable; will retry.",
   _ => $"Filing failed ({(int)status}).",
  };
 }

 private static async Task<RecordsDenial?> ReadDenialAsync(HttpResponseMessage resp, CancellationToken ct)
 {
  // Any failure while reading the denial, not only bad JSON, yields null.
  try { return await resp.Content.ReadFromJsonAsync<RecordsDenial>(Json, ct); }
  catch { return null; }
 }

 // ── serialization ────────────────────────────────────────────────────────

 private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
 {
  // Enums are read and written as strings; numbers still parse.
  Converters = { new JsonStringEnumConverter() }
 };

 /// <summary>
 /// The value counts only if it is a string that parses as a GUID. A missing, null or malformed
 /// value gives null.
 /// </summary>
 private static Guid? NullableGuid(JsonElement el, string name)
  => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && Guid.TryParse(v.GetString(), out var g) ? g : null;

 /// <summary>One multipart file part of a filing.</summary>
 public sealed class FilePart
 {
  /// <summary>
  /// The part name defaults to "attachment". The file name keys the hash map in FileAsync.
  /// </summary>
  public string PartName { get; init; } = "attachment";
  public string FileName { get; init; } = string.Empty;
  public string ContentType { get; init; } = "application/octet-stream";
  public byte[] Bytes { get; init; } = Array.Empty<byte>();
 }
}
