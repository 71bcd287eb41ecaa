// Stand-in for the language model behind the AI gateway (/api/ai/{task}) and the ML engine's
// classifier: plain rules that compute each answer from the prompt the app sent — keyword rules for
// voice intents and categories, the first sentences for a summary, date patterns for deadlines,
// sender domains and names for filing. No answer is fixed in advance.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServer;

/// <summary>
/// Answer routes a task name to one private handler, and each handler returns either a JSON string
/// or plain text. Unknown task names throw KeyNotFoundException. The handlers read their input from
/// labelled fenced blocks through Fenced and ReadMail, and from fixed phrases in the prompt such as
/// "Today is", "CANDIDATES" or "Choose exactly one of". They share read-only static tables:
/// IntentRules, where the first match wins, plus CategoryWords, Fixes and Days. No state changes
/// between calls. FindDate, CategoryOf, Refine and IsImportant are public and take plain text
/// rather than a prompt.
/// </summary>
public static class AiText
{
    private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // ---- prompt reading --------------------------------------------------------------------------

    /// <summary>The text of the untrusted block labelled <paramref name="label"/> (PromptFence.Wrap's markers).</summary>
    public static string? Fenced(string prompt, string label)
    {
        var m = Regex.Match(prompt, $@"<<<BEGIN UNTRUSTED {Regex.Escape(label)} (\w+)>>>\n(.*?)\n<<<END UNTRUSTED {Regex.Escape(label)} \1>>>", RegexOptions.Singleline);
        return m.Success ? m.Groups[2].Value : null;
    }

    /// <summary>A fenced email split into its header lines and body.</summary>
    public sealed record Mail(string From, string To, string Subject, string Body)
    {
        public string SenderName
        {
            get
            {
                var name = Regex.Replace(From, @"<[^>]*>", "").Trim().Trim('"');
                if (name.Length == 0 || name.Contains('@')) name = From.Split('@')[0].Trim('<', ' ', '"');
                return name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            }
        }

        public string SenderDomain
        {
            get
            {
                var m = Regex.Match(From, @"@([\w.-]+)");
                return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
            }
        }

        public string All => Subject + "\n" + Body;
    }

    public static Mail? ReadMail(string prompt)
    {
        var block = Fenced(prompt, "EMAIL");
        if (block == null) return null;
        var split = block.IndexOf("\n\n", StringComparison.Ordinal);
        var head = split < 0 ? block : block[..split];
        var body = split < 0 ? "" : block[(split + 2)..];
        string Header(string name) => Regex.Match(head, $@"^{name}:[ \t]*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        // The filing prompt puts its body after a "Body (first 2000 chars):" line instead of a blank line.
        var bodyMark = Regex.Match(block, @"^Body \(first \d+ chars\):\n", RegexOptions.Multiline);
        if (bodyMark.Success) body = block[(bodyMark.Index + bodyMark.Length)..];
        return new Mail(Header("From"), Header("To"), Header("Subject"), body.Trim());
    }

    public static string StripHtml(string html)
    {
        var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | I);
        text = Regex.Replace(text, @"<br\s*/?>|</p>|</div>", "\n", I);
        text = Regex.Replace(text, "<[^>]+>", " ");
        return System.Net.WebUtility.HtmlDecode(text);
    }

    /// <summary>The first <paramref name="count"/> sentences, quoted lines and signatures left out.</summary>
    public static string FirstSentences(string text, int count)
    {
        var lines = text.Replace("\r", "").Split('\n')
            .TakeWhile(l => l.Trim() != "--" && !Regex.IsMatch(l, @"^On .+ wrote:$"))
            .Where(l => !l.TrimStart().StartsWith('>'))
            .Where(l => !Regex.IsMatch(l.Trim(), @"^(hi|hello|dear|hey)\b[^.!?]{0,40},?$", I));
        var flat = Regex.Replace(string.Join(" ", lines), @"\s+", " ").Trim();
        // A full stop after a short abbreviation ("Rs.", "Mr.", "No.", "e.g.") does not end a sentence.
        var sentences = Regex.Split(flat, @"(?<=[.!?])(?<!\b(?:Rs|Mr|Mrs|Ms|Dr|No|St|vs|etc|e\.g|i\.e|approx|Inc|Ltd|Co)\.)\s+")
            .Select(s => s.Trim()).Where(s => s.Length > 1);
        return string.Join(" ", sentences.Take(count));
    }

