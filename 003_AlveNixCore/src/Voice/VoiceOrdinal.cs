using System.Text.RegularExpressions;

namespace AlveNix.Core.Voice;

/// <summary>
/// A spoken list position: "first", "5th", "5", "number five" style words in English, romanised
/// Hindi/Marathi and Devanagari, as the normalised transcript writes them (lower case). Positions
/// are 1-based.
/// </summary>
public static class VoiceOrdinal
{
    /// <summary>
    /// Each spoken word and the position it names. Short romanised Hindi/Marathi numbers that are
    /// also common names ("das", "nau", "sat") are left out, so "open Das's email" stays a sender.
    /// </summary>
    private static readonly Dictionary<string, int> Words = Build(new (int, string[])[]
    {
        (1,  new[] { "first", "one", "pehla", "pehli", "pehle", "pahla", "pahli", "pahila", "pahili", "pahile",
                     "पहला", "पहली", "पहले", "पहिला", "पहिली", "पहिले", "एक" }),
        (2,  new[] { "second", "two", "dusra", "dusri", "dusre", "doosra", "doosri", "doosre",
                     "दूसरा", "दूसरी", "दूसरे", "दुसरा", "दुसरी", "दुसरे", "दो", "दोन" }),
        (3,  new[] { "third", "three", "teesra", "teesri", "teesre", "tisra", "tisri", "tisre", "teen",
                     "तीसरा", "तीसरी", "तीसरे", "तिसरा", "तिसरी", "तिसरे", "तीन" }),
        (4,  new[] { "fourth", "four", "chautha", "chauthi", "chauthe", "chotha", "chothi", "chaar",
                     "चौथा", "चौथी", "चौथे", "चार" }),
        (5,  new[] { "fifth", "five", "paanchva", "paanchvan", "paanchvi", "paanchwa", "panchva", "panchwa", "pachva", "pachvi", "pachave", "paanch",
                     "पांचवां", "पाँचवाँ", "पांचवा", "पाँचवा", "पांचवीं", "पाँचवीं", "पाचवा", "पाचवी", "पाचवे", "पांच", "पाँच", "पाच" }),
        (6,  new[] { "sixth", "six", "chhatha", "chhata", "chatha", "chhathi", "sahava", "sahavi",
                     "छठा", "छठी", "छठवां", "सहावा", "सहावी", "छह", "छः", "सहा" }),
        (7,  new[] { "seventh", "seven", "saatva", "saatvan", "saatvi", "satva", "satvi",
                     "सातवां", "सातवाँ", "सातवीं", "सातवा", "सातवी", "सात" }),
        (8,  new[] { "eighth", "eight", "aathva", "aathvan", "aathvi", "athva", "athvi",
                     "आठवां", "आठवाँ", "आठवीं", "आठवा", "आठवी", "आठ" }),
        (9,  new[] { "ninth", "nine", "nauva", "nauvan", "nauvi", "navva", "navvi",
                     "नौवां", "नौवाँ", "नौवीं", "नववा", "नववी", "नौ", "नऊ" }),
        (10, new[] { "tenth", "ten", "dasva", "dasvan", "dasvi", "dahava", "dahavi",
                     "दसवां", "दसवाँ", "दसवीं", "दहावा", "दहावी", "दस", "दहा" }),
        (11, new[] { "eleventh", "eleven" }),
        (12, new[] { "twelfth", "twelve" }),
        (13, new[] { "thirteenth", "thirteen" }),
        (14, new[] { "fourteenth", "fourteen" }),
        (15, new[] { "fifteenth", "fifteen" }),
        (16, new[] { "sixteenth", "sixteen" }),
        (17, new[] { "seventeenth", "seventeen" }),
        (18, new[] { "eighteenth", "eighteen" }),
        (19, new[] { "nineteenth", "nineteen" }),
        (20, new[] { "twentieth", "twenty" }),
    });

    /// <summary>
    /// Digits (Latin or Devanagari), optionally with an English suffix: "5", "5th", "21st", "५".
    /// </summary>
    private const string DigitForm = @"\d{1,3}(?:st|nd|rd|th)?";

    /// <summary>
    /// The position as a regular-expression alternation without capturing groups, for splicing
    /// into the command grammar. Longer words come first, so a word is never cut at a shorter one.
    /// </summary>
    public static readonly string Pattern =
        "(?:" + DigitForm + "|" + string.Join("|", Words.Keys.OrderByDescending(w => w.Length).Select(Regex.Escape)) + ")";

    private static readonly Regex Whole = new("^" + Pattern + "$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Reads <paramref name="text"/> as a position. Only the whole text counts, so a sender's name
    /// is never taken for a number; zero is not a position.
    /// </summary>
    public static bool TryParse(string? text, out int position)
    {
        position = 0;
        var t = text?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(t) || !Whole.IsMatch(t)) return false;

        if (Words.TryGetValue(t, out var word))
        {
            position = word;
            return true;
        }

        // The digit form: every digit is read by its numeric value, so Devanagari digits count too.
        var value = 0;
        foreach (var c in t)
        {
            if (!char.IsDigit(c)) break;
            value = value * 10 + (int)char.GetNumericValue(c);
        }
        if (value < 1) return false;
        position = value;
        return true;
    }

    private static Dictionary<string, int> Build((int Position, string[] Spoken)[] table)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (position, spoken) in table)
            foreach (var w in spoken)
                map.TryAdd(w, position);
        return map;
    }
}
