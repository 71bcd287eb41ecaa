/*
 * Picks the email summary that best matches spoken words by scoring each row's sender and subject
 * against the words. Both sides go through the same Clean step, which strips possessives and then
 * applies the shared command normaliser.
 */
using AlveNix.Core.Models;

namespace AlveNix.Core.Voice;

public static class VoiceEmailMatcher
{
    public static EmailSummary? Find(IEnumerable<EmailSummary> rows, string words)
    {
        var wanted = Clean(words);
        if (wanted.Length == 0) return null;
        // Tokens shorter than three characters are dropped, so "to mom" keeps only "mom". If
        // nothing survives, the token tier can never score.
        var wantedTokens = wanted.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 3).ToArray();
        EmailSummary? best = null;
        var bestScore = 0;
        foreach (var r in rows)
        {
            var from = Clean(r.From);
            var subject = Clean(r.Subject);
            // The scores are 3 for the whole phrase inside the sender, 2 for the phrase inside the
            // subject, and 1 when every token starts some word of the sender or subject.
            var score = from.Contains(wanted, StringComparison.Ordinal) ? 3
                : subject.Contains(wanted, StringComparison.Ordinal) ? 2
                : wantedTokens.Length > 0
                    && AllTokensPrefixMatch(wantedTokens, (from + " " + subject).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    ? 1
                    : 0;
            // Only a strictly higher score replaces the best row, so ties keep the earliest row
            // and zero-score rows are never returned. A sender hit ends the scan.
            if (score > bestScore) { best = r; bestScore = score; if (score == 3) break; }
        }
        return best;
    }

    // whole-word prefix matching: "mom" must reach "mom", not "tomorrow"
    private static bool AllTokensPrefixMatch(string[] wanted, string[] haystack) =>
        wanted.All(w => haystack.Any(h => h.StartsWith(w, StringComparison.Ordinal)));

    internal static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // "mom's mail" becomes "mom mail" here. A trailing "'s" needs the separate check below
        // because it has no following space.
        var s = text.Replace("'s ", " ").Replace("’s ", " ");
        if (s.EndsWith("'s", StringComparison.Ordinal) || s.EndsWith("’s", StringComparison.Ordinal)) s = s[..^2];
        return VoiceCommandGrammar.Normalize(s);
    }
}
