using System.Text.Json;
using AlveNix.Core.AppData;

namespace AlveNix.Core.Services;

/// <summary>
/// The user's own preferences for the daily briefing, the voice assistant and dictation, kept on this
/// device in <c>user-settings.json</c> under the roaming data folder. Reads go to an in-memory copy
/// loaded once; every change is written through at once. A missing or unreadable file gives the
/// defaults below.
/// </summary>
public static class UserSettingsStore
{
    private const string FileName = "user-settings.json";
    private const string BriefingStateFileName = "briefing-state.json";

    public const string DefaultBriefingTime = "07:00";
    public const double DefaultDictationPauseSeconds = 2.0;
    /// <summary>Shortest and longest dictation pause accepted; a stored value outside is clamped.</summary>
    public const double MinDictationPauseSeconds = 0.5;
    public const double MaxDictationPauseSeconds = 10.0;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Gate = new();
    private static Data? _data;

    /// <summary>Raised after any briefing setting changed.</summary>
    public static event Action? BriefingSettingsChanged;

    /// <summary>Raised after any voice or dictation setting changed.</summary>
    public static event Action? VoiceSettingsChanged;

    // ─── briefing ───────────────────────────────────────────────────────────

    public static bool GetBriefingEnabled() => Read(d => d.BriefingEnabled);
    public static void SetBriefingEnabled(bool value) => Write(d => d.BriefingEnabled = value, briefing: true);

    /// <summary>The local time of day the briefing is due, "HH:mm".</summary>
    public static string GetBriefingTime() => Read(d => string.IsNullOrWhiteSpace(d.BriefingTime) ? DefaultBriefingTime : d.BriefingTime!);
    public static void SetBriefingTime(string hhmm) => Write(d => d.BriefingTime = hhmm?.Trim(), briefing: true);

    public static bool GetBriefingIncludeCalendar() => Read(d => d.BriefingIncludeCalendar);
    public static void SetBriefingIncludeCalendar(bool value) => Write(d => d.BriefingIncludeCalendar = value, briefing: true);

    public static bool GetBriefingAutoReadAloud() => Read(d => d.BriefingAutoReadAloud);
    public static void SetBriefingAutoReadAloud(bool value) => Write(d => d.BriefingAutoReadAloud = value, briefing: true);

    /// <summary>The file the briefing keeps its last brief in, beside this store's own file.</summary>
    public static string GetBriefingStatePath() => Path.Combine(Folder(), BriefingStateFileName);

    // ─── compose ────────────────────────────────────────────────────────────

    /// <summary>The compose language code chosen for an account; "auto" when none was chosen.</summary>
    public static string GetComposeLanguage(string accountId)
        => Read(d => d.ComposeLanguages != null
                     && !string.IsNullOrEmpty(accountId)
                     && d.ComposeLanguages.TryGetValue(accountId, out var code)
                     && !string.IsNullOrWhiteSpace(code)
            ? code
            : "auto");

    /// <summary>The account's writing language for the assistant, or null for "auto".</summary>
    public static string? GetAssistantLanguageCode(string accountId) =>
        ComposeLanguage.FromCode(GetComposeLanguage(accountId)) is { IsAuto: false } language ? language.Code : null;