    // ---- tasks -----------------------------------------------------------------------------------

    public static string Answer(string task, string prompt) => task switch
    {
        "voice-intent" => VoiceIntent(prompt),
        "briefing" => Briefing(prompt),
        "filing" => Filing(prompt),
        "summarize" => Summarize(prompt),
        "actions" => Actions(prompt),
        "reply-drafts" => ReplyDrafts(prompt),
        "categorize" => Categorize(prompt),
        "deadline" => Deadline(prompt),
        "action-items" => ActionItems(prompt),
        "refine" => Refine(Fenced(prompt, "DRAFT") ?? ""),
        "compose-drafts" => ComposeDrafts(prompt),
        _ => throw new KeyNotFoundException(task),
    };

    public static readonly string[] Tasks =
    {
        "voice-intent", "briefing", "filing", "summarize", "actions", "reply-drafts", "categorize", "deadline",
        "action-items", "refine", "compose-drafts",
    };

    // Ordered: the first rule that matches wins. The entity is group "e".
    private static readonly (string Intent, Regex Rule)[] IntentRules =
    {
        ("ReplyAndDictate", new(@"\breply\b.*\b(dictate|dictation)\b", I)),
        ("ReplyAll", new(@"\breply (to )?(all|everyone|everybody)\b", I)),
        ("Reply", new(@"\b(reply|respond|answer)\b", I)),
        ("Forward", new(@"\bforward\b(?:.*?\bto (?<e>.+))?$", I)),
        ("MoveTo", new(@"\bmove\b.*?\bto (?:the )?(?<e>[\w -]+?)(?: folder)?$", I)),
        ("Delete", new(@"\b(delete|remove|trash)\b", I)),
        ("MarkSpam", new(@"\b(spam|junk)\b", I)),
        ("Archive", new(@"\barchive\b", I)),
        ("MarkUnread", new(@"\bmark\b.*\bunread\b", I)),
        ("MarkRead", new(@"\bmark\b.*\bread\b", I)),
        ("ComposeAndDictate", new(@"\b(write|compose|send|draft)\b.*\bto (?<e>.+?) and (dictate|say)\b", I)),
        ("ComposeTo", new(@"\b(write|compose|send|draft|new (e-?mail|mail|message))\b.*?\bto (?<e>.+)$", I)),
        ("Dictate", new(@"\b(dictate|dictation|take a note|type what i say)\b", I)),
        ("SearchFromSender", new(@"\b(from|by|sent by)\s+(?<e>[\w.@' -]+?)$", I)),
        ("SearchSubject", new(@"\b(about|subject|titled|regarding)\s+(?<e>.+)$", I)),
        ("SearchKeyword", new(@"\b(search|find|look for|look up)\b(?: for)?\s+(?<e>.+)$", I)),
        ("Summarize", new(@"\b(summari[sz]e|summary of this|gist|tl;?dr)\b", I)),
        ("Briefing", new(@"\b(briefing|what'?s new|what is new|anything new|catch me up|my day)\b", I)),
        ("ShowUnread", new(@"\b(unread|new (e-?mails?|mails?|messages?))\b", I)),
        ("ShowAttachments", new(@"\battachments?\b", I)),
        ("ShowImportant", new(@"\b(important|high priority|urgent)\b", I)),
        ("OpenInbox", new(@"\binbox\b", I)),
        ("OpenCalendar", new(@"\b(calendar|schedule|agenda|meetings today)\b", I)),
        ("OpenContacts", new(@"\b(contacts?|address book|people)\b", I)),
        ("OpenSettings", new(@"\b(settings|preferences|options)\b", I)),
        ("OpenVault", new(@"\b(vault|records|filed mail)\b", I)),
        ("OpenFolder", new(@"\b(open|go to|show)\b (?:the |my )?(?<e>sent|drafts?|trash|bin|spam|junk|starred|important|archive|outbox|[\w -]+? folder)\b", I)),
        ("Refresh", new(@"\b(refresh|reload|sync|check (for )?(new )?mail)\b", I)),
        ("NextPage", new(@"\b(next page|more e-?mails|older e-?mails|show more|load more)\b", I)),
        ("PreviousPage", new(@"\b(previous page|newer e-?mails)\b", I)),
        ("OpenEmail", new(@"\bopen (?:the )?(?<e>\d+|first|second|third|fourth|fifth|sixth|seventh|eighth|ninth|tenth)(?:st|nd|rd|th)? (e-?mail|mail|message|one)\b", I)),
        ("NextEmail", new(@"\bnext\b", I)),
        ("PreviousEmail", new(@"\b(previous|prior|back one)\b", I)),
        ("ReadLatest", new(@"\bread\b.*\b(latest|last|newest|recent|new)\b", I)),
        ("ReadThis", new(@"\b(read (this|it|that|aloud|out)|read)\b", I)),
        ("CloseEmail", new(@"\b(close|go back|back to (the )?list)\b", I)),
        ("Help", new(@"\b(help|what can you do|commands)\b", I)),
    };

