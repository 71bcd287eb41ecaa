/*
 * Builds the whole briefing digest from new mail, accounts and calendar events without calling a
 * model: per-account counts, a ranked and capped attention list, today's events, and the top
 * categories. Build calls Classify for each message, then ReasonFor and DueLabel to phrase why it
 * matters, and SplitSender and SplitAddress to reduce the From header to a display name and a
 * domain. Every "now" comes from the parameters, and ToLocal is the one place where UTC becomes
 * the machine's local time.
 */
using System.Globalization;
using AlveNix.Core.Models;
using AlveNix.Core.Models.Calendar;

namespace AlveNix.Core.Briefing;

/// <summary>Builds a <see cref="BriefingDigest"/> from data the app already has. Pure: no I/O, no clock owning.</summary>
public static class BriefingDigestBuilder
{
    /// <summary>
    /// Both caps are applied only after sorting, so they keep the strongest attention items and the
    /// largest categories.
    /// </summary>
    public const int AttentionCap = 5;
    public const int CategoryCap = 3;

    /// <summary>A deadline within this many days is "soon" and outranks ordinary high-priority mail.</summary>
    public const int DeadlineSoonDays = 3;

    public static BriefingDigest Build(
        IReadOnlyList<EmailSummary> newMail,
        IReadOnlyList<EmailAccount> accounts,
        IReadOnlyList<CalendarEventDto> events,
        DateTime windowStartUtc,
        DateTime nowLocal,
        DateTime nowUtc)
    {
        var mine = accounts.Select(a => a.EmailAddress).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Accounts with no new mail are left out, so the per-account list can be empty even when
        // accounts exist.
        var perAccount = accounts.Select(a => new BriefingAccountCount
        {
            AccountId    = a.Id,
            EmailAddress = a.EmailAddress,
            NewCount     = newMail.Count(m => m.AccountId == a.Id),
            UnreadCount  = newMail.Count(m => m.AccountId == a.Id && !m.IsRead),
        }).Where(c => c.NewCount > 0).ToList();

        var items = new List<BriefingItem>();
        foreach (var m in newMail)
        {
            // A null kind means the message is unremarkable. It still counts toward NewCount but
            // gets no attention item.
            var kind = Classify(m, mine, nowLocal);
            if (kind is null)
            {
                continue;
            }
            var (sender, domain) = SplitSender(m.From);
            items.Add(new BriefingItem
            {
                Kind          = kind.Value,
                EmailId       = m.Id,
                AccountId     = m.AccountId,
                Sender        = sender,
                SenderDomain  = domain,
                Subject       = Truncate(m.Subject, 80),
                Reason        = ReasonFor(kind.Value, m, nowLocal),
                DueDateUtc    = m.HasDeadline ? m.DeadlineDueUtc : null,
                IsUnread      = !m.IsRead,
                ReceivedUtc   = m.ReceivedDate,
            });
        }

        // Lower numeric Kind comes first. Within a kind, the earliest due date wins, and items
        // with no date sort last because they count as DateTime.MaxValue. The newest received mail
        // breaks any tie left.
        var attention = items
            .OrderBy(c => (int)c.Kind)
            .ThenBy(c => c.DueDateUtc ?? DateTime.MaxValue)
            .ThenByDescending(c => c.ReceivedUtc)
            .Take(AttentionCap)
            .ToList();

        var today = new List<BriefingEvent>();
        var todayDate = nowLocal.Date;
        // Only the local start date is tested. An event that began yesterday and runs into today
        // is therefore not listed.
        foreach (var e in events.OrderBy(e => e.StartTimeUtc))
        {
            var start = ToLocal(e.StartTimeUtc);
            if (start.Date != todayDate)
            {
                continue;
            }
            today.Add(new BriefingEvent
            {
                Title      = string.IsNullOrWhiteSpace(e.Title) ? "Meeting" : e.Title.Trim(),
                StartLocal = start,
                EndLocal   = ToLocal(e.EndTimeUtc),
            });
        }

        // An email that looks like a meeting carries no time of day, so it is listed for today without one
        // rather than with an invented time.
        foreach (var m in newMail.Where(m => m.IsLikelyMeeting))
        {
            // These come after the calendar entries and start at midnight. BuildFacts leaves out
            // the time for FromEmail events, so that midnight is never shown as an hour.
            today.Add(new BriefingEvent
            {
                Title     = Truncate(m.Subject, 80),
                StartLocal = todayDate,
                EndLocal   = todayDate,
                FromEmail  = true,
                EmailId    = m.Id,
                AccountId  = m.AccountId,
            });
        }

        // Blank categories and "Uncategorized" are dropped. Names are grouped ignoring case, so
        // the first spelling seen becomes the name. Equal counts are ordered by name.
        var categories = newMail
            .Select(m => string.IsNullOrWhiteSpace(m.Category) ? null : m.Category.Trim())
            .Where(c => c is not null && !c.Equals("Uncategorized", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new BriefingCategoryCount { Name = g.Key, Count = g.Count() })
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Take(CategoryCap)
            .ToList();

        return new BriefingDigest
        {
            GeneratedAtUtc = nowUtc,
            WindowStartUtc = windowStartUtc,
            NewCount       = newMail.Count,
            UnreadCount    = newMail.Count(m => !m.IsRead),
            PerAccount     = perAccount,
            Attention      = attention,
            Today          = today,
            Categories     = categories,
        };
    }

    /// <summary>
    /// What, if anything, makes an item worth attention, strongest first. A security notice with a deadline
    /// ranks above every other kind.
    /// </summary>
    public static BriefingItemKind? Classify(EmailSummary m, ISet<string> myAddresses, DateTime nowLocal)
    {
        // Both the flag and a value are required, so DeadlineDueUtc!.Value further down always has
        // a value.
        var hasDeadline = m.HasDeadline && m.DeadlineDueUtc is not null;
        var kind        = m.DeadlineKind ?? string.Empty;

        if (hasDeadline && kind.Equals("Security", StringComparison.OrdinalIgnoreCase))
        {
            return BriefingItemKind.SecurityDeadline;
        }
        // Overdue dates also pass this test. For example, with nowLocal on a Monday, a deadline
        // due Thursday local gives Thursday <= Monday + 3, so the kind is DeadlineSoon.
        if (hasDeadline && ToLocal(m.DeadlineDueUtc!.Value).Date <= nowLocal.Date.AddDays(DeadlineSoonDays))
        {
            return BriefingItemKind.DeadlineSoon;
        }
        // A direct high-priority message only ranks here while it is unread. Once read, it falls
        // through to HighPriority.
        if (m.IsHighPriority && !m.IsRead && IsDirectToMe(m.To, myAddresses))
        {
            return BriefingItemKind.HighPriorityDirect;
        }
        // This is reached only for billing or compliance deadlines more than DeadlineSoonDays
        // away, because nearer ones have already returned DeadlineSoon.
        if (hasDeadline && (kind.Equals("Billing", StringComparison.OrdinalIgnoreCase) || kind.Equals("Compliance", StringComparison.OrdinalIgnoreCase)))
        {
            return BriefingItemKind.BillingOrCompliance;
        }
        if (m.IsHighPriority)
        {
            return BriefingItemKind.HighPriority;
        }
        return null;
    }

    /// <summary>
    /// DeadlineSoon dereferences the due date because Classify only returns it when one exists.
    /// BillingOrCompliance lowercases DeadlineKind, so "Billing" due tomorrow reads "billing, due
    /// tomorrow".
    /// </summary>
    internal static string ReasonFor(BriefingItemKind kind, EmailSummary m, DateTime nowLocal) => kind switch
    {
        BriefingItemKind.SecurityDeadline   => m.DeadlineDueUtc is { } d ? "security notice, due " + DueLabel(d, nowLocal) : "security notice",
        BriefingItemKind.DeadlineSoon       => "due " + DueLabel(m.DeadlineDueUtc!.Value, nowLocal),
        BriefingItemKind.BillingOrCompliance => (m.DeadlineKind ?? "billing").ToLowerInvariant() + (m.DeadlineDueUtc is { } d ? ", due " + DueLabel(d, nowLocal) : string.Empty),
        BriefingItemKind.HighPriorityDirect   => "high priority, sent to you",
        _                                    => "high priority",
    };

    /// <summary>"today" / "tomorrow" / a weekday and date, judged on the local calendar.</summary>
    internal static string DueLabel(DateTime dueUtc, DateTime nowLocal)
    {
        // Only calendar dates are compared, so 23:59 tonight is still "today". Past dates get the
        // "overdue since" prefix, and later dates show a weekday, day and month in invariant
        // culture.
        var due = ToLocal(dueUtc).Date;
        var today = nowLocal.Date;
        if (due == today)
        {
            return "today";
        }
        if (due == today.AddDays(1))
        {
            return "tomorrow";
        }
        if (due < today)
        {
            return "overdue since " + due.ToString("ddd d MMM", CultureInfo.InvariantCulture);
        }
        return due.ToString("ddd d MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>Whether one of the user's own addresses is among the recipients.</summary>
    internal static bool IsDirectToMe(string? to, ISet<string> myAddresses)
    {
        if (string.IsNullOrWhiteSpace(to) || myAddresses.Count == 0)
        {
            return false;
        }
        // Each comma- or semicolon-separated part is reduced to its bare address before the
        // lookup. Parts with no address are skipped.
        foreach (var raw in to.Split(',', ';'))
        {
            var (_, address) = SplitAddress(raw);
            if (address.Length > 0 && myAddresses.Contains(address))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Splits a From header into a display name and the bare domain, the only two things the model is ever
    /// shown. The address itself is dropped: the domain is what helps it describe trust, and the full string
    /// would otherwise leak into a prompt.
    /// </summary>
    public static (string Sender, string Domain) SplitSender(string? from)
    {
        var (name, address) = SplitAddress(from ?? string.Empty);
        var at = address.IndexOf('@');
        var domain = at >= 0 && at < address.Length - 1 ? address[(at + 1)..] : string.Empty;
        if (name.Length == 0)
        {
            // Without a display name, the local part stands in as the name. The whole address is
            // used when '@' is missing or comes first.
            name = at > 0 ? address[..at] : address;
        }
        return (name, domain.ToLowerInvariant());
    }

    private static (string Name, string Address) SplitAddress(string raw)
    {
        var s = raw.Trim();
        // The first '<' and the first '>' are used. If they are not both present in that order,
        // the whole string is taken as the address, minus surrounding quotes.
        var open = s.IndexOf('<');
        var close = s.IndexOf('>');
        if (open >= 0 && close > open)
        {
            var name    = s[..open].Trim().Trim('"', '\'');
            var address = s[(open + 1)..close].Trim();
            return (name, address);
        }
        return (string.Empty, s.Trim('"', '\''));
    }

    private static string Truncate(string s, int max)
    {
        s = (s ?? string.Empty).Trim();
        // Longer text keeps max - 1 characters and adds an ellipsis, so an 100-character subject
        // with max 80 becomes 79 characters plus "…". Trailing spaces before the ellipsis can
        // shorten it further.
        return s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
    }

    private static DateTime ToLocal(DateTime utc)
    {
        // Unspecified values are treated as UTC. Values already marked Local come back unchanged
        // from ToLocalTime.
        if (utc.Kind == DateTimeKind.Unspecified)
        {
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }
        return utc.ToLocalTime();
    }
}
