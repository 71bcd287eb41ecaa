// Stand-in for the company servers' databases and file storage: everything the app sends is kept
// here (in memory, and in <StateFolder>/state.json plus <StateFolder>/blobs/ when a state folder is
// set) and every answer is read from it. The admin set-up (people, rooms, the test user's events,
// Records master data, releases) comes from seed.json.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace StandInServer;

/// <summary>The whole server state. Every read and write happens under <see cref="Store.Gate"/>.</summary>
public sealed class StandInState
{
    public CompanyData Company { get; set; } = new();
    public List<PersonData> People { get; set; } = new();
    public List<RoomData> Rooms { get; set; } = new();
    public JsonObject RecordsSeed { get; set; } = new();
    public List<ReleaseData> Releases { get; set; } = new();

    /// <summary>The billing answer. Unpaid (read-only) until a test's own call changes it.</summary>
    public AccessData Access { get; set; } = new();
    /// <summary>Feature flags set by a test; null means derived from the access level.</summary>
    public Dictionary<string, string>? FeatureOverrides { get; set; }
    public UsageData Usage { get; set; } = new();

    public CompanySignatureData? CompanySignature { get; set; }
    public List<TemplateData> Templates { get; set; } = new();
    public List<OutOfOfficeData> OutOfOffice { get; set; } = new();
    public List<RuleSetData> RuleSets { get; set; } = new();
    public List<SharedMailboxData> SharedMailboxes { get; set; } = new();
    public List<SharedReplyData> SharedReplies { get; set; } = new();
    public List<LargeFileData> LargeFiles { get; set; } = new();
    public List<JsonObject> CompanyContactLists { get; set; } = new();
    public List<CompanyBlockData> CompanyBlocks { get; set; } = new();
    public List<PersonalBlockData> PersonalBlocks { get; set; } = new();
    public List<TransferData> Transfers { get; set; } = new();
    public List<MeetingData> Meetings { get; set; } = new();
    /// <summary>Profile pictures: lower-case address → blob id.</summary>
    public Dictionary<string, PhotoData> Photos { get; set; } = new();

    public List<EventData> Events { get; set; } = new();
    public long NextEventId { get; set; } = 1;

    /// <summary>Records, one set per tenant id; a tenant first seen starts from <see cref="RecordsSeed"/>.</summary>
    public Dictionary<string, TenantRecords> Tenants { get; set; } = new();

    public List<TicketData> Tickets { get; set; } = new();
    public int NextTicketNumber { get; set; } = 1001;
    public List<CrashData> Crashes { get; set; } = new();

    /// <summary>How a test asked the update feed to be spoiled: null, "signature", "key" or "installer".</summary>
    public string? UpdateTamper { get; set; }

    /// <summary>Denials a test asked for (see TestControlRoutes).</summary>
    public List<FaultData> Faults { get; set; } = new();
}

public sealed class CompanyData
{
    public string Name { get; set; } = "";
    public string Domain { get; set; } = "";
}

public sealed class PersonData
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Sub { get; set; }
    public string? Title { get; set; }
}

public sealed class RoomData
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int? Capacity { get; set; }
    public string? Where { get; set; }
}

public sealed class ReleaseData
{
    public string Product { get; set; } = "email";
    public string Platform { get; set; } = "macos";
    public string Version { get; set; } = "";
    public string? MinimumSupportedVersion { get; set; }
    public string? Notes { get; set; }
    public bool Superseded { get; set; }
    public DateTimeOffset PublishedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>When set, the manifest names this hash instead of the installer's real one (a test of the refusal).</summary>
    public string? Sha256Override { get; set; }
}