    /// <summary>The intent, among those the prompt lists, that the spoken sentence asks for; None when no rule fits.</summary>
    private static string VoiceIntent(string prompt)
    {
        var allowed = Regex.Matches(prompt, @"^- (\w+):", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var speech = Regex.Replace((Fenced(prompt, "SPEECH") ?? "").Trim(), @"[^\p{L}\p{N}@.' -]", " ");
        speech = Regex.Replace(speech, @"\s+", " ").Trim();
        foreach (var (intent, rule) in IntentRules)
        {
            if (allowed.Count > 0 && !allowed.Contains(intent)) continue;
            var m = rule.Match(speech);
            if (!m.Success) continue;
            var entity = m.Groups["e"].Success ? m.Groups["e"].Value.Trim().TrimEnd('.') : null;
            return JsonSerializer.Serialize(new { intent, entity = string.IsNullOrEmpty(entity) ? null : entity, confidence = 0.8 });
        }
        return JsonSerializer.Serialize(new { intent = "None", entity = (string?)null, confidence = 0.9 });
    }

    /// <summary>A few plain sentences from the FACTS block: greeting, what is new, what needs attention, today.</summary>
    private static string Briefing(string prompt)
    {
        var who = Regex.Match(prompt, @"briefing for (.+?) in ").Groups[1].Value;
        var part = Regex.Match(prompt, @"short (morning|afternoon|evening) briefing").Groups[1].Value;
        var facts = JsonNode.Parse(Fenced(prompt, "FACTS") ?? "{}") as JsonObject ?? new JsonObject();
        int Num(string n) => facts[n] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
        var sb = new StringBuilder();
        sb.Append($"Good {(part.Length > 0 ? part : "day")}{(who.Length > 0 && who != "the user" ? ", " + who : "")}. ");
        var newMail = Num("newMail");
        var unread = Num("unread");
        if (newMail == 0 && unread == 0) sb.Append("Nothing new has come in, and your inbox is read. ");
        else sb.Append($"You have {newMail} new {(newMail == 1 ? "email" : "emails")} and {unread} unread. ");
        var attention = (facts["attention"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Take(3).ToList();
        if (attention.Count > 0)
        {
            sb.Append("Needing attention first: ");
            sb.Append(string.Join("; ", attention.Select(a =>
            {
                var line = $"{Http.Str(a, "sender")} about \"{Http.Str(a, "subject")}\"";
                if (Http.Str(a, "why") is { Length: > 0 } why) line += $" ({why})";
                if (Http.Str(a, "due") is { Length: > 0 } due) line += $", due {due}";
                return line;
            })));
            sb.Append(". ");
        }
        var today = (facts["today"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (today.Count > 0)
            sb.Append("Today: " + string.Join(", ", today.Select(e => Http.Str(e, "time") is { Length: > 0 } t ? $"{Http.Str(e, "title")} at {t}" : Http.Str(e, "title"))) + ".");
        else
            sb.Append("Nothing is on your calendar today.");
        return sb.ToString().Trim();
    }

    /// <summary>The candidate whose domain the sender is from, or whose name the mail mentions; its best folder and document type.</summary>
    private static string Filing(string prompt)
    {
        var mail = ReadMail(prompt);
        var candidates = JsonAfter(prompt, @"CANDIDATES \([^)]*\): ") as JsonArray ?? new JsonArray();
        var docTypes = JsonAfter(prompt, @"DOCUMENT TYPES: ") as JsonArray ?? new JsonArray();
        if (mail == null || candidates.Count == 0)
            return JsonSerializer.Serialize(new { reason = "There were no candidates or no email to classify." });

        var text = mail.All;
        var best = candidates.OfType<JsonObject>().Select(ws =>
        {
            var score = 0;
            var evidence = new List<string>();
            var domains = (ws["domains"] as JsonArray ?? new JsonArray()).Select(d => d?.GetValue<string>()?.ToLowerInvariant()).ToList();
            if (mail.SenderDomain.Length > 0 && domains.Any(d => d != null && (mail.SenderDomain == d || mail.SenderDomain.EndsWith("." + d))))
            {
                score += 3;
                evidence.Add($"the sender is from {mail.SenderDomain}");
            }
            if (Http.Str(ws, "name") is { Length: > 2 } name && text.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                score += 2;
                evidence.Add($"the mail names \"{name}\"");
            }
            var folder = (ws["folders"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(f => (F: f, Hits: Words(Http.Str(f, "path") ?? "").Count(w => w.Length > 2 && Regex.IsMatch(text, $@"\b{Regex.Escape(Stem(w))}", I))))
                .Where(x => x.Hits > 0).OrderByDescending(x => x.Hits).Select(x => x.F).FirstOrDefault();
            if (folder != null) evidence.Add($"it matches the folder \"{Http.Str(folder, "path")}\"");
            return (Ws: ws, Folder: folder, Score: score + (folder != null ? 1 : 0), Evidence: evidence);
        }).Where(x => x.Score > 0).OrderByDescending(x => x.Score).FirstOrDefault();

        if (best.Ws == null)
            return JsonSerializer.Serialize(new { reason = $"Nothing in the mail from {mail.From} points to one of the candidates." });

        var docType = docTypes.OfType<JsonObject>().FirstOrDefault(d => Http.Str(d, "name") is { Length: > 2 } n && Regex.IsMatch(text, $@"\b{Regex.Escape(n)}", I));
        var entities = new List<object>();
        foreach (Match m in Regex.Matches(text, @"\b(?:invoice|inv|po|order|ref)\s*(?:no\.?|number|#)?\s*:?\s*([A-Z0-9][A-Z0-9/-]{2,})", I))
            entities.Add(new { kind = "DocumentNumber", value = m.Groups[1].Value });
        foreach (Match m in Regex.Matches(text, @"(?:₹|Rs\.?|INR|\$|USD|EUR|€)\s?[\d,]+(?:\.\d{1,2})?", I))
            entities.Add(new { kind = "Amount", value = m.Value });
        foreach (Match m in Regex.Matches(text, @"\b\d{4}-\d{2}-\d{2}\b|\b\d{1,2} (?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[a-z]* \d{4}\b", I))
            entities.Add(new { kind = "Date", value = m.Value });
        entities = entities.DistinctBy(e => e.ToString()).ToList();
        return JsonSerializer.Serialize(new
        {
            workspaceId = Http.Str(best.Ws, "id"),
            folderId = best.Folder != null ? Http.Str(best.Folder, "id") : null,
            documentTypeId = docType != null ? Http.Str(docType, "id") : null,
            confidence = best.Score >= 4 ? "High" : best.Score >= 2 ? "Medium" : "Low",
            reason = "Filed here because " + string.Join(" and ", best.Evidence) + ".",
            entities = entities.Take(10),
        });
    }

    private static string Summarize(string prompt)
    {
        var mail = ReadMail(prompt);
        if (mail == null) return "";
        var gist = FirstSentences(mail.Body, 3);
        return gist.Length > 0 ? gist : $"The email from {mail.From} has no text; its subject is \"{mail.Subject}\".";
    }

    private static string Actions(string prompt)
    {
        var mail = ReadMail(prompt);
        var text = mail?.All ?? "";
        var actions = new List<string> { "Reply" };
        if (Regex.IsMatch(text, @"\b(meeting|call|invite|schedule|tomorrow|monday|tuesday|wednesday|thursday|friday|\d{1,2}(:\d{2})?\s?(am|pm))\b", I)) actions.Add("Add to calendar");
        if (Regex.IsMatch(text, @"\b(invoice|payment|amount due|pay)\b", I)) actions.Add("Pay invoice");
        if (Regex.IsMatch(text, @"\b(attached|attachment|report|document)\b", I)) actions.Add("Review attachment");
        if (Regex.IsMatch(text, @"\b(password|sign-?in|verify|security)\b", I)) actions.Add("Check account security");
        if (Regex.IsMatch(text, @"\b(shipped|delivery|tracking)\b", I)) actions.Add("Track delivery");
        if (actions.Count < 4) actions.Add("Forward");
        return JsonSerializer.Serialize(actions.Take(4));
    }

    private static string ReplyDrafts(string prompt)
    {
        var mail = ReadMail(prompt);
        if (mail == null) return "[]";
        var hi = mail.SenderName.Length > 0 ? $"Hi {mail.SenderName},\n\n" : "Hi,\n\n";
        var topic = TopicOf(mail.Subject);
        var question = Regex.Matches(mail.Body, @"[^.!?\n]+\?").Select(m => m.Value.Trim()).FirstOrDefault();
        var drafts = new List<object>
        {
            new { label = "Agree", text = hi + (question != null ? $"Yes — on \"{question}\", that works for me. " : $"Thanks for your email about {topic}. ") + "I'll take it from here." },
            new { label = "Ask for details", text = hi + $"Thanks for this. Could you send me a few more details about {topic} so I can help properly?" },
            new { label = "Decline politely", text = hi + $"Thank you for thinking of me regarding {topic}. I'm afraid I can't take this on right now." },
        };
        return JsonSerializer.Serialize(drafts);
    }

    private static readonly (string Category, string[] Words)[] CategoryWords =
    {
        ("Invoices", new[] { "invoice", "bill", "amount due", "gst" }),
        ("Finance", new[] { "payment", "bank", "receipt", "statement", "refund", "₹", "transaction", "salary" }),
        ("Meetings", new[] { "meeting", "agenda", "invite", "call at", "calendar", "minutes" }),
        ("Travel", new[] { "flight", "hotel", "booking", "itinerary", "train", "boarding", "trip" }),
        ("Shopping", new[] { "order", "shipped", "delivery", "cart", "purchase" }),
        ("Promotions", new[] { "sale", "offer", "discount", "% off", "deal", "coupon" }),
        ("Newsletters", new[] { "newsletter", "unsubscribe", "digest", "weekly", "edition" }),
        ("Social", new[] { "linkedin", "facebook", "twitter", "instagram", "followed you", "friend request" }),
        ("Security", new[] { "password", "sign-in", "sign in", "login", "verification code", "security alert", "suspicious" }),
        ("Support", new[] { "ticket", "support", "case number", "helpdesk" }),
        ("Updates", new[] { "update", "notification", "alert", "reminder" }),
        ("Work", new[] { "project", "report", "deadline", "review", "team", "client", "proposal", "quarterly" }),
        ("Personal", new[] { "family", "birthday", "dinner", "lunch", "weekend", "party" }),
    };

    /// <summary>The category with the most keyword hits, restricted to <paramref name="allowed"/> when given.</summary>
    public static string CategoryOf(string text, IReadOnlyCollection<string>? allowed)
    {
        var best = CategoryWords
            .Where(c => allowed == null || allowed.Count == 0 || allowed.Contains(c.Category, StringComparer.OrdinalIgnoreCase))
            .Select(c => (c.Category, Hits: c.Words.Count(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Hits > 0).OrderByDescending(x => x.Hits).FirstOrDefault();
        if (best.Category != null)
            return allowed?.FirstOrDefault(a => a.Equals(best.Category, StringComparison.OrdinalIgnoreCase)) ?? best.Category;
        // A listed category the mail names outright.
        var named = allowed?.FirstOrDefault(a => a.Length > 2 && Regex.IsMatch(text, $@"\b{Regex.Escape(a)}\b", I));
        return named ?? "Uncategorized";
    }

    private static string Categorize(string prompt)
    {
        var mail = ReadMail(prompt);
        var list = Regex.Match(prompt, @"Choose exactly one of: (.+?), or Uncategorized if none fits\.");
        var allowed = list.Success ? list.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : null;
        return CategoryOf(mail?.All ?? "", allowed);
    }

    public static bool IsImportant(string text)
        => Regex.IsMatch(text, @"\b(urgent|asap|immediately|important|action required|deadline|overdue|final notice|security alert|by (today|tomorrow|eod))\b", I);

    private static string Deadline(string prompt)
    {
        var today = DateTime.TryParseExact(Regex.Match(prompt, @"Today is (\d{4}-\d{2}-\d{2})").Groups[1].Value, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.UtcNow.Date;
        var mail = ReadMail(prompt);
        var text = mail?.All ?? "";
        var security = Regex.IsMatch(text, @"\b(password|sign-?in|verify your|verification|security alert|suspicious|unusual activity)\b", I);
        var found = FindDate(text, today);
        if (found == null)
            return JsonSerializer.Serialize(new
            {
                hasDeadline = false,
                action = security ? "Check this sign-in or security notice" : "",
                dueDateUtc = (DateTime?)null,
                confidence = security ? 0.7 : 0.6,
                kind = security ? "Security" : "None",
            });
        var sentence = Regex.Matches(text.Replace('\n', ' '), @"[^.!?]+[.!?]?").Select(m => m.Value.Trim())
            .FirstOrDefault(s => s.Contains(found.Value.Phrase, StringComparison.OrdinalIgnoreCase)) ?? found.Value.Phrase;
        var action = string.Join(" ", Words(sentence).Take(9));
        return JsonSerializer.Serialize(new
        {
            hasDeadline = true,
            action,
            dueDateUtc = DateTime.SpecifyKind(found.Value.Date, DateTimeKind.Utc),
            confidence = 0.75,
            kind = security ? "Security" : "Action",
        });
    }

    private static readonly string[] Days = { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

    /// <summary>The first date the text sets: ISO, "12 March [2025]", "March 12", "tomorrow", "by Friday", "in N days".</summary>
    public static (DateTime Date, string Phrase)? FindDate(string text, DateTime today)
    {
        var iso = Regex.Match(text, @"\b(\d{4})-(\d{2})-(\d{2})\b");
        if (iso.Success && DateTime.TryParseExact(iso.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d1))
            return (d1, iso.Value);
        var dm = Regex.Match(text, @"\b(\d{1,2})(?:st|nd|rd|th)? (jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*(?:,? (\d{4}))?\b", I);
        if (dm.Success && MonthDay(dm.Groups[2].Value, dm.Groups[1].Value, dm.Groups[3].Value, today) is { } d2) return (d2, dm.Value);
        var md = Regex.Match(text, @"\b(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]* (\d{1,2})(?:st|nd|rd|th)?(?:,? (\d{4}))?\b", I);
        if (md.Success && MonthDay(md.Groups[1].Value, md.Groups[2].Value, md.Groups[3].Value, today) is { } d3) return (d3, md.Value);
        var rel = Regex.Match(text, @"\b(today|tonight|eod|end of (the )?day|tomorrow)\b", I);
        if (rel.Success) return (rel.Value.StartsWith("tomorrow", StringComparison.OrdinalIgnoreCase) ? today.AddDays(1) : today, rel.Value);
        var within = Regex.Match(text, @"\b(?:in|within) (\d{1,3}) days?\b", I);
        if (within.Success) return (today.AddDays(int.Parse(within.Groups[1].Value, CultureInfo.InvariantCulture)), within.Value);
        var day = Regex.Match(text, @"\b(?:by|on|before|this|next) (sunday|monday|tuesday|wednesday|thursday|friday|saturday)\b", I);
        if (day.Success)
        {
            var target = System.Array.IndexOf(Days, day.Groups[1].Value.ToLowerInvariant());
            var ahead = (target - (int)today.DayOfWeek + 7) % 7;
            return (today.AddDays(ahead == 0 ? 7 : ahead), day.Value);
        }
        return null;
    }

    private static DateTime? MonthDay(string month, string day, string year, DateTime today)
    {
        var m = System.Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames,
            n => n.Length > 0 && month.StartsWith(n, StringComparison.OrdinalIgnoreCase)) + 1;
        if (m <= 0 || !int.TryParse(day, out var d) || d < 1 || d > DateTime.DaysInMonth(today.Year, m)) return null;
        var y = int.TryParse(year, out var yy) ? yy : today.Year;
        var date = new DateTime(y, m, d);
        if (year.Length == 0 && date < today.AddDays(-30)) date = date.AddYears(1);
        return date;
    }

    private static string ActionItems(string prompt)
    {
        var mail = ReadMail(prompt);
        var today = DateTime.UtcNow.Date;
        var items = Regex.Matches((mail?.Body ?? "").Replace('\n', ' '), @"[^.!?]+[.!?]?")
            .Select(m => m.Value.Trim())
            .Where(s => Regex.IsMatch(s, @"\b(please|could you|can you|would you|need to|needs to|must|should|kindly|let me know|make sure|don't forget)\b", I))
            .Select(s =>
            {
                var who = Regex.Match(s, @"^(\p{Lu}\p{Ll}+),");
                var date = FindDate(s, today);
                return new
                {
                    task = s.TrimEnd('.', '!', '?'),
                    assignee = who.Success ? who.Groups[1].Value : "Unassigned",
                    dueDate = date != null ? date.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "No date specified",
                };
            }).Take(10).ToList();
        return JsonSerializer.Serialize(items);
    }

    private static readonly Dictionary<string, string> Fixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["teh"] = "the", ["recieve"] = "receive", ["adn"] = "and", ["dont"] = "don't", ["cant"] = "can't", ["wont"] = "won't",
        ["im"] = "I'm", ["ive"] = "I've", ["thx"] = "thanks", ["pls"] = "please", ["plz"] = "please", ["u"] = "you",
        ["ur"] = "your", ["definately"] = "definitely", ["seperate"] = "separate", ["occured"] = "occurred", ["untill"] = "until",
        ["tommorow"] = "tomorrow", ["tomorow"] = "tomorrow", ["wich"] = "which", ["becuase"] = "because", ["i"] = "I",
    };

    /// <summary>Spelling fixes, sentence capitals, single spaces and a closing full stop; meaning and line breaks kept.</summary>
    public static string Refine(string draft)
    {
        var lines = draft.Replace("\r", "").Split('\n').Select(line =>
        {
            var l = Regex.Replace(line, @"[ \t]+", " ").Trim();
            l = Regex.Replace(l, @"\b[\p{L}']+\b", m => Fixes.TryGetValue(m.Value, out var fix) ? fix : m.Value);
            l = Regex.Replace(l, @"\s+([,.!?;:])", "$1");
            l = Regex.Replace(l, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
            if (l.Length > 0 && char.IsLetterOrDigit(l[^1]) && Words(l).Count() > 3) l += ".";
            return l;
        });
        return Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
    }

    private static string ComposeDrafts(string prompt)
    {
        var subject = Regex.Match(prompt, @"^Subject: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var notes = Refine(Fenced(prompt, "NOTES") ?? "");
        var original = Fenced(prompt, "EMAIL");
        var topic = TopicOf(subject);
        if (notes.Length == 0) notes = subject.Length > 0 ? $"I'm writing about {topic}." : "";
        if (notes.Length == 0) return "[]";
        var context = original != null ? $"Thank you for your message about {topic}. " : "";
        return JsonSerializer.Serialize(new object[]
        {
            new { label = "Short", text = context + notes },
            new { label = "Detailed", text = $"Hi,\n\n{context}{notes}\n\nPlease let me know if you have any questions or need anything else from me.\n\nBest regards" },
            new { label = "Formal", text = $"Dear Sir or Madam,\n\n{context}{notes}\n\nI look forward to hearing from you.\n\nKind regards" },
        });
    }

    // ---- small helpers -----------------------------------------------------------------------------

    /// <summary>A word without its plural "s", so "Invoices" finds "invoice".</summary>
    private static string Stem(string word) => word.Length > 4 && word.EndsWith('s') ? word[..^1] : word;

    private static IEnumerable<string> Words(string text) => Regex.Matches(text, @"[\p{L}\p{N}'-]+").Select(m => m.Value);

    private static string TopicOf(string subject)
    {
        var s = Regex.Replace(subject ?? "", @"^((re|fw|fwd|aw)\s*:\s*)+", "", I).Trim();
        return s.Length == 0 ? "this" : $"\"{s}\"";
    }

    /// <summary>The JSON value that starts right after <paramref name="marker"/> on its line.</summary>
    private static JsonNode? JsonAfter(string prompt, string marker)
    {
        var m = Regex.Match(prompt, marker + @"(.*)$", RegexOptions.Multiline);
        if (!m.Success) return null;
        try { return JsonNode.Parse(m.Groups[1].Value); }
        catch (JsonException) { return null; }
    }
}
