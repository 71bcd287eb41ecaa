/*
 * Turns a spoken folder name into matching folders from a folder tree. Resolve flattens the tree
 * depth-first, then tries the alias table through WellKnownKey and MatchesWellKnown. Failing that,
 * it tries exact, prefix and substring name matches, stopping at the first tier that finds
 * anything. Resolution lets the caller tell one match, several or none apart.
 */
using AlveNix.Core.Models;

namespace AlveNix.Core.Voice;

public static class VoiceFolderResolver
{
    public sealed record Resolution(IReadOnlyList<Folder> Matches)
    {
        /// <summary>
        /// Single is null both for no match and for an ambiguous result, so IsAmbiguous and IsNone
        /// are what separate those two cases.
        /// </summary>
        public Folder? Single => Matches.Count == 1 ? Matches[0] : null;
        public bool IsAmbiguous => Matches.Count > 1;
        public bool IsNone => Matches.Count == 0;
    }

    // canonical key → spoken aliases
    private static readonly (string Key, string[] Spoken)[] WellKnown =
    {
        ("inbox", new[] { "inbox", "in box", "mailbox", "inbaks",
            "इनबॉक्स", "इनबॉक्\u200Dस", "आलेले मेल", "आए हुए मेल" }),
        ("sent", new[] { "sent", "sent items", "sent mail", "sent mails", "outbox",
            "bheje hue", "bheje gaye", "pathavlele", "pathvlele", "sent folder",
            "भेजे हुए", "भेजे गए", "पाठवलेले", "पाठवलेले मेल", "सेंट" }),
        ("drafts", new[] { "drafts", "draft", "draft folder",
            "masude", "masuda", "adhure", "मसुदे", "मसुदा", "ड्राफ्ट", "ड्राफ्ट्स", "अधूरे मेल" }),
        ("trash", new[] { "trash", "bin", "deleted", "deleted items", "recycle bin",
            "kachra", "kachra peti", "kachrapeti", "raddi",
            "डिलीट किए हुए", "कचरा", "कचरापेटी", "रद्दी", "ट्रैश", "ट्रॅश" }),
        ("spam", new[] { "spam", "junk", "junk mail", "spam folder",
            "faltu", "faltu mail", "स्पॅम", "स्पैम", "जंक", "फालतू मेल" }),
        ("starred", new[] { "starred", "star", "flagged", "favourites", "favorites",
            "tara", "taara", "स्टार", "तारांकित", "आवडते" }),
        ("important", new[] { "important", "priority",
            "mahatvache", "mahatvapurna", "zaroori", "jaruri", "महत्वाचे", "महत्त्वाचे", "ज़रूरी", "जरूरी", "महत्वपूर्ण" }),
    };

    /// <summary>Maps a spoken word to a well-known key (inbox/sent/drafts/trash/
    /// spam/starred/important) if the word is one of the on-device aliases;
    /// null when it isn't.</summary>
    public static string? WellKnownKey(string spoken)
    {
        var w = Norm(spoken);
        if (w.Length == 0) return null;
        foreach (var (key, spokenAliases) in WellKnown)
            if (spokenAliases.Any(a => Norm(a) == w)) return key;
        return null;
    }

    public static Resolution Resolve(IEnumerable<Folder> tree, string spoken)
    {
        // Folders with a null or empty path are removed before any tier runs, so they can never be
        // returned.
        var flat = Flatten(tree).Where(f => !string.IsNullOrEmpty(f.Path)).ToList();
        var wanted = Norm(spoken);
        if (wanted.Length == 0) return new([]);

        var key = WellKnownKey(wanted);
        if (key is not null)
        {
            var hit = flat.Where(f => MatchesWellKnown(f, key)).ToList();
            // Only the first hit in flattened order is kept, so a well-known name never comes back
            // ambiguous. With no hit, the word falls through to plain name matching.
            if (hit.Count > 0) return new(hit.Take(1).ToList());
        }

        // exact name (any level), then prefix, then substring
        var exact = flat.Where(f => Norm(f.Name) == wanted).ToList();
        // The exact tier can return several folders, for example two "Receipts" folders under
        // different parents, which gives an ambiguous result.
        if (exact.Count > 0) return new(exact);
        var prefix = flat.Where(f => Norm(f.Name).StartsWith(wanted, StringComparison.Ordinal)).ToList();
        if (prefix.Count > 0) return new(prefix);
        // The substring tier is last and may return an empty list, which is the IsNone result.
        return new(flat.Where(f => Norm(f.Name).Contains(wanted, StringComparison.Ordinal)).ToList());
    }

    /// <summary>
    /// Compares both the leaf name and the full path, so provider folders such as a nested "Sent
    /// Mail" path still match. The "bin" check on the path only matches a path whose last word is
    /// bin (Norm turns separators into spaces).
    /// </summary>
    private static bool MatchesWellKnown(Folder f, string key)
    {
        var name = Norm(f.Name);
        var path = Norm(f.Path);
        return key switch
        {
            "inbox" => path == "inbox" || name == "inbox",
            "sent" => name is "sent" or "sent items" or "sent mail" || path.Contains("sent mail") || path.EndsWith("/sent"),
            "drafts" => name is "drafts" or "draft" || path.Contains("drafts"),
            "trash" => name is "trash" or "bin" or "deleted items" or "deleted messages" || path.Contains("trash") || path == "bin" || path.EndsWith(" bin"),
            "spam" => name is "spam" or "junk" or "junk e-mail" or "junk email" || path.Contains("spam") || path.Contains("junk"),
            "starred" => name is "starred" or "flagged" || path.Contains("starred"),
            "important" => name == "important" || path.Contains("important"),
            _ => false,
        };
    }

    /// <summary>
    /// Yields each folder before its children, recursively and lazily, so the order is pre-order
    /// depth-first. That order decides which well-known hit Resolve keeps.
    /// </summary>
    public static IEnumerable<Folder> Flatten(IEnumerable<Folder> folders)
    {
        foreach (var f in folders)
        {
            yield return f;
            if (f.Children is { Count: > 0 })
                foreach (var c in Flatten(f.Children)) yield return c;
        }
    }

    /// <summary>
    /// A null name or path becomes an empty string before normalising.
    /// </summary>
    private static string Norm(string? s) => DictationGrammar.NormalizeForMatch(s ?? string.Empty);
}
