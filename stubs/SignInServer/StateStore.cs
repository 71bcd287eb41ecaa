// Stand-in for what the sign-in services and the Gmail API keep on their side: refresh tokens,
// remote access status and wipe reports, Google grants and the Gmail mailboxes. Kept in one JSON
// file in the state folder so a restart of the stand-in does not sign anybody out.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SignInServer;

/// <summary>A person a sign-in service signs in.</summary>
public sealed class SignInUser
{
    public string Subject { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string? TenantId { get; set; }
    public List<string> Roles { get; set; } = new();
}

/// <summary>An issued refresh token (Telnotor identity or Microsoft).</summary>
public sealed class RefreshGrant
{
    public string Provider { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Scope { get; set; } = "";
    public SignInUser User { get; set; } = new();
    public DateTimeOffset IssuedUtc { get; set; }
    public DateTimeOffset AuthTimeUtc { get; set; }
    public string SessionId { get; set; } = "";
}

/// <summary>The access status the identity service keeps per subject.</summary>
public sealed class AccessStatus
{
    public bool Removed { get; set; }
    public DateTimeOffset? RemovedUtc { get; set; }
    public List<WipeReport> Wipes { get; set; } = new();
}

public sealed class WipeReport
{
    public DateTimeOffset ReceivedUtc { get; set; }
    public string? App { get; set; }
    public string? Platform { get; set; }
    public string? Device { get; set; }
    public bool Complete { get; set; }
}

/// <summary>A Google refresh token and what it was granted.</summary>
public sealed class GoogleGrant
{
    public string Email { get; set; } = "";
    public string Scope { get; set; } = "";
    public string? ClientId { get; set; }
    public DateTimeOffset IssuedUtc { get; set; }
}

/// <summary>Behaviour a test can switch per sign-in service.</summary>
public sealed class ProviderSettings
{
    /// <summary>The sign-in page refuses (redirects back with error=access_denied).</summary>
    public bool DenySignIn { get; set; }

    /// <summary>No refresh token is issued even when offline_access is asked for.</summary>
    public bool RefuseOfflineAccess { get; set; }

    /// <summary>Lifetime of issued access tokens; null: the configured default.</summary>
    public int? AccessTokenLifetimeSeconds { get; set; }

    /// <summary>Refresh tokens are single use and replaced on every refresh; null: the configured default.</summary>
    public bool? RotateRefreshTokens { get; set; }
}

public sealed class SignInState
{
    public Dictionary<string, RefreshGrant> RefreshTokens { get; set; } = new();
    public Dictionary<string, AccessStatus> AccessStatus { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, GoogleGrant> GoogleRefreshTokens { get; set; } = new();
    public Dictionary<string, GmailMailbox> Gmail { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ProviderSettings> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Who the identity sign-in page signs in, when a test has changed it.</summary>
    public SignInUser? IdentityUser { get; set; }

    public ulong HistoryId { get; set; } = 1000;
    public long NextMessage { get; set; } = 0x18c0000000000000;
}

public sealed class StateStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _file;

    public StateStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        _file = Path.Combine(folder, "state.json");
        State = Load();
    }

    public string Folder { get; }

    /// <summary>Every read and change of <see cref="State"/> happens under this lock.</summary>
    public object Gate { get; } = new();

    public SignInState State { get; private set; }

    public ProviderSettings SettingsFor(string provider)
    {
        if (!State.Settings.TryGetValue(provider, out var s))
            State.Settings[provider] = s = new ProviderSettings();
        return s;
    }

    /// <summary>Writes the state; call under <see cref="Gate"/> after a change.</summary>
    public void Save()
    {
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(State, Json));
        File.Move(tmp, _file, overwrite: true);
    }

    /// <summary>Forgets everything (tests start from a clean service).</summary>
    public void Reset()
    {
        State = new SignInState();
        Save();
    }

    private SignInState Load()
    {
        try
        {
            if (File.Exists(_file))
            {
                var state = JsonSerializer.Deserialize<SignInState>(File.ReadAllText(_file), Json);
                if (state != null)
                {
                    // Keys compare without case, as the defaults above do.
                    state.AccessStatus = new(state.AccessStatus, StringComparer.OrdinalIgnoreCase);
                    state.Gmail = new(state.Gmail, StringComparer.OrdinalIgnoreCase);
                    state.Settings = new(state.Settings, StringComparer.OrdinalIgnoreCase);
                    return state;
                }
            }
        }
        catch (JsonException)
        {
            // An unreadable file starts a fresh service rather than failing to start.
        }
        return new SignInState();
    }
}

/// <summary>Small JSON helpers shared by the endpoints.</summary>
public static class JsonBody
{
    /// <summary>The request's JSON object, or an empty one when there is no body.</summary>
    public static async Task<JsonObject> ReadAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        return JsonNode.Parse(text) as JsonObject ?? throw new JsonException("A JSON object was expected.");
    }

    public static string? Str(this JsonObject o, string name) =>
        o.TryGetPropertyValue(name, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    public static bool? Bool(this JsonObject o, string name) =>
        o.TryGetPropertyValue(name, out var v) && v is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : null;

    public static int? Int(this JsonObject o, string name) =>
        o.TryGetPropertyValue(name, out var v) && v is JsonValue jv && jv.TryGetValue<int>(out var i) ? i : null;

    public static List<string>? Strings(this JsonObject o, string name)
    {
        if (!o.TryGetPropertyValue(name, out var v) || v == null) return null;
        if (v is JsonArray a) return a.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToList();
        var s = v.GetValue<string>();
        return s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
