/*
 * Parses what was typed in the search box into a record of free text plus three filters. Parse
 * splits the input on spaces and picks out the is:unread, is:important and from: tokens, ignoring
 * case. The remaining words are joined lower-cased into Text. IsEmpty is true only when no text
 * and no filter is set.
 */
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// Turns what was typed in the search box into a query.
    ///
    /// Accepted in the box:  plain words (the whole message),
    /// from:address-or-name, is:unread, is:important.
    /// </summary>
    public sealed record MailSearchQuery(string Text, bool UnreadOnly, bool ImportantOnly, string? From)
    {
        /// <summary>
        /// Text has length zero when the input held only spaces or only filter tokens, such as
        /// "is:unread".
        /// </summary>
        public bool IsEmpty => Text.Length == 0 && !UnreadOnly && !ImportantOnly && From == null;

        public static MailSearchQuery Parse(string? input)
        {
            var unread = false;
            var important = false;
            string? from = null;
            var terms = new List<string>();

            foreach (var word in (input ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (word.Equals("is:unread", StringComparison.OrdinalIgnoreCase))
                    unread = true;
                else if (word.Equals("is:important", StringComparison.OrdinalIgnoreCase))
                    important = true;
                else if (word.StartsWith("from:", StringComparison.OrdinalIgnoreCase))
                {
                    // Because the input is split on spaces, from:"help desk" gives From "help" and
                    // adds desk" to the plain words. A bare "from:" keeps any earlier From, and a
                    // later from: token replaces an earlier one.
                    var who = word[5..].Trim('"');
                    if (who.Length > 0)
                        from = who.ToLowerInvariant();
                }
                else
                    terms.Add(word);
            }

            // Runs of spaces collapse to one, so "Hello   World" becomes "hello world".
            return new MailSearchQuery(string.Join(' ', terms).ToLowerInvariant(), unread, important, from);
        }
    }
}
