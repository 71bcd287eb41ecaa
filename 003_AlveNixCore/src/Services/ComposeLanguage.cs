using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveNix.Core.Services;

/// <summary>
/// Languages the composer can write in.
///
/// <para>Each instance also carries the <b>script</b> it should be written in,
/// which is named in the prompt alongside the language.</para>
/// </summary>
public sealed record ComposeLanguage(string Code, string EnglishName, string NativeName, string Script)
{
    public const string AutoCode = "auto";

    /// <summary>True for the Auto option.</summary>
    public bool IsAuto => string.Equals(Code, AutoCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>What the dropdown shows.</summary>
    public string Display => IsAuto ? EnglishName : $"{EnglishName} ({NativeName})";

    /// <summary>
    /// Relies on All keeping the Auto entry at index 0.
    /// </summary>
    public static ComposeLanguage Auto => All[0];

    /// <summary>
    /// Settle a user who asked for Auto by looking at the actual text.
    ///
    /// <para>Only Latin letters → English. Exactly one non-Latin script other than
    /// Devanagari → the language written in that script. Anything else (no
    /// letters, Devanagari, or mixed scripts) leaves the language unchanged.</para>
    /// </summary>
    public static ComposeLanguage ResolveAuto(ComposeLanguage language, string text)
    {
        // A language the user picked explicitly is never overridden by the text.
        if (!language.IsAuto || string.IsNullOrWhiteSpace(text))
            return language;

        // Markup is stripped only when a "<" is present, so tag names and attributes do not count
        // as Latin letters.
        var plain = text.Contains('<')
            ? AlveNix.Core.Helper.HtmlTextHelper.HtmlToPlainText(text)
            : text;

        var hasLatin = false;
        var scripts = new HashSet<string>();
        foreach (var c in plain)
        {
            // Only ASCII letters count as Latin; accented letters, digits and punctuation are
            // ignored.
            if (c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z'))
            {
                hasLatin = true;
                continue;
            }

            // Characters outside these Indic blocks are ignored, so Cyrillic or CJK text alone
            // leaves the language unchanged.
            string script = c switch
            {
                >= '\u0900' and <= '\u097F' => "Devanagari",
                >= '\u0980' and <= '\u09FF' => "Bengali",
                >= '\u0A00' and <= '\u0A7F' => "Gurmukhi",
                >= '\u0A80' and <= '\u0AFF' => "Gujarati",
                >= '\u0B00' and <= '\u0B7F' => "Odia",
                >= '\u0B80' and <= '\u0BFF' => "Tamil",
                >= '\u0C00' and <= '\u0C7F' => "Telugu",
                >= '\u0C80' and <= '\u0CFF' => "Kannada",
                >= '\u0D00' and <= '\u0D7F' => "Malayalam",
                _ => null
            };
            if (script is not null) scripts.Add(script);
        }

        // No script of its own: English if there were Latin letters,
        // otherwise keep the language exactly as it was.
        if (scripts.Count == 0)
        {
            // Example: "Please send the report" resolves to English; "12345" keeps Auto.
            return hasLatin ? FromCode("en-IN") : language;
        }

        // Multiple scripts in one text: leave the choice with the model.
        if (scripts.Count > 1)
        {
            // Latin letters are ignored once a script is found: "Meeting நாளை" resolves to Tamil,
            // while Tamil mixed with Telugu stays Auto.
            return language;
        }

        // One non-Latin script only: hand that script to the prompt.
        var single = scripts.First();

        // Devanagari is shared by several languages, so it stays on Auto.
        if (single == "Devanagari")
        {
            // Hindi and Marathi both use Devanagari, so the text alone cannot pick one.
            return language;
        }

        // The first entry with that script wins; only Devanagari is shared in All, and it is
        // handled above.
        return All.FirstOrDefault(l => l.Script == single) ?? language;
    }

    /// <summary>
    /// The custom prompt line handed to the model. Empty for Auto.
    /// </summary>
    public string PromptDirective()
    {
        if (IsAuto)
        {
            // Auto adds no directive, leaving the language to the model.
            return string.Empty;
        }

        return $"LANGUAGE REQUIREMENT (highest priority):\n" +
               $"- Write the entire email in {EnglishName} ({NativeName}), using {Script} script.\n" +
               "- Do this even if my notes below are written in English or in Roman letters.\n" +
               "- Do NOT transliterate into Latin letters, and do NOT add a translation.\n" +
               "- Keep unchanged, exactly as written: people's names, company and product names,\n" +
               "  email addresses, URLs, phone numbers, amounts, dates and any quoted text.\n" +
               $"- Use natural, professional {EnglishName} as a native speaker would write it in\n" +
               "  business email — not a word-for-word translation of English phrasing.\n";
    }

    /// <summary>
    /// All selectable languages; Auto is always first.
    /// </summary>
    public static IReadOnlyList<ComposeLanguage> All { get; } = new List<ComposeLanguage>
    {
        new(AutoCode, "Auto — match what I type", "", ""),
        new("en-IN", "English", "English", "Latin"),
        new("hi-IN", "Hindi", "हिन्दी", "Devanagari"),
        new("mr-IN", "Marathi", "मराठी", "Devanagari"),
        new("bn-IN", "Bengali", "বাংলা", "Bengali"),
        new("gu-IN", "Gujarati", "ગુજરાતી", "Gujarati"),
        new("kn-IN", "Kannada", "ಕನ್ನಡ", "Kannada"),
        new("ml-IN", "Malayalam", "മലയാളം", "Malayalam"),
        new("od-IN", "Odia", "ଓଡ଼ିଆ", "Odia"),
        new("pa-IN", "Punjabi", "ਪੰਜਾਬੀ", "Gurmukhi"),
        new("ta-IN", "Tamil", "தமிழ்", "Tamil"),
        new("te-IN", "Telugu", "తెలుగు", "Telugu")
    };

    /// <summary>
    /// A blank or unknown code falls back to Auto rather than failing.
    /// </summary>
    public static ComposeLanguage FromCode(string code)
        => string.IsNullOrWhiteSpace(code)
            ? Auto
            : All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)) ?? Auto;
}