public sealed class AccessData
{
    public bool IsRegistered { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public string Level { get; set; } = "ReadOnly";
    public DateTimeOffset? ReadOnlyUntil { get; set; }
    public DateTimeOffset? PaidSince { get; set; }
}

public sealed class UsageData
{
    public int AiCalls { get; set; }
    public double SttSeconds { get; set; }
    public long TtsChars { get; set; }
    public int MlCalls { get; set; }
}

public sealed class CompanySignatureData
{
    public bool Enabled { get; set; }
    public string? Html { get; set; }
    public bool AllowPersonalLine { get; set; } = true;
}

public sealed class TemplateData
{
    public Guid Id { get; set; }
    public string Owner { get; set; } = "";
    public bool IsCompany { get; set; }
    public string Name { get; set; } = "";
    public string? Subject { get; set; }
    public string Body { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class OutOfOfficeData
{
    public string Owner { get; set; } = "";
    public string MailboxAddress { get; set; } = "";
    public string Method { get; set; } = "Responder";
    public bool Enabled { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public string? TimeZone { get; set; }
    public string Audience { get; set; } = "Everyone";
    public string InternalMessage { get; set; } = "";
    public string ExternalMessage { get; set; } = "";
    public DateTimeOffset? ConsentAt { get; set; }
    public ServerData? Server { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A mailbox's server login as the app sent it; the password is kept, never sent back.</summary>
public sealed class ServerData
{
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; }
    public string ImapSecurity { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; }
    public string SmtpSecurity { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Password { get; set; }
}

public sealed class RuleSetData
{
    public string Owner { get; set; } = "";
    public string MailboxAddress { get; set; } = "";
    public JsonArray Rules { get; set; } = new();
    public ServerData? Imap { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class SharedMailboxData
{
    public string Id { get; set; } = "";
    public string Address { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public int CredentialsVersion { get; set; } = 1;
    /// <summary>Who the mailbox is granted to (lower-case addresses); empty means everyone in the company.</summary>
    public List<string> GrantedTo { get; set; } = new();
}

public sealed class SharedReplyData
{
    public string MailboxId { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string RepliedBy { get; set; } = "";
    public DateTimeOffset RepliedAt { get; set; }
}

public sealed class LargeFileData
{
    public string Token { get; set; } = "";
    public string Owner { get; set; } = "";
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string BlobId { get; set; } = "";
    public DateTimeOffset UploadedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class CompanyBlockData
{
    public string Value { get; set; } = "";
    public string? Reason { get; set; }
}

public sealed class PersonalBlockData
{
    public string Owner { get; set; } = "";
    public string MailboxAddress { get; set; } = "";
    public string Value { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; }
}

public sealed class TransferData
{
    public string Code { get; set; } = "";
    public string Owner { get; set; } = "";
    public JsonObject Payload { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Redeemed { get; set; }
}

public sealed class MeetingData
{
    public string Code { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public List<string> Attendees { get; set; } = new();
}

public sealed class PhotoData
{
    public string BlobId { get; set; } = "";
    public string MediaType { get; set; } = "image/png";
}

public sealed class EventData
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? Location { get; set; }
    public DateTime StartTimeUtc { get; set; }
    public DateTime EndTimeUtc { get; set; }
    public bool IsAllDay { get; set; }
    public int EventType { get; set; } = 1;
    public string? ColorHex { get; set; }
    public List<string> Attendees { get; set; } = new();
    public string? OrganizerUserId { get; set; }
    public string? OrganizerEmail { get; set; }
    public Guid? RoomId { get; set; }
    public string? MeetingLink { get; set; }
    public int Sequence { get; set; }
    public List<ResponseData> Responses { get; set; } = new();
}

public sealed class ResponseData
{
    public string Email { get; set; } = "";
    public string Status { get; set; } = "NeedsAction";
    public string? Comment { get; set; }
    public string? Source { get; set; }
    public DateTimeOffset? RespondedAt { get; set; }
}

/// <summary>One tenant's Vault: its master data (seeded, grown by workspace creation), records and rules.</summary>
public sealed class TenantRecords
{
    public JsonObject MasterData { get; set; } = new();
    public List<RecordData> Records { get; set; } = new();
    public List<ConversationData> Conversations { get; set; } = new();
    public List<FolderSyncRuleData> FolderSyncRules { get; set; } = new();
    public List<JsonNode?> Outcomes { get; set; } = new();
    public List<ReminderData> Reminders { get; set; } = new();
}

public sealed class RecordData
{
    public Guid Id { get; set; }
    public string? SourceId { get; set; }
    public string? SourceThreadId { get; set; }
    public string Channel { get; set; } = "Email";
    public string Subject { get; set; } = "";
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Preview { get; set; }
    public string? Text { get; set; }
    public DateTimeOffset? SourceDate { get; set; }
    public DateTimeOffset FiledAt { get; set; }
    public string? FiledByUserId { get; set; }
    public string? FiledByName { get; set; }
    public string? FiledByEmail { get; set; }
    public Guid WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public Guid? ConversationId { get; set; }
    public string Sensitivity { get; set; } = "Internal";
    public long SizeBytes { get; set; }
    public int AttachmentCount { get; set; }
    public bool IsHeld { get; set; }
    public bool IsArchived { get; set; }
    public bool Automatic { get; set; }
    public DateTimeOffset? RetainUntil { get; set; }
    public List<string> ParticipantAddresses { get; set; } = new();
    public JsonNode? Participants { get; set; }
    public JsonNode? Entities { get; set; }
    public JsonNode? Recommendation { get; set; }
    public List<ObjectData> Objects { get; set; } = new();
    public bool Deleted { get; set; }
    public string? DeleteReason { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}

public sealed class ObjectData
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string MimeType { get; set; } = "application/octet-stream";
    public long SizeBytes { get; set; }
    public bool IsMessageItself { get; set; }
    public string Sha256 { get; set; } = "";
    public string BlobId { get; set; } = "";
}

public sealed class ConversationData
{
    public Guid Id { get; set; }
    public Guid WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
    public string Title { get; set; } = "";
    public Guid? DocumentTypeId { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class FolderSyncRuleData
{
    public string Owner { get; set; } = "";
    public string MailboxAddress { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public bool IncludeSubfolders { get; set; }
    public string Sensitivity { get; set; } = "Internal";
    public List<FolderSyncLocationData> Locations { get; set; } = new();
}

public sealed class FolderSyncLocationData
{
    public Guid WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
}

/// <summary>A job's next date (set by a test: the job-work schedule is kept by the Portal's job module).</summary>
public sealed class ReminderData
{
    public Guid JobId { get; set; }
    public string Kind { get; set; } = "Deliver";
    public DateOnly Due { get; set; }
    public string? Text { get; set; }
}

public sealed class TicketData
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "new";
    public string? FixedInVersion { get; set; }
    public JsonObject Request { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>The last time the reporter read the ticket; a support reply after it is "new".</summary>
    public DateTimeOffset? SeenByReporterAt { get; set; }
    public List<TicketEventData> Events { get; set; } = new();
}

public sealed class TicketEventData
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "Comment";
    public string Author { get; set; } = "";
    public bool FromSupport { get; set; }
    public string? Text { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public long? SizeBytes { get; set; }
    public string? BlobId { get; set; }
    public string? AttachmentKind { get; set; }
    public DateTimeOffset At { get; set; }
}

public sealed class CrashData
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public JsonObject Summary { get; set; } = new();
    public DateTimeOffset ReceivedAt { get; set; }
}

/// <summary>
/// A denial a test asked for: requests whose path starts with <see cref="PathPrefix"/> (and match
/// <see cref="Method"/> when set) get <see cref="Status"/> with <see cref="Body"/> instead of the normal answer.
/// </summary>
public sealed class FaultData
{
    public string Id { get; set; } = "";
    public string PathPrefix { get; set; } = "";
    public string? Method { get; set; }
    public int Status { get; set; }
    public JsonObject? Body { get; set; }
    public bool AccessRemoved { get; set; }
    /// <summary>How many more requests it applies to; null for until removed.</summary>
    public int? Remaining { get; set; }
}

/// <summary>The state, its lock, its persistence and the blob files.</summary>
public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string? _folder;
    private readonly string _seedFile;
    private readonly Dictionary<string, byte[]> _memoryBlobs = new();

    public object Gate { get; } = new();
    public StandInState State { get; private set; }

    public Store(string? folder, string seedFile)
    {
        _folder = string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder);
        _seedFile = seedFile;
        State = Load();
    }

    public bool Persists => _folder != null;

    private string StatePath => Path.Combine(_folder!, "state.json");
    private string BlobFolder => Path.Combine(_folder!, "blobs");

    private StandInState Load()
    {
        if (_folder != null && File.Exists(StatePath))
        {
            var saved = JsonSerializer.Deserialize<StandInState>(File.ReadAllText(StatePath), Json);
            if (saved != null) return saved;
        }
        return FromSeed();
    }

    /// <summary>A fresh state holding only the seed's admin set-up.</summary>
    private StandInState FromSeed()
    {
        var state = new StandInState();
        if (!File.Exists(_seedFile)) return state;
        var seed = JsonNode.Parse(File.ReadAllText(_seedFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        if (seed["company"] is JsonObject company)
            state.Company = company.Deserialize<CompanyData>(Json) ?? new();
        if (seed["people"] is JsonArray people)
            state.People = people.Deserialize<List<PersonData>>(Json) ?? new();
        if (seed["rooms"] is JsonArray rooms)
            state.Rooms = rooms.Deserialize<List<RoomData>>(Json) ?? new();
        if (seed["records"] is JsonObject records)
            state.RecordsSeed = (JsonObject)records.DeepClone();
        if (seed["releases"] is JsonArray releases)
            state.Releases = releases.Deserialize<List<ReleaseData>>(Json) ?? new();
        // Events are dated "day" days from today (local), so they fall in the month the calendar opens on.
        foreach (var e in (seed["events"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var day = DateTime.Today.AddDays((int?)e["day"] ?? 0);
            var allDay = (bool?)e["isAllDay"] == true;
            var start = allDay ? day : day + TimeSpan.Parse((string)e["at"]!, System.Globalization.CultureInfo.InvariantCulture);
            var organizer = (string)e["organizerEmail"]!;
            var attendees = e["attendees"]?.Deserialize<List<string>>(Json) ?? new();
            state.Events.Add(new EventData
            {
                Id = state.NextEventId++,
                Title = (string)e["title"]!,
                Location = (string?)e["location"],
                StartTimeUtc = start.ToUniversalTime(),
                EndTimeUtc = (allDay ? day.AddDays(1) : start.AddMinutes((int)e["minutes"]!)).ToUniversalTime(),
                IsAllDay = allDay,
                EventType = (int?)e["eventType"] ?? 1,
                Attendees = attendees,
                OrganizerEmail = organizer,
                OrganizerUserId = state.People.FirstOrDefault(x => x.Email == organizer)?.Sub ?? organizer,
                RoomId = e["roomId"] is JsonNode room ? Guid.Parse((string)room!) : null,
                Responses = attendees.Select(a => new ResponseData { Email = a }).ToList(),
            });
        }
        return state;
    }

    /// <summary>Back to the seed: every kept item and blob is dropped.</summary>
    public void Reset()
    {
        lock (Gate)
        {
            State = FromSeed();
            _memoryBlobs.Clear();
            if (_folder != null && Directory.Exists(BlobFolder)) Directory.Delete(BlobFolder, true);
            Save();
        }
    }

    /// <summary>Writes the state file (when persisting). Call under <see cref="Gate"/> after a change.</summary>
    public void Save()
    {
        if (_folder == null) return;
        Directory.CreateDirectory(_folder);
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(State, Json));
        File.Move(tmp, StatePath, true);
    }

    public string PutBlob(byte[] bytes)
    {
        var id = Guid.NewGuid().ToString("N");
        if (_folder != null)
        {
            Directory.CreateDirectory(BlobFolder);
            File.WriteAllBytes(Path.Combine(BlobFolder, id), bytes);
        }
        else
        {
            lock (_memoryBlobs) _memoryBlobs[id] = bytes;
        }
        return id;
    }

    public byte[]? GetBlob(string id)
    {
        if (_folder != null)
        {
            var path = Path.Combine(BlobFolder, Path.GetFileName(id));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        lock (_memoryBlobs) return _memoryBlobs.TryGetValue(id, out var b) ? b : null;
    }

    public void DeleteBlob(string id)
    {
        if (_folder != null)
        {
            var path = Path.Combine(BlobFolder, Path.GetFileName(id));
            if (File.Exists(path)) File.Delete(path);
        }
        else
        {
            lock (_memoryBlobs) _memoryBlobs.Remove(id);
        }
    }

    /// <summary>Total bytes held for the tenant's storage line on the billing answer.</summary>
    public long StoredBytes()
    {
        long total = State.LargeFiles.Sum(f => f.SizeBytes);
        foreach (var t in State.Tenants.Values)
            total += t.Records.Where(r => !r.Deleted).Sum(r => r.SizeBytes);
        return total;
    }

    public static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
