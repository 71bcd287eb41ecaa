using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.AppData;

namespace AlveNix.Core.Records;

/// <summary>
/// The folder watch rules on this device, in one JSON file: the rules themselves (keyed by
/// account id and folder path), the removals the Portal has not confirmed yet, each watched
/// folder's high-water UID, and which signed-in user this device's rules were last imported for.
/// Thread-safe; every change is written to disk at once.
/// </summary>
public sealed class FolderFilingRuleStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly object _lock = new();
    private readonly StoreFile _data;

    public FolderFilingRuleStore(string path)
    {
        _path = path;
        _data = Load(path);
    }

    /// <summary>"folder-filing-rules.json" in the app's roaming data folder.</summary>
    public static string DefaultPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppBranding.RoamingFolderName);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "folder-filing-rules.json");
    }

    /// <summary>Raised after a rule was added, changed or removed — not for marks, pending
    /// removals or upload flags.</summary>
    public event Action? Changed;

    public bool IsEmpty
    {
        get { lock (_lock) return _data.Rules.Count == 0; }
    }

    /// <summary>Every rule, in the order they were set. The rule objects are the stored ones, so a
    /// change to one is kept with the next write.</summary>
    public IReadOnlyList<FolderFilingRule> All()
    {
        lock (_lock) return _data.Rules.ToList();
    }

    public FolderFilingRule? Get(string accountId, string folderPath)
    {
        lock (_lock) return Find(accountId, folderPath);
    }

    /// <summary>Adds the rule, or replaces the one for the same account and folder.</summary>
    public void Set(FolderFilingRule rule)
    {
        rule.Normalize();
        lock (_lock)
        {
            var i = _data.Rules.FindIndex(r => Same(r, rule.AccountId, rule.FolderPath));
            if (i >= 0)
                _data.Rules[i] = rule;
            else
                _data.Rules.Add(rule);
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>False when there was no rule for that folder.</summary>
    public bool Remove(string accountId, string folderPath)
    {
        lock (_lock)
        {
            if (_data.Rules.RemoveAll(r => Same(r, accountId, folderPath)) == 0)
                return false;
            Write();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Makes the stored rules exactly <paramref name="rules"/> (the Portal's set). Returns the
    /// ones this device did not have before, by account and folder.
    /// </summary>
    public IReadOnlyList<FolderFilingRule> ReplaceAll(IEnumerable<FolderFilingRule> rules)
    {
        var incoming = rules.Select(r => r.Normalize())
            .GroupBy(r => (r.AccountId, r.FolderPath))
            .Select(g => g.First())
            .ToList();

        List<FolderFilingRule> added;
        lock (_lock)
        {
            added = incoming.Where(r => Find(r.AccountId, r.FolderPath) is null).ToList();
            // A rule this device already had keeps the date it was made here, so an unchanged set
            // compares equal and raises nothing.
            foreach (var r in incoming)
                if (Find(r.AccountId, r.FolderPath) is { } known)
                    r.CreatedUtc = known.CreatedUtc;
            if (JsonSerializer.Serialize(_data.Rules, Json) == JsonSerializer.Serialize(incoming, Json))
                return added;

            _data.Rules = incoming;
            Write();
        }
        Changed?.Invoke();
        return added;
    }

    /// <summary>The rule has reached the Portal (or the Portal can't keep rules).</summary>
    public void MarkUploaded(string accountId, string folderPath)
    {
        lock (_lock)
        {
            var rule = Find(accountId, folderPath);
            if (rule is null)
                return;
            rule.PendingUpload = false;
            Write();
        }
    }

    // --- removals the Portal has not confirmed -------------------------------------------

    /// <summary>The Portal keys rules by mailbox address, so a pending removal is kept that way.</summary>
    public void AddPendingDelete(string mailbox, string folderPath)
    {
        var key = MailboxKey(mailbox);
        lock (_lock)
        {
            if (_data.PendingDeletes.Any(p => p.Mailbox == key && p.FolderPath == folderPath))
                return;
            _data.PendingDeletes.Add(new PendingDelete { Mailbox = key, FolderPath = folderPath });
            Write();
        }
    }

    public void ClearPendingDelete(string mailbox, string folderPath)
    {
        var key = MailboxKey(mailbox);
        lock (_lock)
        {
            if (_data.PendingDeletes.RemoveAll(p => p.Mailbox == key && p.FolderPath == folderPath) > 0)
                Write();
        }
    }

    public IReadOnlyList<(string Mailbox, string Path)> PendingDeletes()
    {
        lock (_lock) return _data.PendingDeletes.Select(p => (p.Mailbox, p.FolderPath)).ToList();
    }

    // --- high-water marks ----------------------------------------------------------------

    /// <summary>The highest UID already handled in the folder, or null when this device has never
    /// looked at it under a rule.</summary>
    public uint? GetHighWater(string accountId, string folderPath)
    {
        lock (_lock)
            return _data.HighWater.TryGetValue(MarkKey(accountId, folderPath), out var uid) ? uid : null;
    }

    public void SetHighWater(string accountId, string folderPath, uint uid)
    {
        var key = MarkKey(accountId, folderPath);
        lock (_lock)
        {
            if (_data.HighWater.TryGetValue(key, out var current) && current == uid)
                return;
            _data.HighWater[key] = uid;
            Write();
        }
    }

    /// <summary>The user id (as a string) this device's rules were last imported to the Portal
    /// for; null before the first import.</summary>
    public string? ImportedFor
    {
        get { lock (_lock) return _data.ImportedFor; }
        set
        {
            lock (_lock)
            {
                if (_data.ImportedFor == value)
                    return;
                _data.ImportedFor = value;
                Write();
            }
        }
    }

    // --- file ----------------------------------------------------------------------------

    // Paths and account ids are compared exactly, as FolderRuleLogic.Resolve does.
    private static bool Same(FolderFilingRule r, string accountId, string folderPath)
        => string.Equals(r.AccountId, accountId, StringComparison.Ordinal)
        && string.Equals(r.FolderPath, folderPath, StringComparison.Ordinal);

    private FolderFilingRule? Find(string accountId, string folderPath)
        => _data.Rules.FirstOrDefault(r => Same(r, accountId, folderPath));

    private static string MailboxKey(string mailbox) => (mailbox ?? string.Empty).Trim().ToLowerInvariant();

    // Account ids hold no "/", so the first one ends the id.
    private static string MarkKey(string accountId, string folderPath) => accountId + "/" + folderPath;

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
                    data.Rules = (data.Rules ?? new()).Select(r => r.Normalize()).ToList();
                    data.PendingDeletes ??= new();
                    data.HighWater ??= new();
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

    private sealed class PendingDelete
    {
        [JsonPropertyName("mailbox")]
        public string Mailbox { get; set; } = string.Empty;

        [JsonPropertyName("folderPath")]
        public string FolderPath { get; set; } = string.Empty;
    }

    private sealed class StoreFile
    {
        [JsonPropertyName("rules")]
        public List<FolderFilingRule> Rules { get; set; } = new();

        [JsonPropertyName("pendingDeletes")]
        public List<PendingDelete> PendingDeletes { get; set; } = new();

        [JsonPropertyName("highWater")]
        public Dictionary<string, uint> HighWater { get; set; } = new();

        [JsonPropertyName("importedFor")]
        public string? ImportedFor { get; set; }
    }
}