    public static void SetComposeLanguage(string accountId, string code)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        Write(d =>
        {
            d.ComposeLanguages ??= new Dictionary<string, string>(StringComparer.Ordinal);
            d.ComposeLanguages[accountId] = string.IsNullOrWhiteSpace(code) ? "auto" : code.Trim();
        });
    }

    // ─── voice ──────────────────────────────────────────────────────────────

    public static bool GetVoiceAssistantEnabled() => Read(d => d.VoiceEnabled);
    public static void SetVoiceAssistantEnabled(bool value) => Write(d => d.VoiceEnabled = value, voice: true);

    /// <summary>The recognition language: a BCP-47 code, or "auto" to follow the language spoken.</summary>
    public static string GetVoiceLanguage() => Read(d => string.IsNullOrWhiteSpace(d.VoiceLanguage) ? "auto" : d.VoiceLanguage!);
    public static void SetVoiceLanguage(string code) => Write(d => d.VoiceLanguage = code?.Trim(), voice: true);

    public static bool GetVoiceSpokenResponses() => Read(d => d.VoiceSpokenResponses);
    public static void SetVoiceSpokenResponses(bool value) => Write(d => d.VoiceSpokenResponses = value, voice: true);

    public static bool GetVoiceWakeWordEnabled() => Read(d => d.VoiceWakeWord);
    public static void SetVoiceWakeWordEnabled(bool value) => Write(d => d.VoiceWakeWord = value, voice: true);

    /// <summary>Whether a command the grammar did not understand may be sent to the AI to resolve.</summary>
    public static bool GetVoiceLlmFallbackEnabled() => Read(d => d.VoiceLlmFallback);
    public static void SetVoiceLlmFallbackEnabled(bool value) => Write(d => d.VoiceLlmFallback = value, voice: true);

    /// <summary>Whether a dictated message may be sent by voice (after a spoken confirmation).</summary>
    public static bool GetVoiceSendEnabled() => Read(d => d.VoiceSend);
    public static void SetVoiceSendEnabled(bool value) => Write(d => d.VoiceSend = value, voice: true);

    /// <summary>How long a silence ends one dictated phrase, in seconds.</summary>
    public static double GetDictationPauseSeconds()
        => Read(d => double.IsFinite(d.DictationPauseSeconds)
            ? Math.Clamp(d.DictationPauseSeconds, MinDictationPauseSeconds, MaxDictationPauseSeconds)
            : DefaultDictationPauseSeconds);
    public static void SetDictationPauseSeconds(double seconds) => Write(d => d.DictationPauseSeconds = seconds, voice: true);

    /// <summary>Whether Marathi and Hindi replies are spoken with Sarvam's voice through the gateway.</summary>
    public static bool GetVoiceUseSarvam() => Read(d => d.VoiceUseSarvam);
    public static void SetVoiceUseSarvam(bool value) => Write(d => d.VoiceUseSarvam = value, voice: true);

    // ─── sync ───────────────────────────────────────────────────────────────

    /// <summary>How many days of each folder are kept in sync on this device; 0 means all mail.</summary>
    public static int GetSyncWindowDays() => Read(d => Math.Max(0, d.SyncWindowDays));
    public static void SetSyncWindowDays(int days) => Write(d => d.SyncWindowDays = Math.Max(0, days));

    // ─── storage ────────────────────────────────────────────────────────────

    /// <summary>The stored settings; each member's initial value is its default.</summary>
    private sealed class Data
    {
        public bool BriefingEnabled { get; set; } = true;
        public string? BriefingTime { get; set; } = DefaultBriefingTime;
        public bool BriefingIncludeCalendar { get; set; } = true;
        public bool BriefingAutoReadAloud { get; set; }
        public Dictionary<string, string>? ComposeLanguages { get; set; }
        public bool VoiceEnabled { get; set; } = true;
        public string? VoiceLanguage { get; set; } = "auto";
        public bool VoiceSpokenResponses { get; set; } = true;
        public bool VoiceWakeWord { get; set; }
        public bool VoiceLlmFallback { get; set; }
        public bool VoiceSend { get; set; }
        public double DictationPauseSeconds { get; set; } = DefaultDictationPauseSeconds;
        public bool VoiceUseSarvam { get; set; }
        public int SyncWindowDays { get; set; } = 90;
    }

    private static string Folder()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
        return Path.Combine(root, AppBranding.RoamingFolderName);
    }

    private static T Read<T>(Func<Data, T> read)
    {
        lock (Gate) return read(Loaded());
    }

    private static void Write(Action<Data> change, bool briefing = false, bool voice = false)
    {
        lock (Gate)
        {
            var data = Loaded();
            change(data);
            try
            {
                Helper.AtomicFile.WriteAllText(Path.Combine(Folder(), FileName), JsonSerializer.Serialize(data, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The change still holds for this run; it is only not kept.
                Serilog.Log.Warning("[Settings] could not save {File}: {Error}", FileName, ex.Message);
            }
        }
        // Raised outside the lock, so a handler may read the settings again.
        if (briefing) BriefingSettingsChanged?.Invoke();
        if (voice) VoiceSettingsChanged?.Invoke();
    }

    /// <summary>The settings, read from the file on first use. Called under <see cref="Gate"/>.</summary>
    private static Data Loaded()
    {
        if (_data != null) return _data;
        try
        {
            var path = Path.Combine(Folder(), FileName);
            if (File.Exists(path))
                _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Warning("[Settings] could not read {File}: {Error}; using defaults", FileName, ex.Message);
        }
        return _data ??= new Data();
    }
}
