using System;
using System.Globalization;
using AlveNix.Core.Services;

namespace AlveNix.Core.Voice;

/// <summary>
/// Single source of truth for cross-feature language behavior.
/// </summary>
public static class VoiceLanguage
{
    public const string English = "en-IN";
    public const string Hindi = "hi-IN";
    public const string Marathi = "mr-IN";

    private static string? _lastDetected;

    /// <summary>
    /// Last speech-detected locale, e.g. "hi-IN", "mr-IN", "en-IN". In-memory for now.
    /// </summary>
    public static string? LastDetected
    {
        get => _lastDetected;
        // Stored already normalised, so any non-empty value becomes one of the three supported
        // locales and whitespace becomes null.
        set => _lastDetected = Normalize(value);
    }

    /// <summary>
    /// The dominant language for languages, reply drafting, and voice transcription,
    /// in priority order:
    /// <list type="number">
    /// <item>the explicit user override (Settings → Language), when one is set;</item>
    /// <item>the last speech-detected locale — matching "reply in the language the user
    /// spoke": speak Hindi, get Hindi; speak English, get English;</item>
    /// <item>English as the ultimate fallback.</item>
    /// </list>
    /// Note the app UI culture deliberately does NOT feed this chain: downloading a
    /// Hindi keyboard on an English phone would otherwise flip voice into Hindi. The
    /// OS locale seeds the "Detected" setting at first run instead — see
    /// <see cref="OsDefault"/>.
    /// </summary>
    public static string Resolve()
    {
        // Any setting other than "auto" (case-insensitive) is an explicit override and wins over
        // the detected language.
        string voice = UserSettingsStore.GetVoiceLanguage();
        if (!string.Equals(voice, "auto", StringComparison.OrdinalIgnoreCase))
            return Normalize(voice) ?? English;

        // With auto set, the last spoken language is used, falling back to English before anything
        // has been detected.
        return _lastDetected ?? English;
    }

    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Underscores become hyphens and case is folded, so "hi_IN", "HI" and "hi-in" all map to
        // Hindi.
        string trimmed = code.Trim().Replace('_', '-').ToLowerInvariant();

        // Accept short codes and full locales — anything unclear defaults to English.
        if (trimmed.StartsWith("mr")) return Marathi;
        if (trimmed.StartsWith("hi")) return Hindi;
        // Every other non-empty code, including unsupported languages, maps to English.
        return English;
    }

    /// <summary>
    /// The device's own language mapped onto a supported voice language, or null when
    /// the OS locale is something else (or can't be read). Used ONCE — to seed the
    /// Detected setting at first run — never to override an explicit choice.
    /// </summary>
    public static string? OsDefault()
    {
        try
        {
            // Only Marathi and Hindi cultures map; an English or other OS culture returns null
            // rather than English.
            string culture = CultureInfo.CurrentUICulture.Name;
            if (culture.StartsWith("mr", StringComparison.OrdinalIgnoreCase)) return Marathi;
            if (culture.StartsWith("hi", StringComparison.OrdinalIgnoreCase)) return Hindi;
        }
        catch { }
        return null;
    }
}
