using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.AppData;

namespace AlveNix.Core.Rules;

/// <summary>
/// Everything the local rule runner needs, in one JSON file on this device: each account's rules
/// in their order, the company and personal block lists as TelnoTor last sent them (plus the
/// user's own edits that have not reached it yet), and how far each account's Inbox has been
/// looked at. Thread-safe; every change is written to disk at once.
/// </summary>
public sealed class MailRuleStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly object _lock = new();
    private StoreFile _data;

    public MailRuleStore(string path)
    {
        _path = path;
        _data = Load(path);
    }

    /// <summary>"mail-rules.json" in the app's roaming data folder.</summary>
    public static string DefaultPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppBranding.RoamingFolderName);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "mail-rules.json");
    }

    /// <summary>Raised after a rule or a block list changed (not when only a mark moved), on the
    /// thread that changed it.</summary>
    public event Action? Changed;

    // --- rules -----------------------------------------------------------------------------

    /// <summary>The account's rules in the order they run. Copies: change one and Save it.</summary>
    public IReadOnlyList<MailRule> For(string accountId)
    {
        lock (_lock)
            return _data.Rules.Where(r => r.AccountId == accountId).Select(r => r.Clone()).ToList();
    }

    /// <summary>Replaces the rule with the same id in place, or adds it at the end of its
    /// account's list.</summary>
    public void Save(MailRule rule)
    {
        lock (_lock)
        {
            var copy = rule.Clone();
            var i = _data.Rules.FindIndex(r => r.Id == rule.Id);
            if (i >= 0)
                _data.Rules[i] = copy;
            else
                _data.Rules.Add(copy);
            Write();
        }
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            if (_data.Rules.RemoveAll(r => r.Id == id) == 0)
                return;
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Moves a rule <paramref name="delta"/> places within its own account's list
    /// (-1 earlier, +1 later). At either end it stays where it is.</summary>
    public void Move(string id, int delta)
    {
        lock (_lock)
        {
            var rule = _data.Rules.FirstOrDefault(r => r.Id == id);
            if (rule is null || delta == 0)
                return;

            var own = _data.Rules.Where(r => r.AccountId == rule.AccountId).ToList();
            var from = own.IndexOf(rule);
            var to = Math.Clamp(from + delta, 0, own.Count - 1);
            if (to == from)
                return;

            own.RemoveAt(from);
            own.Insert(to, rule);

            // The account's rules go back into the slots they held, so other accounts' rules
            // keep their places in the file.
            var next = 0;
            for (var i = 0; i < _data.Rules.Count; i++)
                if (_data.Rules[i].AccountId == rule.AccountId)
                    _data.Rules[i] = own[next++];
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Makes the account's rules exactly <paramref name="rules"/>, in that order — the
    /// server's copy replacing this one. Nothing is written or raised when they already match.</summary>
    public void ReplaceFor(string accountId, IEnumerable<MailRule> rules)
    {
        var incoming = rules.Select(r =>
        {
            var c = r.Clone();
            c.AccountId = accountId;
            return c;
        }).ToList();

        lock (_lock)
        {
            var current = _data.Rules.Where(r => r.AccountId == accountId).ToList();
            if (JsonSerializer.Serialize(current, Json) == JsonSerializer.Serialize(incoming, Json))
                return;

            _data.Rules.RemoveAll(r => r.AccountId == accountId);
            _data.Rules.AddRange(incoming);
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>True when no account has an enabled rule and no block list has an entry, so a
    /// pass would do nothing.</summary>
    public bool HasNothingToRun
    {
        get
        {
            lock (_lock)
                return !_data.Rules.Any(r => r.Enabled)
                    && _data.Company.Count == 0
                    && _data.Personal.Count == 0;
        }
    }

    // --- block lists -----------------------------------------------------------------------

    /// <summary>The company's blocks, as TelnoTor last sent them.</summary>
    public IReadOnlyList<CompanyBlockEntry> CompanyBlocked()
    {
        lock (_lock)
            return _data.Company.ToList();
    }

    /// <summary>The user's own blocks for one mailbox.</summary>
    public IReadOnlyList<BlockedSenderEntry> BlockedFor(string email)
    {
        var mailbox = MailboxKey(email);
        lock (_lock)
            return _data.Personal.Where(e => e.MailboxAddress == mailbox).ToList();
    }

    /// <summary>Whether this mailbox has block list edits that have not reached TelnoTor yet.</summary>
    public bool IsBlockedPending(string email)
    {
        var mailbox = MailboxKey(email);
        lock (_lock)
            return _data.PendingBlocks.Any(p => p.MailboxAddress == mailbox);
    }

    /// <summary>Replaces the company list; raises Changed only when it differs.</summary>
    public void SetCompanyBlocked(IEnumerable<CompanyBlockEntry> entries)
    {
        var incoming = entries
            .Select(e => new CompanyBlockEntry { Value = BlockList.Normalize(e.Value), Reason = e.Reason })
            .Where(e => e.Value is not null)
            .ToList();

        lock (_lock)
        {
            if (JsonSerializer.Serialize(_data.Company, Json) == JsonSerializer.Serialize(incoming, Json))
                return;
            _data.Company = incoming;
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Replaces one mailbox's own list; raises Changed only when it differs.</summary>
    public void SetBlockedFor(string email, IEnumerable<BlockedSenderEntry> entries)
    {
        var mailbox = MailboxKey(email);
        var incoming = entries
            .Select(e => new BlockedSenderEntry { Value = BlockList.Normalize(e.Value), MailboxAddress = mailbox, AddedAt = e.AddedAt })
            .Where(e => e.Value is not null)
            .DistinctBy(e => e.Value)
            .ToList();

        lock (_lock)
        {
            var current = _data.Personal.Where(e => e.MailboxAddress == mailbox).ToList();
            if (JsonSerializer.Serialize(current, Json) == JsonSerializer.Serialize(incoming, Json))
                return;
            _data.Personal.RemoveAll(e => e.MailboxAddress == mailbox);
            _data.Personal.AddRange(incoming);
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Adds one entry (already normalized) to a mailbox's own list. False when it was
    /// there already.</summary>
    public bool AddBlocked(string email, string value)
    {
        var mailbox = MailboxKey(email);
        lock (_lock)
        {
            if (_data.Personal.Any(e => e.MailboxAddress == mailbox && e.Value == value))
                return false;
            _data.Personal.Add(new BlockedSenderEntry { Value = value, MailboxAddress = mailbox, AddedAt = DateTimeOffset.UtcNow });
            Write();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Removes one entry from a mailbox's own list. False when it wasn't there.</summary>
    public bool RemoveBlocked(string email, string value)
    {
        var mailbox = MailboxKey(email);
        lock (_lock)
        {
            if (_data.Personal.RemoveAll(e => e.MailboxAddress == mailbox && e.Value == value) == 0)
                return false;
            Write();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>The mailboxes that have own-list entries on this device.</summary>
    public IReadOnlyList<string> BlockedMailboxes()
    {
        lock (_lock)
            return _data.Personal.Select(e => e.MailboxAddress).Distinct().ToList();
    }

    /// <summary>Notes an add or removal that TelnoTor has not confirmed yet. A newer edit of the
    /// same entry replaces an older one.</summary>
    public void AddPendingBlock(string email, string value, bool add)
    {
        var mailbox = MailboxKey(email);
        lock (_lock)
        {
            _data.PendingBlocks.RemoveAll(p => p.MailboxAddress == mailbox && p.Value == value);
            _data.PendingBlocks.Add(new PendingBlock { MailboxAddress = mailbox, Value = value, Add = add });
            Write();
        }
    }

    public void ClearPendingBlock(string email, string value)
    {
        var mailbox = MailboxKey(email);
        lock (_lock)
        {
            if (_data.PendingBlocks.RemoveAll(p => p.MailboxAddress == mailbox && p.Value == value) > 0)
                Write();
        }
    }

    /// <summary>Every unconfirmed edit, oldest first.</summary>
    public IReadOnlyList<PendingBlock> PendingBlocks()
    {
        lock (_lock)
            return _data.PendingBlocks.ToList();
    }

    // --- marks -----------------------------------------------------------------------------

    /// <summary>The highest Inbox UID already looked at for the account, or null before the
    /// first pass.</summary>
    public uint? GetMark(string accountId)
    {
        lock (_lock)
            return _data.Marks.TryGetValue(accountId, out var mark) ? mark : null;
    }

    /// <summary>Stores the mark. Not a rule change, so Changed is not raised (a pass sets it,
    /// and Changed starts a pass).</summary>
    public void SetMark(string accountId, uint mark)
    {
        lock (_lock)
        {
            if (_data.Marks.TryGetValue(accountId, out var current) && current == mark)
                return;
            _data.Marks[accountId] = mark;
            Write();
        }
    }

    // --- file ------------------------------------------------------------------------------

    /// <summary>Mailboxes are compared as the server keys them: trimmed and lower-cased.</summary>
    private static string MailboxKey(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    private static StoreFile Load(string path)
    {
        try
        {
            // A missing or unreadable file starts empty rather than failing construction.
            if (File.Exists(path))
            {
                var data = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(path), Json);
                if (data is not null)
                {
                    data.Rules ??= new();
                    data.Company ??= new();
                    data.Personal ??= new();
                    data.PendingBlocks ??= new();
                    data.Marks ??= new();
                    return data;
                }
            }
        }
        catch
        {
        }
        return new StoreFile();
    }

    /// <summary>Called under the lock; see <see cref="Helper.AtomicFile"/>.</summary>
    private void Write()
    {
        try
        {
            Helper.AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_data, Json));
        }
        catch
        {
            // The change still holds in memory for this run.
        }
    }

    /// <summary>An own-list edit TelnoTor has not confirmed.</summary>
    public sealed class PendingBlock
    {
        [JsonPropertyName("mailboxAddress")]
        public string MailboxAddress { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public string Value { get; set; } = string.Empty;

        /// <summary>True for an add, false for a removal.</summary>
        [JsonPropertyName("add")]
        public bool Add { get; set; }
    }

    private sealed class StoreFile
    {
        [JsonPropertyName("rules")]
        public List<MailRule> Rules { get; set; } = new();

        [JsonPropertyName("company")]
        public List<CompanyBlockEntry> Company { get; set; } = new();

        [JsonPropertyName("personal")]
        public List<BlockedSenderEntry> Personal { get; set; } = new();

        [JsonPropertyName("pendingBlocks")]
        public List<PendingBlock> PendingBlocks { get; set; } = new();

        [JsonPropertyName("marks")]
        public Dictionary<string, uint> Marks { get; set; } = new();
    }
}
