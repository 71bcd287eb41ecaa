using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>The last access level the portal told the app about, kept locally across sign-ins.</summary>
public sealed class PersistedAccessState
{
    [JsonPropertyName("userId")]
    public Guid UserId { get; set; }

    [JsonPropertyName("level")]
    public PortalAccessLevel Level { get; set; }

    [JsonPropertyName("readOnlyUntil")]
    public DateTimeOffset? ReadOnlyUntil { get; set; }

    [JsonPropertyName("capturedAt")]
    public DateTimeOffset CapturedAt { get; set; }
}

/// <summary>
/// Persists the last access level the portal confirmed (suspensions, read-only windows). Without it, a
/// restart, an offline start or a server that is briefly unavailable could put a restricted user back
/// to Active. The file is plain JSON in the shared app-data folder and holds no secrets. Entries older
/// than <see cref="StaleToleranceDays"/> degrade to ReadOnly; a stale file never restores full access.
/// </summary>
public class AccessStateStore
{
    /// <summary>
    /// Web defaults plus string enums: levels are stored by name, so renaming an enum member breaks
    /// files that were already saved.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
    private readonly string _path;
    private readonly ILoggerService? _logger;

    /// <summary>Maximum age of persisted access info before it is no longer trusted as Active.</summary>
    public int StaleToleranceDays { get; set; } = 7;

    public AccessStateStore(ILoggerService? logger = null)
    {
        _logger = logger;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppBranding.RoamingFolderName);
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "access-state.json");
    }

    public void Save(Guid userId, PortalAccessLevel level, DateTimeOffset? readOnlyUntil)
    {
        try
        {
            var state = new PersistedAccessState
            {
                UserId = userId,
                Level = level,
                ReadOnlyUntil = readOnlyUntil,
                CapturedAt = DateTimeOffset.UtcNow,
            };
            // The file is overwritten whole, and the time is taken from the system clock, not an
            // injected one.
            File.WriteAllText(_path, JsonSerializer.Serialize(state, Json));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("[AccessState] Save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The persisted level for <paramref name="userId"/>, or null when there is none or it belongs to
    /// another account. A ReadOnlyUntil window that has already passed degrades to Blocked here.
    /// </summary>
    public PersistedAccessState? Load(Guid userId)
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var state = JsonSerializer.Deserialize<PersistedAccessState>(File.ReadAllText(_path), Json);
            // The file holds a single user. Saving for another account replaces it, so loading for
            // the first account then returns null.
            if (state is null || state.UserId != userId) return null; // no record, or a different account
            // Age is measured from CapturedAt, the time of Save, not from ReadOnlyUntil. With the
            // default of 7, a file written 8 days ago loads as ReadOnly, whatever level it stored.
            if (DateTimeOffset.UtcNow - state.CapturedAt > TimeSpan.FromDays(StaleToleranceDays))
            {
                _logger?.LogWarning($"[AccessState] Persisted level is older than {StaleToleranceDays} day(s); degrading to read-only.");
                state.Level = PortalAccessLevel.ReadOnly; // stale: no longer trusted as full access
            }
            // This runs after the stale downgrade, so an old file with an expired window ends up
            // Blocked rather than ReadOnly.
            if (state.Level == PortalAccessLevel.ReadOnly && state.ReadOnlyUntil is { } until && until < DateTimeOffset.UtcNow)
                state.Level = PortalAccessLevel.Blocked; // the local-export grace window has passed
            return state;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("[AccessState] Load failed: " + ex.Message);
            // A corrupt or unreadable file is treated the same as having no record.
            return null;
        }
    }

    /// <summary>Remove the persisted level (sign-out).</summary>
    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception ex) { _logger?.LogWarning("[AccessState] Clear failed: " + ex.Message); }
    }
}
