using System.Text.Json;
using AlveNix.Core.Services;

namespace AlveNix.Core.Briefing;

/// <summary>
/// Persists <see cref="BriefingState"/>. A brief that a user has just read should still be there after a
/// restart rather than regenerated, so this is the one piece of the briefing feature that must survive a
/// process exit.
/// </summary>
public sealed class BriefingStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;

    public BriefingStore() : this(UserSettingsStore.GetBriefingStatePath())
    {
    }

    /// <summary>Stores the state in the given file.</summary>
    public BriefingStore(string path) => _path = path;

    private readonly object _gate = new();

    public BriefingState Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new BriefingState();
                }
                // A file holding the JSON literal null yields a fresh state rather than null.
                return JsonSerializer.Deserialize<BriefingState>(File.ReadAllText(_path), Json) ?? new BriefingState();
            }
            catch
            {
                // A corrupt file is the same as no file: regenerate on the next due tick rather than surface.
                return new BriefingState();
            }
        }
    }

    public void Save(BriefingState state)
    {
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(_path, JsonSerializer.Serialize(state, Json));
            }
            catch
            {
                // Losing the marker costs one extra briefing, which is recoverable. Never worth crashing for.
            }
        }
    }

    /// <summary>Read-modify-write under the same lock, so the tick and a manual refresh cannot lose each other's change.</summary>
    public void Update(Action<BriefingState> mutate)
    {
        lock (_gate)
        {
            // Load and Save lock the same object again; this works because C# locks are re-entrant
            // on the same thread.
            var state = Load();
            mutate(state);
            // If saving fails here, the change is quietly lost, the same as a plain Save.
            Save(state);
        }
    }
}
