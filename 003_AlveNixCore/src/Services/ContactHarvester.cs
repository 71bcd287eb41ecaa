using System.Text;

namespace AlveNix.Core.Services;

/// <summary>
/// Picks people out of address headers as they appear in real mail, including headers a strict
/// parser rejects (unbalanced quotes, a missing bracket, ";" between entries, stray text).
/// </summary>
public static class ContactHarvester
{
    /// <summary>
    /// Each entry of an address list that holds an address, in header order, as (address, display
    /// name). The address is trimmed and lower-case; the name is empty when the entry has none.
    /// Entries without an "@" are skipped; an address listed twice is returned once.
    /// </summary>
    public static List<(string Email, string Name)> ParseAddressList(string? header)
    {
        var result = new List<(string Email, string Name)>();
        if (string.IsNullOrWhiteSpace(header)) return result;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in SplitEntries(header))
        {
            var (email, name) = ParseEntry(entry);
            if (email is null || !seen.Add(email)) continue;
            result.Add((email, name));
        }
        return result;
    }

    /// <summary>Splits at "," and ";" outside quotes and angle brackets.</summary>
    private static IEnumerable<string> SplitEntries(string header)
    {
        var current = new StringBuilder();
        bool quoted = false, bracketed = false;
        foreach (var c in header)
        {
            if (c == '"') quoted = !quoted;
            else if (c == '<' && !quoted) bracketed = true;
            else if (c == '>' && !quoted) bracketed = false;

            if ((c == ',' || c == ';') && !quoted && !bracketed)
            {
                yield return current.ToString();
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        yield return current.ToString();
    }

    private static (string? Email, string Name) ParseEntry(string entry)
    {
        var text = entry.Trim();
        if (text.Length == 0) return (null, string.Empty);

        string? email = null;
        var name = string.Empty;
        var open = text.LastIndexOf('<');
        if (open >= 0)
        {
            // "Name <address>", with or without the closing bracket.
            var close = text.IndexOf('>', open);
            email = (close > open ? text[(open + 1)..close] : text[(open + 1)..]).Trim();
            name = text[..open];
        }
        else
        {
            // No brackets: the word with an "@" is the address, the rest is the name.
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var at = Array.FindIndex(words, w => w.Contains('@'));
            if (at >= 0)
            {
                email = words[at];
                name = string.Join(' ', words.Where((_, i) => i != at));
            }
        }

        email = email?.Trim().Trim('"', '\'', '(', ')', '[', ']', '.').ToLowerInvariant();
        if (string.IsNullOrEmpty(email) || email.IndexOf('@') is <= 0 || email.EndsWith('@') || email.Contains(' '))
            return (null, string.Empty);

        // A name may be quoted, or written after the address in parentheses: "jane@y.org (Jane)".
        name = name.Trim().Trim('"', '\'', '(', ')').Trim();
        // A display name that only repeats the address adds nothing.
        if (string.Equals(name, email, StringComparison.OrdinalIgnoreCase)) name = string.Empty;
        return (email, name);
    }
}
