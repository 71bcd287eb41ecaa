using System.Text;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// Searches the mail stored on this device and shapes the answer for the suggestions list:
/// matching people first, then matching messages, newest first.
///
/// The box understands plain words (every word must appear somewhere in the message) and these
/// terms: <c>from:</c>, <c>to:</c>, <c>subject:</c> (a value may be quoted), <c>has:attachment</c>,
/// <c>is:unread</c>, <c>is:important</c>, <c>newer:Nd</c> (also <c>w</c>, <c>m</c>, <c>y</c>),
/// <c>in:folder</c> and <c>-word</c> to leave out messages containing a word.
/// After the device's own matches, the accounts' mail servers are asked (see <see cref="ServerSearch"/>)
/// for mail the sync hasn't brought down; those come last, under the server's status line.
/// </summary>
public class SearchService
{
    public const int MaxContacts = 5;
    public const int MaxEmails = 50;

    /// <summary>When plain words match fewer messages than this, looser matches are added.</summary>
    private const int LooseMatchThreshold = 5;

    private readonly IDataStore _dataStore;
    private readonly ILoggerService _logger;
    private readonly ISemanticSearchService? _semantic;
    private readonly AccountManagerService? _accounts;

    public SearchService(IDataStore dataStore, ILoggerService logger, ISemanticSearchService? semantic = null,
        AccountManagerService? accounts = null)
    {
        _dataStore = dataStore;
        _logger = logger;
        _semantic = semantic;
        _accounts = accounts;
    }

    public Task<List<SearchResultItem>> SearchAsync(string text, string accountId) =>
        SearchAcrossAsync(text, new[] { accountId });

