// Stand-in for the portal's server-side mail rules runner: about once a minute it signs in over IMAP
// to each mailbox whose rules the app handed to the server (with the mailbox login it sent), and
// applies the stored rule set and block lists (the company's and the mailbox's own) to the mail that
// came into the Inbox since it last looked, as the app's own runner does on the device
// (MailRuleLogic): a blocked sender goes to Junk, marked read; otherwise the enabled rules run top to
// bottom, the first that moves decides the folder, any may mark read, and "stop after this" ends the list.
using System.Text.Json;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace StandInServer;

public sealed class RulesRunner(Store store, ILogger<RulesRunner> log) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>Per mailbox (owner + address): the highest Inbox UID already looked at.</summary>
    private readonly Dictionary<string, uint> _marks = new();

    /// <summary>A rule as the app uploads it (its MailRule, in the app's JSON names).</summary>
    private sealed class Rule
    {
        public bool Enabled { get; set; } = true;
        public string? FromContains { get; set; }
        public string? SubjectContains { get; set; }
        public string? ToOrCcContains { get; set; }
        public bool OnlyWithAttachments { get; set; }
        public string? MoveToFolder { get; set; }
        public bool MarkAsRead { get; set; }
        public bool StopAfterThis { get; set; } = true;
    }

    private sealed record Work(string Key, ServerData Imap, DateTimeOffset Since, List<Rule> Rules, List<string> Blocks);

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stop))
        {
            List<Work> work;
            lock (store.Gate)
            {
                var s = store.State;
                work = s.RuleSets.Where(r => !string.IsNullOrEmpty(r.Imap?.Password)).Select(r => new Work(
                    r.Owner + "|" + r.MailboxAddress, r.Imap!, r.UpdatedAt,
                    r.Rules.Deserialize<List<Rule>>(Store.Json) ?? new(),
                    s.CompanyBlocks.Select(b => b.Value)
                        .Concat(s.PersonalBlocks.Where(b => b.Owner == r.Owner && b.MailboxAddress == r.MailboxAddress).Select(b => b.Value))
                        .ToList())).ToList();
            }
            // A mailbox whose rules left the server starts afresh if they come back.
            foreach (var gone in _marks.Keys.Except(work.Select(w => w.Key)).ToList()) _marks.Remove(gone);
            foreach (var w in work)
            {
                try
                {
                    await RunAsync(w, stop);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogWarning("Rules for {Mailbox} could not run: {Error}", w.Key, ex.Message);
                }
            }
        }
    }

    private async Task RunAsync(Work w, CancellationToken ct)
    {
        using var imap = new ImapClient();
        await imap.ConnectAsync(w.Imap.ImapHost, w.Imap.ImapPort,
            w.Imap.ImapSecurity == "Tls" ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, ct);
        await imap.AuthenticateAsync(w.Imap.Username, w.Imap.Password!, ct);
        await imap.Inbox.OpenAsync(FolderAccess.ReadWrite, ct);
        var all = await imap.Inbox.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate, ct);
        // The first look counts mail delivered since the rules were stored (to the second) as new.
        var since = DateTimeOffset.FromUnixTimeSeconds(w.Since.ToUnixTimeSeconds());
        if (!_marks.TryGetValue(w.Key, out var mark))
            mark = all.Where(m => m.InternalDate < since).Select(m => m.UniqueId.Id).DefaultIfEmpty(0u).Max();
        var todo = all.Where(m => m.UniqueId.Id > mark).Select(m => m.UniqueId).ToList();
        _marks[w.Key] = Math.Max(mark, all.Select(m => m.UniqueId.Id).DefaultIfEmpty(0u).Max());
        if (todo.Count == 0) return;

        var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.BodyStructure;
        foreach (var m in await imap.Inbox.FetchAsync(todo, items, ct))
        {
            var (moveTo, markRead, toJunk) = Evaluate(w, m);
            if (markRead && !m.Flags!.Value.HasFlag(MessageFlags.Seen))
                await imap.Inbox.AddFlagsAsync(m.UniqueId, MessageFlags.Seen, true, ct);
            if (!toJunk && (moveTo == null || moveTo.Equals("INBOX", StringComparison.OrdinalIgnoreCase))) continue;
            var folder = toJunk ? imap.GetFolder(SpecialFolder.Junk) ?? await imap.GetFolderAsync("Junk", ct) : await imap.GetFolderAsync(moveTo!, ct);
            await imap.Inbox.MoveToAsync(m.UniqueId, folder, ct);
            log.LogInformation("Rules moved \"{Subject}\" in {Mailbox} to {Folder}", m.Envelope!.Subject, w.Key, folder.FullName);
        }
        await imap.DisconnectAsync(true, ct);
    }

    /// <summary>Where the message goes (null: stays), whether it is marked read, and whether it is blocked (to Junk).</summary>
    private static (string? MoveTo, bool MarkRead, bool ToJunk) Evaluate(Work w, IMessageSummary m)
    {
        var sender = m.Envelope!.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? "";
        var domain = sender.Contains('@') ? sender[(sender.LastIndexOf('@') + 1)..] : "";
        if (sender.Length > 0 && w.Blocks.Any(b => b.StartsWith('@')
                ? domain == b[1..] || domain.EndsWith("." + b[1..], StringComparison.Ordinal)
                : b == sender))
            return (null, true, true);

        string? moveTo = null;
        var markRead = false;
        foreach (var rule in w.Rules.Where(r => r.Enabled && Matches(r, m)))
        {
            if (moveTo == null && !string.IsNullOrWhiteSpace(rule.MoveToFolder)) moveTo = rule.MoveToFolder!.Trim();
            markRead |= rule.MarkAsRead;
            if (rule.StopAfterThis) break;
        }
        return (moveTo, markRead, false);
    }

    /// <summary>Every filled-in condition holds; a rule without one matches nothing.</summary>
    private static bool Matches(Rule r, IMessageSummary m)
    {
        bool Filled(string? s) => !string.IsNullOrWhiteSpace(s);
        bool Holds(string? words, string text) => !Filled(words) || words!
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
        if (!Filled(r.FromContains) && !Filled(r.SubjectContains) && !Filled(r.ToOrCcContains) && !r.OnlyWithAttachments) return false;
        return Holds(r.FromContains, m.Envelope!.From.ToString())
               && Holds(r.ToOrCcContains, m.Envelope.To + "\n" + m.Envelope.Cc)
               && Holds(r.SubjectContains, m.Envelope.Subject ?? "")
               && (!r.OnlyWithAttachments || m.Attachments.Any());
    }
}
