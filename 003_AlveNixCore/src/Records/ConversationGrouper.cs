using System.Text.RegularExpressions;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Records;

/// <summary>One email offered to the user for inclusion when filing a conversation.</summary>
public sealed class ConversationCandidate : System.ComponentModel.INotifyPropertyChanged
{
    public EmailMessage Email { get; init; } = null!;

    /// <summary>Why this candidate is offered — surfaced in the dialog, e.g. "reply chain".</summary>
    public string Signal { get; init; } = string.Empty;

    /// <summary>Already filed — locked out.</summary>
    public bool IsAlreadyFiled => Email.IsFiled;
    public string FiledLabel => Email.FiledLabel ?? string.Empty;

    public string From => Email.From;
    public string Subject => Email.Subject;
    public DateTime ReceivedDate => Email.ReceivedDate;

    private bool _isIncluded;
    /// <summary>Whether this email is included in the conversation being filed.</summary>
    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            if (_isIncluded == value) return;
            _isIncluded = value;
            OnPropertyChanged(nameof(IsIncluded));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>
/// Gathers the emails that make up a conversation around a seed message — the same
/// reply chain plus messages that look like part of the same exchange (matching
/// normalized subject with overlapping people), within a bounded time window.
/// </summary>
public class ConversationGrouper
{
    /// <summary>How far back before the seed message candidates are looked for.</summary>
    public static readonly TimeSpan SubjectWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Strips any run of reply or forward prefixes, with optional brackets and separators, from the
    /// start. For example, "RE: FW: Budget" and "[Fwd] - Budget" both become "Budget".
    /// </summary>
    private static readonly Regex PrefixRx = new(
        @"^(([\[\(] *)?(RE|FWD|FW|AW|R|RESPONSE|TR|WG)? *[\)\]]? *[:;-] *)*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IDataStore _store;

    public ConversationGrouper(IDataStore store) => _store = store;

    public static string NormalizeSubject(string subject) =>
        string.IsNullOrEmpty(subject) ? string.Empty : PrefixRx.Replace(subject, string.Empty).Trim();

    public async Task<List<ConversationCandidate>> GatherAsync(
        EmailMessage seed, CancellationToken ct = default)
    {
        // Ordinal comparison is used because conversation keys are matched exactly, while
        // addresses below ignore case.
        var ids = new HashSet<string>(RecommendationEngine.ThreadKeys(seed), StringComparer.Ordinal);
        var normalized = NormalizeSubject(seed.Subject);
        // For example, a seed received on 31 March gives a cutoff of 1 March; nothing older is
        // considered.
        var since = seed.ReceivedDate - SubjectWindow;
        var seedPeople = RecommendationEngine.AllAddresses(seed)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 1) Reply chain — anything sharing a conversation key (seed's own keys included).
        var rows = await _store.GetThreadCandidatesAsync(seed.AccountId, ids, normalized, since, 400);

        // 2) Pull in the chains of related rows, so a chain that only connects
        //    through the subject query still lands whole (up to 400 per query).
        var seedIds = new HashSet<string>(ids, StringComparer.Ordinal);
        foreach (var r in rows)
            if (RecommendationEngine.ThreadKeys(r).Any(seedIds.Contains)
                || (RecommendationEngine.AllAddresses(r).Any(seedPeople.Contains)
                    && string.Equals(NormalizeSubject(r.Subject), normalized, StringComparison.OrdinalIgnoreCase)))
                foreach (var k in RecommendationEngine.ThreadKeys(r))
                    ids.Add(k);
        // The second query passes an empty subject so it matches on keys only. Rows from it that
        // are already present are skipped by id, so no email appears twice.
        if (ids.Count > 0)
            foreach (var m in await _store.GetThreadCandidatesAsync(
                         seed.AccountId, ids, string.Empty, since, 400))
                if (rows.All(x => x.Id != m.Id)) rows.Add(m);

        // Cancellation is checked only after both queries, so an abandoned gather skips the
        // filtering work.
        ct.ThrowIfCancellationRequested();

        // 3) Precision: thread members always; subject-query rows only with people
        //    overlap — drops coincidental same-subject mail (invoices, notifications).
        var candidates = new List<ConversationCandidate>();
        // The seed is appended, and duplicates are removed by id, so it is always present even
        // when the store did not return it. The result is in chronological order.
        foreach (var e in rows.Concat(new[] { seed })
                     .GroupBy(e => e.Id).Select(g => g.First()).OrderBy(e => e.ReceivedDate))
        {
            // ids now also includes keys of subject-query rows that share people with the seed, so
            // rows in those chains also count as chain members.
            bool inChain = e.Id == seed.Id
                || RecommendationEngine.ThreadKeys(e).Any(ids.Contains);
            // A non-chain row must share at least one address with the seed and have an equal
            // normalized subject, ignoring case.
            if (!inChain &&
                !(RecommendationEngine.AllAddresses(e).Any(seedPeople.Contains)
                  && string.Equals(NormalizeSubject(e.Subject), normalized, StringComparison.OrdinalIgnoreCase)))
                continue;

            candidates.Add(new ConversationCandidate
            {
                Email = e,
                Signal = e.Id == seed.Id ? "this message"
                       : inChain         ? "reply chain"
                                         : "same subject & people",
                IsIncluded = !e.IsFiled        // already-filed can't be (re)attached
            });
        }
        return candidates;
    }
}