    /// <summary>The same search over several accounts (the combined Inbox), merged by date.</summary>
    public async Task<List<SearchResultItem>> SearchAcrossAsync(string text, IReadOnlyList<string> accountIds)
    {
        var results = new List<SearchResultItem>();
        if (string.IsNullOrWhiteSpace(text) || accountIds.Count == 0) return results;

        var query = text.Trim();
        var filter = ParseQuery(query);
        var plain = IsPlain(filter);

        try
        {
            // People are suggested only for plain text: "from:anna" already names the person.
            if (plain)
            {
                var contacts = await _dataStore.GetContactSuggestionsAsync(query);
                if (contacts.Count > 0)
                {
                    results.Add(new SearchResultItem { Title = "Contacts", Type = "Contact", IsHeader = true });
                    foreach (var c in contacts.Take(MaxContacts))
                    {
                        results.Add(new SearchResultItem
                        {
                            Title = string.IsNullOrWhiteSpace(c.Name) ? c.EmailAddress : c.Name,
                            Type = "Contact",
                            ContactAddress = c.EmailAddress,
                            DataObject = c,
                        });
                    }
                }
            }

            var emails = new List<EmailMessage>();
            foreach (var accountId in accountIds.Where(a => !string.IsNullOrEmpty(a)).Distinct())
            {
                var found = await _dataStore.SearchEmailsAdvancedAsync(filter, accountId);
                if (plain && found.Count < LooseMatchThreshold && _semantic != null)
                {
                    // Few exact hits for plain words: add the messages that match the words best.
                    var seen = found.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
                    found.AddRange((await _semantic.PerformSemanticSearchAsync(query, accountId, MaxEmails))
                        .Where(e => seen.Add(e.Id)));
                }
                emails.AddRange(found);
            }

            var shown = emails
                .GroupBy(e => e.Id, StringComparer.Ordinal).Select(g => g.First())
                .OrderByDescending(e => e.ReceivedDate)
                .Take(MaxEmails)
                .ToList();
            if (shown.Count > 0)
            {
                results.Add(new SearchResultItem { Title = "Emails", Type = "Email", IsHeader = true });
                foreach (var e in shown)
                {
                    results.Add(new SearchResultItem
                    {
                        Title = string.IsNullOrWhiteSpace(e.Subject) ? "(No subject)" : e.Subject,
                        Type = "Email",
                        DataObject = e,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[Search] local search failed", ex);
        }

        if (_accounts == null) return results;
        // A search that found nothing anywhere stays empty, so the "no mail matches" line shows.
        var server = await SearchServersAsync(query, filter, accountIds);
        if (results.Count > 0 || server.Count > 1 || server[0].Title == ServerSearch.OfflineStatus) results.AddRange(server);
        return results;
    }

    /// <summary>The server's hits that meet the filter and aren't on this device, under a status header; the offline status when a server can't be reached.</summary>
    private async Task<List<SearchResultItem>> SearchServersAsync(string query, SearchFilter filter, IReadOnlyList<string> accountIds)
    {
        var fresh = new List<EmailMessage>();
        var offline = false;
        foreach (var accountId in accountIds.Where(a => !string.IsNullOrEmpty(a)).Distinct())
        {
            if (_accounts!.GetServiceForAccount(accountId) is not { } service) continue;
            try
            {
                var hits = (await service.SearchServerAsync(query, CancellationToken.None)).Where(h => Meets(h, filter)).ToList();
                var cached = new Dictionary<string, HashSet<uint>>();
                foreach (var folder in hits.Select(h => h.FolderPath ?? string.Empty).Distinct())
                    cached[folder] = (await _dataStore.GetEmailUidsAsync(folder, accountId)).ToHashSet();
                fresh.AddRange(ServerSearch.NotYetCached(hits, cached));
            }
            catch (Exception ex)
            {
                _logger.LogError("[Search] server search failed", ex);
                offline = true;
            }
        }

        var rows = new List<SearchResultItem>
        {
            new() { Title = offline && fresh.Count == 0 ? ServerSearch.OfflineStatus : ServerSearch.StatusFor(fresh.Count), Type = "Email", IsHeader = true },
        };
        rows.AddRange(ServerSearch.Merge(Array.Empty<EmailMessage>(), fresh).Select(e => new SearchResultItem
        {
            Title = $"{(string.IsNullOrWhiteSpace(e.Subject) ? "(No subject)" : e.Subject)} · {ServerSearch.FolderLabel(e.FolderPath)}",
            Type = "Email",
            DataObject = e,
        }));
        return rows;
    }

    private static bool IsPlain(SearchFilter f) =>
        !string.IsNullOrWhiteSpace(f.GeneralText)
        && string.IsNullOrEmpty(f.From) && string.IsNullOrEmpty(f.To) && string.IsNullOrEmpty(f.Subject)
        && !f.HasAttachment && !f.IsUnread && !f.IsHighPriority && f.NewerThanDays == null
        && string.IsNullOrEmpty(f.Folder) && string.IsNullOrEmpty(f.ExcludedText);

    /// <summary>
    /// Turns what was typed into criteria. Unknown terms (and a term without a value) are kept as
    /// plain words, so nothing typed is silently dropped.
    /// </summary>
    public static SearchFilter ParseQuery(string query)
    {
        var filter = new SearchFilter();
        var words = new List<string>();
        var excluded = new List<string>();

        foreach (var token in Tokenize(query ?? string.Empty))
        {
            var colon = token.IndexOf(':');
            var key = colon > 0 ? token[..colon].ToLowerInvariant() : string.Empty;
            var value = colon > 0 ? token[(colon + 1)..].Trim().Trim('"').Trim() : string.Empty;

            switch (key)
            {
                case "from" when value.Length > 0:
                    filter.From = value;
                    continue;
                case "to" when value.Length > 0:
                    filter.To = value;
                    continue;
                case "subject" when value.Length > 0:
                    filter.Subject = value;
                    continue;
                case "has" when value.Equals("attachment", StringComparison.OrdinalIgnoreCase)
                                || value.Equals("attachments", StringComparison.OrdinalIgnoreCase):
                    filter.HasAttachment = true;
                    continue;
                case "is" when value.Equals("unread", StringComparison.OrdinalIgnoreCase):
                    filter.IsUnread = true;
                    continue;
                case "is" when value.Equals("important", StringComparison.OrdinalIgnoreCase)
                               || value.Equals("starred", StringComparison.OrdinalIgnoreCase):
                    filter.IsHighPriority = true;
                    continue;
                case "newer" or "newer_than" when TryParseDays(value, out var days):
                    filter.NewerThanDays = days;
                    continue;
                case "in" when value.Length > 0:
                    filter.Folder = value.Equals("inbox", StringComparison.OrdinalIgnoreCase) ? "INBOX" : value;
                    continue;
            }

            if (token.Length > 1 && token[0] == '-')
                excluded.Add(token[1..].Trim('"'));
            else
                words.Add(token.Trim('"'));
        }

        if (words.Count > 0) filter.GeneralText = string.Join(' ', words);
        if (excluded.Count > 0) filter.ExcludedText = string.Join(' ', excluded);
        return filter;
    }

    /// <summary>"7d" is 7 days; "2w", "3m" and "1y" count weeks, months of 30 days and years.</summary>
    private static bool TryParseDays(string value, out int days)
    {
        days = 0;
        if (value.Length < 1) return false;
        var unit = char.ToLowerInvariant(value[^1]);
        var number = char.IsDigit(unit) ? value : value[..^1];
        if (!int.TryParse(number, out var n) || n <= 0) return false;
        days = unit switch
        {
            'w' => n * 7,
            'm' => n * 30,
            'y' => n * 365,
            _ when char.IsDigit(unit) || unit == 'd' => n,
            _ => 0,
        };
        return days > 0;
    }

    /// <summary>Splits on spaces, keeping a double-quoted stretch (also after "key:") together.</summary>
    private static IEnumerable<string> Tokenize(string text)
    {
        var current = new StringBuilder();
        var quoted = false;
        foreach (var ch in text)
        {
            if (ch == '"')
            {
                quoted = !quoted;
                current.Append(ch);
            }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>
    /// Whether a message meets the typed terms other than its words (<c>from:</c>, <c>to:</c>,
    /// <c>subject:</c>, <c>has:attachment</c>, <c>is:</c>, <c>newer:</c>, <c>in:</c>), checked on its
    /// summary: a stored message on the device, or a hit the server found by its words.
    /// </summary>
    public static bool Meets(EmailMessage message, SearchFilter filter)
    {
        static bool Has(string? value, string? term) =>
            string.IsNullOrWhiteSpace(term) || (value ?? string.Empty).Contains(term.Trim(), StringComparison.OrdinalIgnoreCase);
        return Has(message.From, filter.From) && (Has(message.To, filter.To) || Has(message.Cc, filter.To)) && Has(message.Subject, filter.Subject)
               && (!filter.HasAttachment || message.HasAttachments) && (!filter.IsUnread || !message.IsRead)
               && (!filter.IsHighPriority || message.IsHighPriority)
               && (filter.NewerThanDays is not > 0 || message.ReceivedDate >= DateTime.UtcNow.AddDays(-filter.NewerThanDays.Value))
               && (string.IsNullOrWhiteSpace(filter.Folder) || IsInFolder(message.FolderPath, filter.Folder));
    }

    /// <summary>
    /// Whether a stored folder path is the folder an <c>in:</c> term names: the path itself, its
    /// last segment, or a well-known kind (sent, drafts, junk/spam, trash, archive).
    /// </summary>
    public static bool IsInFolder(string folderPath, string wanted)
    {
        if (string.IsNullOrEmpty(folderPath) || string.IsNullOrEmpty(wanted)) return false;
        if (folderPath.Equals(wanted, StringComparison.OrdinalIgnoreCase)) return true;

        var cut = Math.Max(folderPath.LastIndexOf('/'), folderPath.LastIndexOf('.'));
        var leaf = cut >= 0 && cut < folderPath.Length - 1 ? folderPath[(cut + 1)..] : folderPath;
        if (leaf.Equals(wanted, StringComparison.OrdinalIgnoreCase)) return true;

        return wanted.ToLowerInvariant() switch
        {
            "sent" => leaf is "Sent Items" or "Sent Mail" or "Sent Messages" || leaf.Equals("sent", StringComparison.OrdinalIgnoreCase),
            "drafts" or "draft" => FolderKindHelper.IsDraftsPath(folderPath),
            "junk" or "spam" => FolderKindHelper.IsJunkOrSpamPath(folderPath),
            "trash" or "deleted" => leaf.Equals("Trash", StringComparison.OrdinalIgnoreCase)
                                    || leaf.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase)
                                    || leaf.Equals("Deleted Messages", StringComparison.OrdinalIgnoreCase)
                                    || leaf.Equals("Bin", StringComparison.OrdinalIgnoreCase),
            "archive" => leaf.Equals("Archive", StringComparison.OrdinalIgnoreCase)
                         || leaf.Equals("Archives", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }
}
