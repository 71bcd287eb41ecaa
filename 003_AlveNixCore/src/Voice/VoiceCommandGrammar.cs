/*
 * Turns a spoken transcript into a VoiceIntent in two stages. Normalize lowercases the text and
 * turns punctuation into spaces, then StripAddressing removes the assistant's name, leading
 * fillers and trailing politeness. Parse walks the ordered Rules table and returns the first
 * anchored regex that matches the whole string. A regex that defines a named group e supplies the
 * entity, which CleanEntity trims before it is returned. Every regex is a static readonly built
 * once when the type initializes, and this class never mutates them. FallbackIntents,
 * EntityRequired and EntityOptional are published alongside and are not read by Parse.
 */
using System.Text.RegularExpressions;

namespace AlveNix.Core.Voice;

/// <summary>
/// Deterministic, offline command grammar for English, romanised Hindi/Marathi and Devanagari.
/// Normalisation strips punctuation, lowercases and drops a leading addressing word
/// ("Astra", "Hey astra", or a spelling variant of the name), leading fillers and trailing polite words.
/// Callers use <see cref="Parse"/> to obtain a stable <see cref="VoiceIntent"/> without touching the mailbox.
/// </summary>
public static class VoiceCommandGrammar
{
    /// <summary>
    /// Shared by every regex in the file. Compiled gives faster matching at the cost of a slower
    /// type initialization, which suits patterns that are built once and matched on every
    /// utterance. CultureInvariant keeps case-insensitive comparison independent of the current
    /// culture, so a Turkish UI culture, for example, does not change how 'I' and 'i' compare.
    /// </summary>
    private const RegexOptions O = RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Static field initializers run in textual order, so this field must stay above Rules. Rules
    /// concatenates Ord into its patterns. If Ord were declared later it would still be null when
    /// Rules is built, and concatenation would turn it into an empty string, so the ordinal regexes
    /// would quietly lose their ordinal part. The pattern text sits inside (?&lt;e&gt;...), so
    /// whatever it matches becomes the entity.
    /// </summary>
    private static readonly string Ord = VoiceOrdinal.Pattern;

    // Assistant addressing: an optional greeting ("Hey Astra"), any of the transcription variants of
    // the name, an optional "ji" and an optional polite word. Stripped before pattern matching.
    public const string AssistantName = @"(?:astra|aastra|ashtra|ashta|astraa|asthra)";
    /// <summary>
    /// Only removes a prefix that contains one of the name spellings. A greeting on its own, as in
    /// 'hey open inbox', is not a filler either, so it stays. Example: 'Hey Astra ji, please open
    /// inbox' normalizes to 'hey astra ji please open inbox'. The greeting, the name, ' ji', '
    /// please' and the following space all match, leaving 'open inbox'. The trailing punctuation
    /// class mostly catches '.' and '-', because Normalize has already turned ',', '!' and ':' into
    /// spaces.
    /// </summary>
    private static readonly Regex LeadingAddress =
        new($@"^(?:(?:hey|hi|hello|ok|okay|oye|arre|are)\s+)?{AssistantName}(?:\s*ji)?(?:\s+(?:please|kindly|zara|jara))?\s*[,.!:-]*\s*", O);

    // Words that may not start a sender name in the open-email-by-name rule.
    private const string OpenEmailNot = @"(?:this|that|it|these|those|the|a|an|my|your|our|all|every|each|next|previous|prev|last|latest|newest|recent|most recent|first|top|new|unread|read|selected|highlighted|current|open|same|whole|full|entire|complete|rest|inbox|sent|drafts?|trash|spam|junk|starred|important|archive|archived|deleted|outbox|bin|another|other|any)";
    /// <summary>
    /// The outer + removes a whole run of fillers in one match. Each word must be followed by
    /// whitespace, so 'so' is not taken from 'sort', and a transcript that is only a filler, such
    /// as 'please', survives. Patterns in Rules therefore see text that no longer starts with any
    /// of these words. For example, 'mujhe inbox kholo' is matched as 'inbox kholo', and 'can you
    /// open the inbox' as 'open the inbox'.
    /// </summary>
    private static readonly Regex LeadingFillers =
        new(@"^(?:(?:umm+|uh+|hmm+|erm|ok|okay|so|ok so|okay so|alright|right|yeah|haan|toh|to|acha|achha|please|kindly|zara|jara|ek baar|can you|could you|would you|will you|can u|i want to|i want you to|i need to|i'd like to|let'?s|lets|just|now|abhi|mujhe|mereko|kya aap|aap|tum|zara)\s+)+", O);
    // A trailing polite word is only treated as such when it appears at the very end.
    private static readonly Regex TrailingPoliteness =
        new(@"(?:\s+(?:please|kindly|na|yaar|for me|for me please|thanks|thank you|dhanyavad|shukriya|karo na|ok|okay))+$", O);

    // Noun stems: "e-mail" "email" "mail" "e mail" "message" "msg" with optional plural "s".
    private const string Noun = @"(?:e[- ]?mails?|mails?|messages?|msgs?)";

    /// <summary>
    /// Returns VoiceIntent.None for empty or fully stripped input and when no pattern matches;
    /// otherwise it returns the first hit in table order. Worked example: 'open mail from finance'
    /// comes out of Normalize unchanged. The earlier rules, and the first six OpenEmail regexes,
    /// fail on their fixed words or required endings. The seventh OpenEmail regex then matches with
    /// e = 'finance', so the result is OpenEmail with entity 'finance'.
    /// </summary>
    public static VoiceIntent Parse(string transcript)
    {
        // Everything after this point sees only the normalized form. Patterns are therefore
        // written lowercase and single-spaced, without the addressing words or trailing courtesies
        // that StripAddressing removes.
        var normalized = Normalize(transcript);
        // Covers null and whitespace transcripts, and also ones made only of addressing. For
        // example, 'hey astra' strips to nothing, so no pattern is tried at all.
        if (normalized.Length == 0)
        {
            return VoiceIntent.None;
        }

        // Rules are scanned top to bottom, so broader patterns must stay below narrower ones.
        // 'search mails from finance' is claimed by SearchFromSender with entity 'finance'. The
        // catch-all SearchKeyword pattern near the end would otherwise take it with entity 'from
        // finance'. Cancel sits first, so its words win over every later rule.
        foreach (var rule in Rules)
        {
            // A rule's regexes are tried in the order listed. A kind can also appear in several
            // table entries, such as an English and a Devanagari block, and each entry is reached
            // at its own position. In OpenEmail, the by-name regex uses a negative lookahead over
            // OpenEmailNot, so 'open the sent mail' is not captured with entity 'sent'. With '
            // the' consumed the lookahead sees 'sent'; without it, it sees 'the'. Both are
            // refused.
            foreach (var regex in rule.Regexes)
            {
                // Every pattern in Rules is anchored with ^ and $, so it must cover the whole
                // normalized string. A command with extra words falls through to later rules or to
                // None.
                var m = regex.Match(normalized);
                // A miss moves on to the next regex of the same rule, then to the next rule.
                if (!m.Success)
                {
                    continue;
                }
                // Groups["e"] on a regex with no such group returns an unsuccessful group, so
                // intents without an entity get null here. Example: 'compose mail to finance
                // please and dictate' reaches ComposeAndDictate with the lazy group capturing
                // 'finance please'. CleanEntity drops the trailing ' please' and returns
                // 'finance'. The whole-string politeness pass could not remove it, because
                // 'please' is not at the end of the transcript.
                var entity = m.Groups["e"].Success ? CleanEntity(m.Groups["e"].Value) : null;
                // An entity that cleans to nothing rejects only this regex, not the whole rule.
                // Example: 'mail from . please' normalizes to 'mail from .'; the dot survives
                // because TrimEnd runs before the trailing ' please' is removed. SearchFromSender
                // captures '.', which cleans to null, and the loop moves on to the next regex. So
                // when a pattern has an entity group, any returned entity is non-empty.
                if (m.Groups["e"].Success && string.IsNullOrEmpty(entity))
                {
                    continue;
                }
                // Returning here makes the first match final. A later rule that would fit better
                // is never consulted, so table order is part of the behaviour.
                return new VoiceIntent(rule.Kind, entity);
            }
        }
        // Reached when no pattern matched; the caller gets the same None result as for empty
        // input.
        return VoiceIntent.None;
    }

    /// <summary>
    /// Lowercases, strips punctuation and assistant addressing; keeps Devanagari/other Unicode
    /// letters, combining marks and digits. Safe to call repeatedly.
    /// </summary>
    public static string Normalize(string transcript)
    {
        // Null, empty and whitespace-only input all return an empty string, which Parse treats as
        // no intent.
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return string.Empty;
        }
        // Each input char produces exactly one output char, either itself lowercased or a space.
        // The capacity therefore equals the builder's final length before spaces are collapsed.
        var sb = new System.Text.StringBuilder(transcript.Length);
        // Iterates UTF-16 code units. A character outside the Basic Multilingual Plane, such as an
        // emoji, arrives as two surrogates that are neither letters nor marks. It becomes two
        // spaces, which the collapse below merges.
        foreach (var ch in transcript)
        {
            // Keep letters, digits and combining marks (e.g. Devanagari vowel signs) of any script.
            var category = char.GetUnicodeCategory(ch);
            // Devanagari vowel signs, virama and nukta are combining marks, not letters. Without
            // this test, 'खोलो' would lose its vowel signs and become letters separated by spaces,
            // and no Devanagari pattern would match.
            var isMark = category is System.Globalization.UnicodeCategory.NonSpacingMark
                or System.Globalization.UnicodeCategory.SpacingCombiningMark;
            // Besides letters, digits and marks, only five punctuation characters survive. The
            // apostrophe keeps forms like "what's" and "'s", the hyphen keeps "e-mail", and '.',
            // '@' and '_' keep addresses and dotted names as one token. Everything else, including
            // the Devanagari danda, becomes a space.
            var sane = char.IsLetterOrDigit(ch) || isMark
                || ch is '\'' or '-' or '.' or '@' or '_';
            if (sane)
            {
                // Invariant lowercasing avoids culture-specific case rules. The patterns are
                // written in lowercase to match.
                sb.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                // A space, rather than dropping the character, keeps words apart. 'open
                // inbox,please' becomes 'open inbox please', from which StripAddressing can then
                // remove the trailing 'please'.
                sb.Append(' ');
            }
        }
        // Example: 'Astra, open the inbox.' becomes 'astra  open the inbox.'. Collapsing and
        // trimming give 'astra open the inbox.', and TrimEnd drops the final period. TrimEnd can
        // leave a space where a spaced-off dot stood ('inbox .' gives 'inbox '); StripAddressing
        // trims it. Only trailing dots are removed; dots inside a token such as an address remain.
        var collapsed = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
        // Addressing is stripped only after punctuation handling, so the name patterns see 'astra'
        // without a comma or exclamation mark attached.
        return StripAddressing(collapsed);
    }

    /// <summary>
    /// Removes leading assistant names, leading fillers and trailing polite words so imperatives can start
    /// with a verb. Repeats until nothing changes, at most six passes.
    /// </summary>
    internal static string StripAddressing(string text)
    {
        // Counts the passes that changed the text; it bounds the loop to six passes.
        var guard = 0;
        while (true)
        {
            // Snapshot used at the end of the pass to detect that nothing changed.
            var before = text;
            // Within a pass the order is name, then fillers, then politeness. Repeating the pass
            // catches layered prefixes. For 'ok so hey astra please open inbox', the name regex
            // fails first because the name is not at the start, and the fillers take 'ok so '. On
            // the second pass the name regex removes 'hey astra please '. A third pass changes
            // nothing and the result is 'open inbox'.
            text = LeadingAddress.Replace(text, string.Empty, 1);
            // The count of 1 allows a single match, but the pattern's + absorbs a whole run of
            // fillers inside that one match.
            text = LeadingFillers.Replace(text, string.Empty, 1);
            // Removes a run of trailing courtesies such as ' please thanks'. Each word needs
            // whitespace before it, so a transcript that is only 'thanks' is kept.
            text = TrailingPoliteness.Replace(text, string.Empty, 1);
            // Keeps the string free of edge spaces, which the patterns here and in Rules assume.
            // Normalize can pass in a trailing space left where TrimEnd removed a spaced-off dot.
            text = text.Trim();
            // Stops at the first pass that changes nothing, or after the sixth pass that changed
            // something. Because of the short-circuit, guard only counts passes that altered the
            // text.
            if (text == before || ++guard >= 6)
            {
                break;
            }
        }
        // Can be empty when the whole transcript was addressing or fillers. For example, 'hey
        // astra please' strips to nothing.
        return text;
    }

    /// <summary>
    /// Tidies a captured entity group: first whitespace, then dots, commas and spaces at both ends,
    /// then one run of trailing courtesies. It returns null instead of an empty string, so Parse
    /// can reject the match and try the next regex.
    /// </summary>
    private static string? CleanEntity(string value)
    {
        // The parameterless Trim removes all Unicode whitespace. The char overload then strips
        // only the three listed characters, and only at the ends, so 'finance.' becomes 'finance'
        // while 'a.b' keeps its inner dot.
        var v = value.Trim().Trim('.', ',', ' ');
        // Needed because a lazy entity such as (?<e>.+?) before a fixed suffix can end with a
        // courtesy word. The whole-string pass in StripAddressing never saw that word at the end
        // of the transcript.
        v = TrailingPoliteness.Replace(v, string.Empty, 1).Trim();
        // Null signals an entity that cleaned to nothing. Parse uses it to reject the match even
        // though the group itself succeeded.
        return v.Length == 0 ? null : v;
    }

    /// <summary>
    /// One table entry: an intent kind and the regexes that produce it. Kinds are not unique across
    /// entries; OpenInbox, for example, has an English entry near the top and a Devanagari entry
    /// further down.
    /// </summary>
    private sealed record GrammarRule(VoiceIntentKind Kind, Regex[] Regexes);

    // Table-driven: rules are tried in order and the first match wins.
    private static readonly GrammarRule[] Rules =
    [
        new(VoiceIntentKind.Cancel, new[]
        {
            new Regex(@"^(?:cancel|stop|abort|never mind|nevermind|forget it|leave it)$", O),
            new Regex(@"^(?:cancel|stop) (?:karo|kar do|it|that|this)$", O),
            new Regex(@"^(?:rehne do|rahne do|ruko|chhodo|chodo|jaane do|jane do|band karo|bas)$", O),
        }),
        new(VoiceIntentKind.Help, new[]
        {
            new Regex(@"^(?:help|help me|commands|command list|what can you do|what can i say|what do you do|what all can you do|show commands|list commands)$", O),
            new Regex(@"^(?:kya kar sakti ho|kya kar sakte ho|kya kya kar sakti ho|tum kya kar sakti ho|madad|madad karo|help karo|kaise use karu|kaise use karun)$", O),
            new Regex(@"^(?:tu kay karu shaktes|kay karu shaktes|mala madat kar)$", O),
        }),
        new(VoiceIntentKind.OpenInbox, new[]
        {
            new Regex(@"^(?:open|show|go to|goto|switch to|take me to|bring up|pull up|display|back to|go back to) (?:the |my )?(?:inbox|mailbox|mails|emails)$", O),
            new Regex(@"^(?:open|show|go to|goto) (?:the |my )?inbox (?:folder|view|page)$", O),
            new Regex(@"^(?:inbox|mailbox) (?:kholo|khol do|khol|dikhao|dikha do|dikha|open karo|open kar|me jao|mein jao|pe jao|par jao|batao|ughad|dakhav|dakhava)$", O),
            new Regex(@"^(?:mere |mera |apna |maza |maze )?(?:inbox|mails?|emails?) (?:kholo|khol do|dikhao|dikha do|dakhav|dakhava|ughad)$", O),
            new Regex(@"^(?:inbox|home)$", O),
        }),
        new(VoiceIntentKind.ShowUnread, new[]
        {
            new Regex(@"^(?:show|display|list|open|get|give|bring up|pull up|filter|find|see)(?: me)?(?: only| all| just)? (?:the |my )?(?:unread|new|not read) (?:" + Noun + @"|ones)$", O),
            new Regex(@"^(?:show|display|list|open|filter)(?: me)? (?:the |my )?" + Noun + @" (?:that are (?:unread|not read)|which are (?:unread|not read)|(?:that |which )?(?:i|we) (?:haven'?t|have not|didn'?t|did not) read(?: yet)?|unread|not read yet|not read)$", O),
            new Regex(@"^(?:what|which) (?:" + Noun + @"|ones)? ?(?:are|have i not|haven'?t i) (?:unread|read)$", O),
            new Regex(@"^(?:unread|new) " + Noun + @"(?: dikhao| dikha do| dikha| batao| dakhav| dakhava| list karo| show karo)?$", O),
            new Regex(@"^(?:jo|jitne) " + Noun + @" (?:padhe nahi|padhi nahi|nahi padhe|nahi padhi|unread hai|unread hain) (?:wo |woh |unhe |unko )?(?:dikhao|dikha do|batao)$", O),
            new Regex(@"^(?:show|display|list) unread$", O),
            new Regex(@"^(?:koi|kuch) (?:naya|nayi|new) (?:mail|email|message) (?:aaya|aayi|aya|ayi|hai)(?: kya| kay)?$", O),
            new Regex(@"^(?:naye|nayi|new) (?:mails?|emails?) (?:dikhao|dikha do|batao|dakhav|dakhava)$", O),
        }),
        new(VoiceIntentKind.ReadLatest, new[]
        {
            new Regex(@"^(?:read|open|show|play)(?: me| out| aloud)?(?: the| my| out)? ?(?:latest|last|newest|most recent|recent|top|first|new) " + Noun + @"$", O),
            new Regex(@"^(?:read|open)(?: out| aloud)? (?:the |my )?(?:latest|last|newest|most recent|recent) (?:one|" + Noun + @")$", O),
            new Regex(@"^(?:what'?s|what is|whats) (?:the |my )?(?:latest|last|newest|most recent) " + Noun + @"(?: about| say)?$", O),
            new Regex(@"^(?:latest|last|newest|naya|nayi|sabse naya|sabse nayi|abhi ka|abhi wala|abhi wali) " + Noun + @" (?:padho|padh ke sunao|sunao|padhkar sunao|read karo|kholo|khol do|dikhao|batao|vach|vacha|vachun dakhav)$", O),
            new Regex(@"^(?:read|padho|sunao) (?:the |my )?new " + Noun + @"$", O),
        }),
        new(VoiceIntentKind.ReadThis, new[]
        {
            new Regex(@"^(?:read it|read that|padho|padh ke sunao|sunao|isko padho|ise padho|yeh padho|ye padho|he vach|he vacha)$", O),
        }),
        new(VoiceIntentKind.OpenEmail, new[]
        {
            new Regex(@"^(?:open|read|show|play|go to|goto|select|pick)(?: me| out| aloud)?(?: the| that)? (?<e>" + Ord + @") (?:" + Noun + @"|one)(?: out| aloud)?$", O),
            new Regex(@"^(?:open|read|show|select|pick)(?: me| out| aloud)?(?: the)? (?:" + Noun + @"|one) (?:number|no|num) (?<e>" + Ord + @")$", O),
            new Regex(@"^(?:" + Noun + @"|one) (?:number|no|num) (?<e>" + Ord + @")$", O),
            new Regex(@"^(?:open|read) (?:number|no|num) (?<e>" + Ord + @")$", O),
            new Regex(@"^(?<e>" + Ord + @")(?: number| nambar| wala| wali| vala)? " + Noun + @" ?(?:kholo|khol do|khol|padho|padh ke sunao|padhkar sunao|sunao|dikhao|dikha do|ughad|ughada|vach|vacha|vachun dakhav|dakhav|dakhava|open karo|open kar)$", O),
            new Regex(@"^" + Noun + @" (?:number|nambar|no) (?<e>" + Ord + @") ?(?:kholo|khol do|khol|padho|sunao|dikhao|ughad|vach|vacha|open karo)$", O),
            new Regex(@"^(?:open|read|open up|pull up)(?: me| out| aloud)?(?: the| that)? (?:e[- ]?mail|mail|message|one) (?:from|by|sent by|about|regarding|on|with subject|with the subject|titled|called) (?<e>.+)$", O),
            new Regex(@"^(?:open|read)(?: me| out| aloud)?(?: the| that)? (?!(?:" + OpenEmailNot + @")\b)(?<e>.+?)(?:'s)? (?:e[- ]?mail|mail|message|one)$", O),
            new Regex(@"^(?<e>.+?) (?:ka|ki|cha|chi|che|wala|wali|vala|vali|kadun|kadcha|kadche) (?:e[- ]?mail|mail|message) (?:kholo|khol do|khol|padho|padh ke sunao|padhkar sunao|sunao|ughad|ughada|vach|vacha|vachun dakhav|open karo|open kar)$", O),
        }),
        new(VoiceIntentKind.SearchFromSender, new[]
        {
            new Regex(@"^(?:search|find|show|get|list|open|pull up|bring up|look for|look up|display|filter|see)(?: me)?(?: for)?(?: all| any| the| my| every)?(?: the| my)? " + Noun + @" (?:from|by|sent by|received from|of) (?<e>.+)$", O),
            new Regex(@"^(?:search|find|show|get|list|open|pull up|bring up|look for|display)(?: me)?(?: for)?(?: all| any| everything| anything| whatever| what)(?: that)? (?<e>.+?) (?:sent|sent me|has sent|mailed|mailed me|wrote|wrote to me)$", O),
            new Regex(@"^(?:anything|any " + Noun + @"|what) (?:from|by) (?<e>.+)$", O),
            new Regex(@"^(?:search|find|dhundho|dhoondo|dikhao) (?:from )?(?<e>.+?) (?:ke|ki|ka|cha|che|chi) " + Noun + @"(?: dhundho| dhoondo| dikhao| dikha do| search karo| batao| dakhav| dakhava)?$", O),
            new Regex(@"^(?<e>.+?) (?:ke|ki|ka|cha|che|chi) (?:saare |sare |sab |sabhi )?" + Noun + @"(?: dhundho| dhoondo| dikhao| dikha do| search karo| batao| dakhav| dakhava| kholo)$", O),
            new Regex(@"^(?<e>.+?) (?:ne )?(?:kya|kuch|koi) (?:bheja|bheji|bhej|mail kiya|mail ki|likha|likhi) (?:hai|hain|tha|thi)?(?: kya| dikhao| batao)?$", O),
            new Regex(@"^" + Noun + @" from (?<e>.+)$", O),
            new Regex(@"^from (?<e>.+)$", O),
        }),
        new(VoiceIntentKind.ComposeAndDictate, new[]
        {
            new Regex(@"^(?:compose|write|create|draft|start|new|send) (?:an? |a )?(?:new )?" + Noun + @" (?:to|for) (?<e>.+?) (?:and|then|,) (?:dictate|start dictation|start dictating|take dictation|type|type it|i'?ll dictate|i will dictate|bolke likho|bol ke likho)$", O),
            new Regex(@"^(?:dictate|type) (?:an? |a )?(?:new )?" + Noun + @" (?:to|for) (?<e>.+)$", O),
            new Regex(@"^(?<e>.+?) ko " + Noun + @" (?:bolke|bol ke|bol kar|bolkar) (?:likho|likh do|likhna hai|likhwao)$", O),
        }),
        new(VoiceIntentKind.Dictate, new[]
        {
            new Regex(@"^(?:dictate|dictation|start dictation|start dictating|take dictation|take a dictation|start typing|type this|type what i say|type as i speak|write what i say|write as i speak|i'?ll dictate|i will dictate|listen and type|transcribe)$", O),
            new Regex(@"^(?:likho|likh do|likhna shuru karo|type karo|typing shuru karo|bolke likho|bol ke likho|bol kar likho|main bolta hoon likho|main bolti hoon likho|jo bolu wo likho|jo bolun wo likho|liha|lihayla suru kar|mi sangto te liha|mi sangte te liha)$", O),
            new Regex(@"^(?:dictate|type|likho) (?:the |this |my |ek |mera |meri )?(?:body|message|" + Noun + @"|text|content)$", O),
            new Regex(@"^(?:dictate|start dictation|start dictating|take dictation|start typing|type|write)(?: (?:it|now|please))? (?:here|(?:in|into|on) (?:here|this|it|(?:the|this|my|that) (?:open |current |new )?(?:" + Noun + @"|compose window|composer|draft|reply)))(?: (?:please|now))?$", O),
            new Regex(@"^(?:is|iss|ya|hya|ye|yeh) " + Noun + @" (?:me|mein|mai|madhe|mde) (?:likho|likh do|type karo|dictate karo|bolke likho|bol ke likho|liha|lihi|dictate kar)$", O),
        }),
        new(VoiceIntentKind.ComposeTo, new[]
        {
            new Regex(@"^(?:compose|write|create|draft|start|new|type|prepare|make)(?: up)? (?:an? |a |one )?(?:new |fresh |quick |short )?" + Noun + @" (?:to|for|addressed to) (?<e>.+)$", O),
            new Regex(@"^(?:send|bhejo|shoot|drop|fire off) (?:an? |a |one )?(?:new |quick |short )?" + Noun + @" to (?<e>.+)$", O),
            new Regex(@"^(?:mail|email|message|write to|write) (?<e>(?!(?:back|delete)\b)[^ ]+(?: [^ ]+)?)$", O),
            new Regex(@"^(?<e>.+?) ko (?:ek |naya |nayi |new )?" + Noun + @" (?:likho|likh do|likhna hai|bhejo|bhej do|bhejna hai|karo|kar do|karna hai|draft karo|compose karo)$", O),
            new Regex(@"^(?<e>.+?) (?:la|sathi) (?:ek |navin |nava )?" + Noun + @" (?:liha|lihaycha aahe|pathav|pathva|pathvaycha aahe|kar)$", O),
            new Regex(@"^(?:naya|nayi|new|ek) " + Noun + @" (?:likho|likhna hai|compose karo|draft karo|banao) (?<e>.+?) (?:ko|ke liye|ke naam|sathi|la)$", O),
        }),
        new(VoiceIntentKind.Reply, new[]
        {
            new Regex(@"^reply(?: to)?(?: (?:this|the|that|him|her|them|it))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| sender)?$", O),
            new Regex(@"^(?:answer|respond to|respond|write back to|write back|get back to)(?: (?:this|the|that|him|her|them|it))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| sender)?$", O),
            new Regex(@"^(?:reply|jawab|jawaab|uttar|reply back) (?:karo|do|likho|bhejo|de|de do|dya|kar|lihaa|liha)$", O),
            new Regex(@"^(?:is|iska|iske|isko|ise|yala|hyala|he) (?:ka |cha |che )?(?:jawab|jawaab|reply|uttar) (?:do|likho|bhejo|karo|de|de do|dya|liha)$", O),
            new Regex(@"^(?:reply|jawab|jawaab)$", O),
        }),
        new(VoiceIntentKind.MarkUnread, new[]
        {
            new Regex(@"^(?:mark|set|make|flag|keep)(?: (?:this|the|it|that))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one)?(?: as)? (?:unread|not read)$", O),
            new Regex(@"^(?:isse|ise|isko|is (?:e[- ]?mails?|mails?|messages?|msgs?) ko|yeh|ye|he|hyala) (?:unread|na padha|nahi padha|n vachlele) (?:karo|kar do|mark karo|kar|kara)$", O),
            new Regex(@"^unread (?:karo|kar do|mark karo|kar|kara)$", O),
            new Regex(@"^(?:mark|make) unread$", O),
        }),
        new(VoiceIntentKind.MarkRead, new[]
        {
            new Regex(@"^(?:mark|set|make|flag)(?: (?:this|the|it|that))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one)?(?: as)? (?:read|seen|done)$", O),
            new Regex(@"^(?:isse|ise|isko|is (?:e[- ]?mails?|mails?|messages?|msgs?) ko|yeh|ye|he|hyala) (?:read|padha hua|padha|vachlele) (?:karo|kar do|mark karo|kar|kara)$", O),
            new Regex(@"^read (?:karo|kar do|mark karo|kar|kara)$", O),
            new Regex(@"^(?:mark|make) (?:as )?read$", O),
        }),
        new(VoiceIntentKind.Briefing, new[]
        {
            new Regex(@"^(?:what'?s|what is|whats) new(?: today| in my (?:mail|email|inbox)| for me| with me)?$", O),
            new Regex(@"^(?:anything|any thing|something|what'?s|what is) new(?: today| for me| i should know)?$", O),
            new Regex(@"^(?:what|anything) (?:did i miss|have i missed|do i need to (?:know|see|look at))(?: today)?$", O),
            new Regex(@"^(?:read|give|show|play|tell|start|open|do)(?: me)? (?:my |the |today'?s |aaj ka |aaj ki )?(?:daily |morning |mail |email )?(?:briefing|brief|summary|update|digest|rundown)$", O),
            new Regex(@"^(?:my |the |today'?s )?(?:daily |morning )?(?:briefing|brief|summary|update)$", O),
            new Regex(@"^(?:good )?morning(?: astra)?$", O),
            new Regex(@"^(?:kya|kyaa|kay) naya (?:hai|aahe)$", O),
            new Regex(@"^naya kya (?:hai|aahe)$", O),
            new Regex(@"^(?:aaj|aj) (?:kya|kya kya|kay kay|kay) (?:hai|aahe|hua|jhala)$", O),
            new Regex(@"^(?!summary (?:do|batao|de|sang|saang)$)(?:aaj )?(?:ka |ki |cha |che )?(?:briefing|summary|update) (?:sunao|padho|batao|do|de|sang|saang)$", O),
        }),
        // =============================================================================
        // DEVANAGARI TIER
        // =============================================================================

        // Intent OpenInbox: Devanagari
        new(VoiceIntentKind.OpenInbox, new[]
        {
            new Regex(@"^(?:इनबॉक्स|इनबॉक्\u200Dस|मेलबॉक्स|मेल बॉक्स) ?(?:खोलो|खोल दो|खोल|दिखाओ|दिखा दो|उघड|उघडा|दाखव|दाखवा|में जाओ|मध्ये जा)$", O),
            new Regex(@"^(?:मेरा|माझा|माझे|मेरे) (?:इनबॉक्स|मेल|ईमेल) (?:खोलो|खोल दो|दिखाओ|उघड|दाखव)$", O),
        }),

        // Intent ShowUnread: Devanagari
        new(VoiceIntentKind.ShowUnread, new[]
        {
            new Regex(@"^(?:न पढ़े|न पढ़े हुए|अपठित|बिना पढ़े|न वाचलेले|न वाचलेली|नवीन|नए|नये) (?:मेल|ईमेल|मेसेज|संदेश) ?(?:दिखाओ|दिखा दो|बताओ|दाखव|दाखवा|दे)?$", O),
            new Regex(@"^(?:कोई|काही|कुछ) (?:नया|नई|नवीन|नवे) (?:मेल|ईमेल|मेसेज) (?:आया|आई|आले|आला|आली|आहे|है)(?: क्या| का| काय)?$", O),
            new Regex(@"^(?:जो|जे|जितने) (?:मेल|ईमेल) (?:पढ़े नहीं|नहीं पढ़े|वाचले नाहीत|वाचले नाही) (?:वो|वे|ते|ती)? ?(?:दिखाओ|दिखा दो|दाखव|दाखवा)$", O),
        }),

        // Intent ReadLatest: Devanagari
        new(VoiceIntentKind.ReadLatest, new[]
        {
            new Regex(@"^(?:सबसे नया|सबसे नई|आखिरी|लेटेस्ट|ताज़ा|ताजा|शेवटचा|शेवटची|सर्वात नवीन|नवीनतम|आत्ताचा|अभी का|अभी वाला) (?:मेल|ईमेल|मेसेज) ?(?:पढ़ो|पढो|पढ़ के सुनाओ|सुनाओ|खोलो|खोल दो|दिखाओ|वाच|वाचा|वाचून दाखव|उघड|उघडा)?$", O),
            new Regex(@"^(?:नया|नई|नवीन|ताजा) (?:मेल|ईमेल) (?:पढ़ो|पढो|सुनाओ|वाच|वाचा|उघड)$", O),
        }),

        // Intent OpenEmail: Devanagari
        new(VoiceIntentKind.OpenEmail, new[]
        {
            new Regex(@"^(?<e>" + Ord + @")(?: नंबर| वाला| वाली| नंबरचा| क्रमांकाचा)? (?:मेल|ईमेल|मेसेज|संदेश) ?(?:खोलो|खोल दो|खोल|पढ़ो|पढो|पढ़ के सुनाओ|सुनाओ|दिखाओ|उघड|उघडा|वाच|वाचा|वाचून दाखव|दाखव)?$", O),
            new Regex(@"^(?:मेल|ईमेल|मेसेज) (?:नंबर|क्रमांक) (?<e>" + Ord + @") ?(?:खोलो|खोल दो|खोल|पढ़ो|पढो|सुनाओ|दिखाओ|उघड|उघडा|वाच|वाचा)?$", O),
        }),

        // Intent Reply: Devanagari
        new(VoiceIntentKind.Reply, new[]
        {
            new Regex(@"^(?:जवाब|जवाब दो|जवाब लिखो|जवाब भेजो|उत्तर|उत्तर दे|उत्तर द्या|उत्तर लिहा|उत्तर लिही|रिप्लाय|रिप्लाय कर|रिप्लाय करा|रिप्लाय करो|रिप्लाय दो)$", O),
            new Regex(@"^(?:इसका|इसको|इसे|याला|ह्याला|या मेलला|इस मेल का) (?:जवाब|उत्तर|रिप्लाय) (?:दो|लिखो|भेजो|करो|दे|द्या|लिहा|लिही|कर|करा)$", O),
        }),

        // Intent MarkUnread: Devanagari
        new(VoiceIntentKind.MarkUnread, new[]
        {
            new Regex(@"^(?:इसे|इसको|इस मेल को|याला|ह्याला|हा मेल|हे मेल|ये|यह) (?:अपठित|न पढ़ा|न पढ़ा हुआ|बिना पढ़ा|न वाचलेला|न वाचलेले|अनरीड) (?:करो|कर दो|मार्क करो|कर|करा|म्हणून खूण कर)$", O),
            new Regex(@"^(?:अनरीड|अपठित|न पढ़ा|न वाचलेले) (?:करो|कर दो|मार्क करो|कर|करा)$", O),
        }),

        // Intent MarkRead: Devanagari
        new(VoiceIntentKind.MarkRead, new[]
        {
            new Regex(@"^(?:इसे|इसको|इस मेल को|याला|ह्याला|हा मेल|हे मेल|ये|यह) (?:पढ़ा|पढ़ा हुआ|रीड|वाचलेला|वाचलेले|वाचला) (?:करो|कर दो|मार्क करो|कर|करा|म्हणून खूण कर|मानो|मान लो)$", O),
            new Regex(@"^(?:पढ़ा हुआ|रीड|वाचलेले|वाचला) (?:करो|कर दो|मार्क करो|कर|करा)$", O),
        }),

        // Intent Briefing: Devanagari
        new(VoiceIntentKind.Briefing, new[]
        {
            new Regex(@"^(?:क्या नया है|काय नवीन आहे|नया क्या है|नवीन काय आहे|आज क्या है|आज काय आहे|आज क्या क्या है|आज काय काय आहे|कुछ नया|काही नवीन|आज की ब्रीफिंग|आजची ब्रीफिंग|ब्रीफिंग|ब्रीफिंग सुनाओ|ब्रीफिंग सांग|ब्रीफिंग सांगा|सारांश सुनाओ|आज का सारांश|आजचा सारांश|सुप्रभात|शुभ प्रभात|गुड मॉर्निंग)$", O),
        }),

        // Intent Help: Devanagari
        new(VoiceIntentKind.Help, new[]
        {
            new Regex(@"^(?:मदद|मदद करो|सहायता|तुम क्या कर सकती हो|तुम क्या क्या कर सकती हो|क्या कर सकती हो|आप क्या कर सकते हैं|तू काय करू शकतेस|काय करू शकतेस|तुम्ही काय करू शकता|मला मदत कर|मदत|मदत कर|कमांड्स|कमांड)$", O),
        }),

        // Intent Dictate: Devanagari
        new(VoiceIntentKind.Dictate, new[]
        {
            new Regex(@"^(?:लिखो|लिख दो|लिखना शुरू करो|टाइप करो|बोलके लिखो|बोल के लिखो|बोलकर लिखो|मैं बोलता हूँ लिखो|मैं बोलती हूँ लिखो|जो बोलूँ वो लिखो|लिही|लिहा|लिहायला सुरू कर|लिहायला सुरुवात कर|मी सांगतो ते लिही|मी सांगते ते लिही|बोलून लिही|डिक्टेशन|डिक्टेशन सुरू करो|डिक्टेशन सुरू कर)$", O),
            new Regex(@"^(?:इस|इसी|या|ह्या) (?:मेल|ईमेल|मेसेज) ?(?:में|मे|मध्ये|त) (?:लिखो|लिख दो|टाइप करो|बोलके लिखो|बोल के लिखो|लिही|लिहा|डिक्टेशन सुरू कर)$", O),
        }),

        // Intent Delete: Devanagari
        new(VoiceIntentKind.Delete, new[]
        {
            new Regex(@"^(?:ये|यह|इस|इसे|इसको|हा|हे|ह्याला|या) (?:मेल|ईमेल|मेसेज|संदेश)(?: को)? (?:डिलीट|मिटा|हटा|काढून टाक|काढ|उडव|उडवून टाक) ?(?:करो|कर दो|दो|कर|करा|टाक|टाका)?$", O),
            new Regex(@"^(?:मेल|ईमेल|मेसेज) (?:डिलीट|डिलिट) (?:करो|कर दो|कर|करा)$", O),
        }),

        // =============================================================
        // Remaining intents: English & Devanagari
        // =============================================================

        // ReplyAndDictate: English
        new(VoiceIntentKind.ReplyAndDictate, new[]
        {
            new Regex(@"^reply(?: to (?:this|it|him|her|them))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?))? (?:and|then|,) (?:dictate|start dictation|start dictating|type|i'?ll dictate|bolke likho|bol ke likho)$", O),
            new Regex(@"^(?:reply|jawab|jawaab|uttar) (?:bolke|bol ke|bol kar|bolkar) (?:likho|likh do|liha|de|do)$", O),
            new Regex(@"^(?:dictate|type) (?:a |the |my )?reply$", O),
        }),

        // ReplyAndDictate: Devanagari
        new(VoiceIntentKind.ReplyAndDictate, new[]
        {
            new Regex(@"^(?:उत्तर|जवाब) (?:बोलून|बोलके|बोल के|बोलकर) (?:लिहा|लिही|लिखो|दे|द्या)$", O),
        }),

        // ReplyAll: English
        new(VoiceIntentKind.ReplyAll, new[]
        {
            new Regex(@"^reply(?: to)? all(?: of them| recipients| (?:e[- ]?mails?|mails?|messages?|msgs?))?$", O),
            new Regex(@"^(?:reply|respond|answer) to (?:everyone|everybody|all of them|all recipients)$", O),
            new Regex(@"^(?:sabko|sab ko|sabhi ko|sagalyanna|sarvanna) (?:reply|jawab|jawaab|uttar) (?:karo|do|de|bhejo|dya|kar)$", O),
            new Regex(@"^reply all (?:karo|kar do|kar|kara)$", O),
        }),

        // ReplyAll: Devanagari
        new(VoiceIntentKind.ReplyAll, new[]
        {
            new Regex(@"^(?:सबको|सभी को|सगळ्यांना|सर्वांना) (?:उत्तर|जवाब|रिप्लाय) (?:दे|द्या|दो|करो|कर|करा)$", O),
        }),

        // Forward: English
        new(VoiceIntentKind.Forward, new[]
        {
            new Regex(@"^forward(?: this| it| that| the (?:e[- ]?mails?|mails?|messages?|msgs?)| this (?:e[- ]?mails?|mails?|messages?|msgs?))? (?:to|for) (?<e>.+)$", O),
            new Regex(@"^(?:send|pass|share) (?:this|it|that|the (?:e[- ]?mails?|mails?|messages?|msgs?)|this (?:e[- ]?mails?|mails?|messages?|msgs?)) (?:on |along )?to (?<e>.+)$", O),
            new Regex(@"^(?<e>.+?) (?:ko|la) (?:forward|aage bhejo|pudhe pathav|pudhe pathva) ?(?:karo|kar do|kar|kara)?$", O),
            new Regex(@"^forward(?: this| it| that| the (?:e[- ]?mails?|mails?|messages?|msgs?)| this (?:e[- ]?mails?|mails?|messages?|msgs?)| the mail)?$", O),
            new Regex(@"^(?:forward|aage bhejo|aage bhej do|pudhe pathav|pudhe pathva)(?: (?:karo|kar do|kar|kara))?$", O),
        }),

        // Forward: Devanagari
        new(VoiceIntentKind.Forward, new[]
        {
            new Regex(@"^(?:आगे भेजो|आगे भेज दो|फॉरवर्ड करो|फॉरवर्ड कर दो|पुढे पाठव|पुढे पाठवा|फॉरवर्ड कर|फॉरवर्ड करा)$", O),
            new Regex(@"^(?<e>.+?) (?:ला|को) (?:पुढे पाठव|पुढे पाठवा|आगे भेजो|फॉरवर्ड करो|फॉरवर्ड कर)$", O),
        }),

        // NextEmail / PreviousEmail: English
        new(VoiceIntentKind.NextEmail, new[]
        {
            new Regex(@"^(?:next|next one|go to the next|open the next|show the next|move to the next|skip|skip this)(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| mail| message)?$", O),
            new Regex(@"^(?:agla|agli|aage|aage wala|aage wali|pudhcha|pudhchi|pudhil|pudhe) ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|wala|wali|mail)?(?: kholo| dikhao| khol| dakhav| ughad| chala| jao| ja)?$", O),
            new Regex(@"^(?:next|aage|pudhe) (?:karo|kar do|jao|ja|chala|ughad|kholo)$", O),
        }),

        // NextEmail / PreviousEmail: Devanagari
        new(VoiceIntentKind.NextEmail, new[]
        {
            new Regex(@"^(?:अगला|अगली|आगे|आगे वाला|आगे वाली|पुढचा|पुढची|पुढील|पुढे)(?: मेल| ईमेल| मेसेज)?(?: खोलो| दिखाओ| उघड| दाखव| चला| जाओ| जा)?$", O),
        }),
        new(VoiceIntentKind.PreviousEmail, new[]
        {
            new Regex(@"^(?:previous|previous one|go back|back|go to the previous|open the previous|show the previous|last one|the one before)(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| mail| message)?$", O),
            new Regex(@"^(?:pichla|pichhla|pichli|pichhli|peeche|piche|peeche wala|maagcha|magcha|magchi|maagchi|maage|mage) ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|wala|wali|mail)?(?: kholo| dikhao| khol| dakhav| ughad| jao| ja)?$", O),
            new Regex(@"^(?:peeche|piche|mage|maage) (?:jao|ja|chala|karo)$", O),
        }),
        new(VoiceIntentKind.PreviousEmail, new[]
        {
            new Regex(@"^(?:पिछला|पिछली|पीछे|पीछे वाला|मागचा|मागची|मागील|मागे)(?: मेल| ईमेल| मेसेज)?(?: खोलो| दिखाओ| उघड| दाखव| जाओ| जा)?$", O),
        }),

        // ReadThis: English
        new(VoiceIntentKind.ReadThis, new[]
        {
            new Regex(@"^(?:read|read out|read aloud|read me|speak|say)(?: this| that| it| the open| the selected| the current)?(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| mail| message)?(?: out| aloud| to me)?$", O),
            new Regex(@"^(?:open|show)(?: up)?(?: the| this| that)? (?:selected|highlighted|current|chosen|marked|open) ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|one)?$", O),
            new Regex(@"^open (?:this|that|it)(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one)?$", O),
            new Regex(@"^(?:what does (?:this|it) say|what'?s in (?:this|it)|read (?:this|it) (?:out|to me|aloud))$", O),
            new Regex(@"^(?:ye|yeh|is|isko|ise|ha|he|hyala|ha mail|he mail|ye mail|yeh mail)(?: (?:e[- ]?mails?|mails?|messages?|msgs?))? (?:padho|padh ke sunao|padhkar sunao|sunao|vach|vacha|vachun dakhav|vachun dakhava)$", O),
            new Regex(@"^(?:padho|padh do|sunao|vach|vacha|vachun dakhav|ekav|aikav)$", O),
        }),

        // Intent ReadThis: Devanagari
        new(VoiceIntentKind.ReadThis, new[]
        {
            new Regex(@"^(?:ये|यह|इसे|इसको|हा|हे|ह्याला|हा मेल|हे मेल|ये मेल|यह मेल)(?: मेल| ईमेल)? (?:पढ़ो|पढो|पढ़ के सुनाओ|सुनाओ|वाच|वाचा|वाचून दाखव|वाचून दाखवा)$", O),
            new Regex(@"^(?:पढ़ो|पढो|सुनाओ|वाच|वाचा|वाचून दाखव|ऐकव)$", O),
        }),

        // Summarize: English
        new(VoiceIntentKind.Summarize, new[]
        {
            new Regex(@"^(?:summarise|summarize|summary|give me a summary|give me the summary|sum up|tldr|tl dr|gist|the gist|give me the gist|what'?s the gist|brief me on|recap)(?: of)?(?: this| that| it| the| the open| the selected| the current)?(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| mail| message)?$", O),
            new Regex(@"^(?:what is|what'?s) (?:this|it|that|(?:this |that |the )?(?:e[- ]?mails?|mails?|messages?|msgs?)) about$", O),
            new Regex(@"^(?:is|iska|isko|ise|ye|yeh|hya|hyacha|ha|he)(?: (?:e[- ]?mails?|mails?|messages?|msgs?))?(?: ka| cha| che)? (?:summary|saar|saaransh|saraansh|sarangsh|mudda|mukhya baat|mukhya mudde|thodkyat|thodakyat) (?:do|batao|bolo|sunao|de|sang|saang|sanga)$", O),
            new Regex(@"^(?:summary (?:do|batao|de|sang|saang|karo|kar)|saar batao|saaransh batao|thodkyat sang|thodkyat saang|thodkyat sanga)$", O),
        }),

        // Summarize: Devanagari
        new(VoiceIntentKind.Summarize, new[]
        {
            new Regex(@"^(?:इसका|इस मेल का|याचा|ह्याचा|या मेलचा) (?:सारांश|सार|मुख्य बात|संक्षेप) (?:दो|बताओ|सुनाओ|दे|सांग|सांगा)$", O),
            new Regex(@"^(?:सारांश (?:दो|बताओ|दे|सांग|सांगा)|थोडक्यात सांग|थोडक्यात सांगा|संक्षेप में बताओ)$", O),
        }),

        // CloseEmail: English & Devanagari
        new(VoiceIntentKind.CloseEmail, new[]
        {
            new Regex(@"^(?:close|close this|close it|close the|dismiss|hide)(?: (?:e[- ]?mails?|mails?|messages?|msgs?)| one| mail| message| reading pane| pane| reader)?$", O),
            new Regex(@"^(?:go back to|back to)(?: the)? (?:list|inbox list|(?:e[- ]?mails?|mails?|messages?|msgs?))$", O),
            new Regex(@"^(?:band karo|band kar do|band kar|band kara|isko band karo|ise band karo|he band kar|ha band kar|bandh kar|bandh kara)$", O),
            new Regex(@"^(?:बंद करो|बंद कर दो|बंद कर|बंद करा|इसे बंद करो|इसको बंद करो|हे बंद कर|हा बंद कर)$", O),
        }),

        // Archive & MarkSpam and MoveTo: English & Devanagari
        new(VoiceIntentKind.Archive, new[]
        {
            new Regex(@"^archive(?: this| it| that| the (?:e[- ]?mails?|mails?|messages?|msgs?)| this (?:e[- ]?mails?|mails?|messages?|msgs?)| the mail)?$", O),
            new Regex(@"^(?:move|put|send) (?:this|it|that|the (?:e[- ]?mails?|mails?|messages?|msgs?)|this (?:e[- ]?mails?|mails?|messages?|msgs?)) (?:to|into|in) (?:the )?archive$", O),
            new Regex(@"^(?:archive|archive me daalo|archive me dalo|archive karo|archive kar do|archive kar|archive kara|sambhal ke rakho|sambhalun thev|sambhalun theva)$", O),
            new Regex(@"^(?:isko|ise|is mail ko|hyala|ha mail|he mail) (?:archive|sambhal ke rakho|sambhalun thev|sambhalun theva)(?: karo| kar do| kar| kara)?$", O),
        }),
        new(VoiceIntentKind.Archive, new[]
        {
            new Regex(@"^(?:आर्काइव्ह करा|आर्काइव्ह कर|आर्काइव करो|आर्काइव कर दो|संभालून ठेव|संभालून ठेवा|संभाल के रखो|इसे आर्काइव करो|इसको आर्काइव करो)$", O),
        }),

        new(VoiceIntentKind.MarkSpam, new[]
        {
            new Regex(@"^(?:mark|flag|report)(?: (?:this|it|that))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?))?(?: as)? (?:spam|junk)$", O),
            new Regex(@"^(?:this|it|that|this (?:e[- ]?mails?|mails?|messages?|msgs?)) is (?:spam|junk)$", O),
            new Regex(@"^(?:move|send|put) (?:this|it|that|this (?:e[- ]?mails?|mails?|messages?|msgs?)) (?:to|into) (?:spam|junk)$", O),
            new Regex(@"^(?:spam|junk) (?:me daalo|me dalo|mein daalo|mein dalo|karo|kar do|mark karo|madhe taak|madhe taka|madhe tak)$", O),
            new Regex(@"^(?:ye|yeh|is|isko|ise|ha|he|hyala)(?: mail)? (?:spam|junk|faltu) (?:hai|aahe|ahe)$", O),
        }),
        new(VoiceIntentKind.MarkSpam, new[]
        {
            new Regex(@"^(?:स्पॅम मध्ये टाक|स्पॅम मध्ये टाका|स्पॅम कर|स्पॅम करा|स्पैम में डालो|स्पैम मार्क करो|स्पैम करो|ये स्पैम है|यह स्पैम है|हा स्पॅम आहे|हे स्पॅम आहे)$", O),
        }),

        new(VoiceIntentKind.MoveTo, new[]
        {
            new Regex(@"^(?:move|put|file|shift|transfer)(?: (?:this|it|that))?(?: (?:e[- ]?mails?|mails?|messages?|msgs?))? (?:to|into|in|under) (?:the )?(?:folder )?(?<e>.+?)(?: folder)?$", O),
            new Regex(@"^(?<e>.+?) (?:folder )?(?:me|mein|madhe|madhye|mdhe) (?:daalo|dalo|daal do|dal do|bhejo|move karo|move kar do|shift karo|taak|taka|tak|halva|halav|halvaa|thev|theva)$", O),
            new Regex(@"^(?:isko|ise|is mail ko|hyala|ha mail|he mail) (?<e>.+?) (?:folder )?(?:me|mein|madhe|madhye) (?:daalo|dalo|bhejo|move karo|taak|taka|halva|halav|thev|theva)$", O),
        }),
        new(VoiceIntentKind.MoveTo, new[]
        {
            new Regex(@"^(?:इसे|इसको|इस मेल को|ह्याला|हा मेल|हे मेल)? ?(?<e>.+?) (?:फोल्डर )?(?:में|मध्ये) (?:डालो|डाल दो|भेजो|मूव करो|टाक|टाका|हलव|हलवा|ठेव|ठेवा)$", O),
        }),

        // SearchSubject, ShowAttachments, ShowImportant: English & Devanagari
        new(VoiceIntentKind.SearchSubject, new[]
        {
            new Regex(@"^(?:search|find|show|look for|look up|get|list)(?: me)?(?: all| any| the| my)?(?: (?:e[- ]?mails?|mails?|messages?|msgs?))? (?:with |whose |having )?(?:subject|title|subject line)(?: is| containing| contains| like| with|:)? (?<e>.+)$", O),
            new Regex(@"^(?:subject|subject line|title)(?: is| containing| contains| like|:)? (?<e>.+)$", O),
            // Localized shape: subject phrase + wale/vale + noun
            new Regex(@"^(?<e>.+?) (?:subject|vishay|vishay wale|vishay wali|vishayache|vishayacha) (?:wale |wali |vale |vali )?(?:e[- ]?mails?|mails?|messages?|msgs?)(?: dhundho| dhoondo| dikhao| dikha do| dakhav| dakhava| search karo| shodh| shodha)?$", O),
            new Regex(@"^(?:subject|vishay) (?<e>.+?) (?:wale|wali|vale|vali|asleli|aslele|asnare) (?:e[- ]?mails?|mails?|messages?|msgs?)(?: dhundho| dhoondo| dikhao| dikha do| dakhav| dakhava| shodh| shodha)?$", O),
        }),
        new(VoiceIntentKind.SearchSubject, new[]
        {
            new Regex(@"^(?:विषय|सब्जेक्ट) (?<e>.+?) (?:वाले|वाली|असलेले|असणारे) (?:मेल|ईमेल|मेसेज)(?: ढूंढो| दिखाओ| शोध| शोधा| दाखव| दाखवा)?$", O),
        }),

        new(VoiceIntentKind.ShowAttachments, new[]
        {
            new Regex(@"^(?:show|find|list|get|open|display)(?: me)?(?: all| any| the| my| only)? ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?) )?(?:with|having|that have|containing) (?:attachments?|files|documents|docs|pdfs?)$", O),
            new Regex(@"^(?:show|find|list|get)(?: me)?(?: all| any| the| my| only)? (?:attachments?|files|documents)$", O),
            new Regex(@"^(?:attachment|attachments|file|files) (?:wale|wali|vale|vali|asleli|aslele|asnare) (?:e[- ]?mails?|mails?|messages?|msgs?)(?: dikhao| dikha do| dakhav| dakhava| batao| dhundho| shodh| shodha)?$", O),
            new Regex(@"^(?:jinme|jisme|jyat|jyamadhe) (?:attachment|file) (?:hai|hain|aahe|ahe|aahet) (?:wo|woh|te|ti)? ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?) )?(?:dikhao|dikha do|dakhav|dakhava)$", O),
        }),
        new(VoiceIntentKind.ShowAttachments, new[]
        {
            new Regex(@"^(?:अटैचमेंट वाले मेल|अटैचमेंट वाले ईमेल|फाइल वाले मेल|अटॅचमेंट असलेले मेल|फाईल असलेले मेल|अटॅचमेंट असणारे मेल)(?: दिखाओ| दाखव| दाखवा| बताओ)?$", O),
        }),

        new(VoiceIntentKind.ShowImportant, new[]
        {
            new Regex(@"^(?:show|find|list|get|open|display)(?: me)?(?: all| any| the| my| only)? (?:important|priority|high priority|urgent|starred|flagged) ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|ones|stuff)?$", O),
            new Regex(@"^(?:what'?s|what is|anything) (?:important|urgent)(?: today| for me)?$", O),
            new Regex(@"^(?:important|zaroori|jaruri|zaruri|mahatvache|mahatvapurna|urgent|priority) ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|wale|wali|vale|vali)?(?: dikhao| dikha do| dakhav| dakhava| batao| list karo)?$", O),
            new Regex(@"^(?:jo|jitne) (?:e[- ]?mails?|mails?|messages?|msgs?) (?:zaroori|jaruri|important|urgent) (?:hai|hain|aahet) (?:wo |woh |te |ti )?(?:dikhao|dikha do|batao|dakhav|dakhava)$", O),
        }),
        new(VoiceIntentKind.ShowImportant, new[]
        {
            new Regex(@"^(?:ज़रूरी मेल|जरूरी मेल|ज़रूरी ईमेल|महत्वपूर्ण मेल|महत्वाचे मेल|महत्त्वाचे मेल|महत्वाचे ईमेल|अर्जंट मेल)(?: दिखाओ| दाखव| दाखवा| बताओ)?$", O),
        }),

        // Calendar, Contacts, Settings, Vault: English & Devanagari
        new(VoiceIntentKind.OpenCalendar, new[]
        {
            new Regex(@"^(?:open|show|go to|goto|switch to|take me to|display|bring up|pull up|check)(?: me)?(?: the| my)? (?:calendar|calender|schedule|agenda|meetings|appointments|events|diary)(?: view| page| please)?$", O),
            new Regex(@"^(?:what'?s|what is|anything|whats) (?:on )?(?:my |the )?(?:calendar|schedule|agenda)(?: today| for today)?$", O),
            new Regex(@"^(?:calendar|calender|schedule|meetings|agenda)$", O),
            new Regex(@"^(?:calendar|calender|dinadarshika|dindarshika|meeting|meetings|schedule|panchang) (?:kholo|khol do|dikhao|dikha do|open karo|ughad|dakhav|dakhava|batao|dakhva)$", O),
            new Regex(@"^(?:mera|meri|maza|mazi|majha|majhi|aaj ka|aaj cha|aaj che) (?:calendar|schedule|meeting|meetings) ?(?:kholo|dikhao|dakhav|batao|sang|saang)?$", O),
        }),
        new(VoiceIntentKind.OpenCalendar, new[]
        {
            new Regex(@"^(?:कैलेंडर|कॅलेंडर|दिनदर्शिका|मीटिंग|मीटिंग्स|शेड्यूल|कार्यक्रम) (?:खोलो|खोल दो|दिखाओ|दिखा दो|उघड|उघडा|दाखव|दाखवा|बताओ)$", O),
        }),

        new(VoiceIntentKind.OpenContacts, new[]
        {
            new Regex(@"^(?:open|show|go to|goto|switch to|take me to|display|bring up|pull up)(?: me)?(?: the| my)? (?:contacts|contact list|address book|people|directory)(?: view| page| please)?$", O),
            new Regex(@"^(?:contacts|contact list|address book|people)$", O),
            new Regex(@"^(?:contacts|contact|sampark|sampark suchi|log|loag|address book|phonebook) (?:kholo|khol do|dikhao|dikha do|open karo|ughad|dakhav|dakhava|batao)$", O),
            new Regex(@"^(?:mere|mera|maze|majhe|maza) (?:contacts|contact list|sampark) ?(?:kholo|dikhao|dakhav)?$", O),
        }),
        new(VoiceIntentKind.OpenContacts, new[]
        {
            new Regex(@"^(?:संपर्क|संपर्क सूची|कॉन्टॅक्ट्स|कॉन्टैक्ट्स|कॉन्टैक्ट|लोग|पत्ता पुस्तिका) (?:खोलो|खोल दो|दिखाओ|दिखा दो|उघड|उघडा|दाखव|दाखवा)$", O),
        }),

        new(VoiceIntentKind.OpenSettings, new[]
        {
            new Regex(@"^(?:open|show|go to|goto|switch to|take me to|display|bring up|pull up)(?: me)?(?: the| my)? (?:settings|setting|preferences|options|configuration|config)(?: view| page| please)?$", O),
            new Regex(@"^(?:settings|setting|preferences|options)$", O),
            new Regex(@"^(?:settings|setting|preferences|options|vyavastha|sthapana) (?:kholo|khol do|dikhao|dikha do|open karo|ughad|ughada|dakhav|dakhava|me jao|mein jao|madhe ja)$", O),
        }),
        new(VoiceIntentKind.OpenSettings, new[]
        {
            new Regex(@"^(?:सेटिंग्स|सेटिंग|सेटिंग्ज|सेटिंग्स्|प्राधान्ये|पर्याय|विकल्प) (?:खोलो|खोल दो|दिखाओ|दिखा दो|उघड|उघडा|दाखव|दाखवा|में जाओ|मध्ये जा)$", O),
        }),

        new(VoiceIntentKind.OpenVault, new[]
        {
            new Regex(@"^(?:open|show|go to|goto|switch to|take me to|display|bring up|pull up)(?: me)?(?: the| my)? (?:vault|records|records vault|filing|filed (?:mail|emails|records)|archive vault)(?: view| page| please)?$", O),
            new Regex(@"^(?:vault|records|the vault)$", O),
            new Regex(@"^(?:vault|records|tijori|record) (?:kholo|khol do|dikhao|dikha do|open karo|ughad|ughada|dakhav|dakhava)$", O),
        }),
        new(VoiceIntentKind.OpenVault, new[]
        {
            new Regex(@"^(?:व्हॉल्ट|वॉल्ट|तिजोरी|रेकॉर्ड्स|रेकॉर्ड|फाइल किए हुए मेल|फाईल केलेले मेल) (?:खोलो|खोल दो|दिखाओ|दिखा दो|उघड|उघडा|दाखव|दाखवा)$", O),
        }),

        // Refresh: English & Devanagari
        new(VoiceIntentKind.Refresh, new[]
        {
            new Regex(@"^(?:refresh|reload|sync|synchronise|synchronize|update|check for new mail|check mail|check for new (?:e[- ]?mails?|mails?|messages?|msgs?)|fetch new (?:e[- ]?mails?|mails?|messages?|msgs?)|get new (?:e[- ]?mails?|mails?|messages?|msgs?)|any new mail|refresh the (?:inbox|list))(?: now| please)?$", O),
            new Regex(@"^(?:refresh|reload|sync|update) (?:the |my )?(?:inbox|mailbox|list|(?:e[- ]?mails?|mails?|messages?|msgs?))$", O),
            new Regex(@"^(?:refresh|reload|sync|update|naye mail) (?:karo|kar do|kar|kara|check karo|lao|laao|aan|aana|dekho|dekha)$", O),
            new Regex(@"^(?:naya|naye|nayi|navin|nave|kahi navin) (?:mail|mails|email|emails) (?:aaya|aaye|aayi|aya|aye|ala|ale|aale|aali|ali) ?(?:kya|ka|kay)?(?: (?:check|dekho|dekha|pahaa|paha|bagh|bagha)(?: karo| kar| kara)?)?$", O),
        }),
        new(VoiceIntentKind.Refresh, new[]
        {
            new Regex(@"^(?:रिफ्रेश करो|रिफ्रेश कर दो|रिफ्रेश कर|रिफ्रेश करा|सिंक करो|सिंक कर|सिंक करा|नए मेल लाओ|नवीन मेल आण|नवीन मेल आणा|नवीन मेल बघ|नवीन मेल बघा|नया मेल देखो|नए मेल चेक करो|नवीन मेल चेक कर)$", O),
        }),

        // NextPage / PreviousPage: English & Devanagari
        new(VoiceIntentKind.NextPage, new[]
        {
            new Regex(@"^(?:next page|show more|load more|more (?:e[- ]?mails?|mails?|messages?|msgs?)|older (?:e[- ]?mails?|mails?|messages?|msgs?)|show older|older|next set|see more|scroll down|page down|more)$", O),
            new Regex(@"^(?:aur|aur bhi|aur dikhao|aur (?:e[- ]?mails?|mails?|messages?|msgs?)|purane (?:e[- ]?mails?|mails?|messages?|msgs?)|purane|aagla page|agla page|agla panna|pudhche page|pudhcha page|pudhche pan|ankhi|ajun|ajun dakhav|adhik|aur batao)(?: dikhao| dikha do| dakhav| dakhava| kholo| lao)?$", O),
        }),
        new(VoiceIntentKind.NextPage, new[]
        {
            new Regex(@"^(?:अगला पेज|अगला पन्ना|और दिखाओ|और मेल|पुराने मेल|पुराने मेल दिखाओ|पुढचे पेज|पुढचे पान|आणखी दाखव|अजून दाखव|अजून मेल दाखव|जुने मेल दाखव|अधिक दाखव)$", O),
        }),
        new(VoiceIntentKind.PreviousPage, new[]
        {
            new Regex(@"^(?:previous page|page up|newer (?:e[- ]?mails?|mails?|messages?|msgs?)|show newer|newer|back a page|go back a page|first page|top|scroll up|back to the top|latest (?:e[- ]?mails?|mails?|messages?|msgs?))$", O),
            new Regex(@"^(?:pichla page|pichhla page|pichla panna|magcha page|maagcha page|magche pan|naye wale|naye|navin|pahila page|pehla page|upar|var|varti)(?: dikhao| dikha do| dakhav| dakhava| jao| ja| chala)?$", O),
        }),
        new(VoiceIntentKind.PreviousPage, new[]
        {
            new Regex(@"^(?:पिछला पेज|पिछला पन्ना|नए मेल|नए वाले|ऊपर|ऊपर जाओ|पहला पेज|मागचे पेज|मागचे पान|नवीन मेल दाखव|वर|वर जा|पहिले पान|पहिलं पान)$", O),
        }),

        // Localized open-by-sender shapes that reuse OpenEmail.
        new(VoiceIntentKind.OpenEmail, new[]
        {
            new Regex(@"^(?<e>.+?) ?(?:चा|ची|चे|का|की|कडून|कडचा|कडचे|वाला|वाली|बद्दलचा|बद्दल|विषयी) (?:मेल|ईमेल|मेसेज|संदेश) (?:खोलो|खोल दो|खोल|पढ़ो|पढो|पढ़ के सुनाओ|सुनाओ|उघड|उघडा|वाच|वाचा|वाचून दाखव)$", O),
        }),

        // OpenFolder, SearchFromSender, ComposeTo and friends: English & Devanagari
        new(VoiceIntentKind.OpenFolder, new[]
        {
            new Regex(@"^(?:open|go to|goto|switch to|take me to|jump to|bring up|pull up)(?: the| my)? (?<e>.+?)(?: folder| items| mails?| emails?| messages?| view| page| please)?$", O),
            new Regex(@"^(?:show|display|see)(?: me)?(?: the| my)? (?<e>.+?) (?:folder|items)$", O),
            new Regex(@"^(?<e>.+?) (?:folder )?(?:kholo|khol do|khol|dikhao|dikha do|dikha|open karo|open kar|me jao|mein jao|pe jao|par jao|madhe ja|madhye ja|ughad|ughada|dakhav|dakhava|dakhva|batao|chala|chalo)$", O),
            new Regex(@"^(?<e>\S+(?: \S+)?) (?:फोल्डर )?(?:खोलो|खोल दो|खोल|दिखाओ|दिखा दो|दिखा|में जाओ|मध्ये जा|उघड|उघडा|दाखव|दाखवा|बताओ|चला|चलो)$", O),
            new Regex(@"^(?<e>sent|sent items|drafts|trash|spam|junk|starred|important|bin|deleted items|bheje hue|masude|kachra|faltu|tara|zaroori|jaruri|mahatvache|pathavlele|pathvlele|भेजे हुए|पाठवलेले|मसुदे|ड्राफ्ट|कचरा|कचरापेटी|स्पॅम|स्पैम|जंक|तारांकित|ज़रूरी|जरूरी|महत्वाचे|महत्त्वाचे)$", O),
        }),
        new(VoiceIntentKind.SearchFromSender, new[]
        {
            new Regex(@"^(?<e>.+?) ?(?:के|की|का|चे|ची|चा|कडून|कडचे|कडचा|से आए|से आया|से आई|ने भेजे|ने भेजा|ने पाठवलेले|ने पाठवलेला) (?:सारे |सब |सभी |सगळे |सर्व )?(?:मेल|ईमेल|मेसेज|संदेश)(?: ढूंढो| ढूँढो| दिखाओ| दिखा दो| सर्च करो| शोध| शोधा| दाखव| दाखवा| खोलो| उघड)?$", O),
            new Regex(@"^(?<e>.+?) (?:ने )?(?:क्या|कुछ|काय|काही) (?:भेजा|भेजी|भेजे|पाठवले|पाठवला|पाठवली|लिखा|लिहिले) (?:है|हैं|था|आहे|आहेत)?(?: क्या| का| काय| दिखाओ| बताओ| दाखव)?$", O),
        }),
        new(VoiceIntentKind.ComposeTo, new[]
        {
            new Regex(@"^(?<e>.+?) ?(?:को|ला|साठी|के लिए) (?:एक |नया |नई |नवीन )?(?:मेल|ईमेल|मेसेज|संदेश) (?:लिखो|लिख दो|लिखना है|भेजो|भेज दो|भेजना है|लिही|लिहा|लिहायचा आहे|पाठव|पाठवा|पाठवायचा आहे|तयार करो|तयार कर|बनाओ)$", O),
            new Regex(@"^(?:नया|नई|नवीन|एक) (?:मेल|ईमेल) (?:लिखो|लिखना है|लिही|लिहा|बनाओ|तयार कर) (?<e>.+?) (?:को|ला|के लिए|साठी|के नाम)$", O),
        }),
        new(VoiceIntentKind.ComposeAndDictate, new[]
        {
            new Regex(@"^(?<e>.+?) ?(?:को|ला) (?:मेल|ईमेल) (?:बोलके|बोल के|बोलकर|बोलून) (?:लिखो|लिख दो|लिखना है|लिही|लिहा)$", O),
        }),

        new(VoiceIntentKind.SearchKeyword, new[]
        {
            new Regex(@"^(?:search|find|look for|look up|locate|show me|get me|dig up|pull up)(?: all| any| the| my)?(?: (?:e[- ]?mails?|mails?|messages?|msgs?))? (?:for |about |on |mentioning |containing |regarding |related to |with the word |with the words )?(?<e>.+)$", O),
            new Regex(@"^(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|anything|everything) (?:about|on|mentioning|containing|regarding|related to|with the word|with the words) (?<e>.+)$", O),
            new Regex(@"^(?<e>.+?) (?:ke bare me|ke bare mein|ke baare me|ke baare mein|se related|se judi|se jude|badal|baddal|sambandhit|vishayi|baabat|babat) ?(?:(?:e[- ]?mails?|mails?|messages?|msgs?)|kuch|sab)? ?(?:dhundho|dhoondo|dikhao|dikha do|search karo|shodh|shodha|dakhav|dakhava)$", O),
            new Regex(@"^(?<e>.+?) (?:dhundho|dhoondo|search karo|shodh|shodha|shodhun kadh|shodhun kadha)$", O),
        }),
        new(VoiceIntentKind.SearchKeyword, new[]
        {
            new Regex(@"^(?<e>.+?) (?:के बारे में|से जुड़े|से संबंधित|बद्दल|संबंधित|विषयी|बाबत) ?(?:मेल|ईमेल|कुछ|सब)? ?(?:ढूंढो|ढूँढो|दिखाओ|सर्च करो|शोध|शोधा|दाखव|दाखवा)$", O),
            new Regex(@"^(?<e>.+?) (?:ढूंढो|ढूँढो|सर्च करो|शोध|शोधा|शोधून काढ|शोधून काढा)$", O),
        }),

        new(VoiceIntentKind.Delete, new[]
        {
            new Regex(@"^delete (?:this |the |that )?(?:e[- ]?mails?|mails?|messages?|msgs?)$", O),
            new Regex(@"^(?:is|ye|yeh|this) (?:e[- ]?mails?|mails?|messages?|msgs?)(?: ko)? delete (?:karo|kar do)$", O),
            new Regex(@"^(?:e[- ]?mails?|mails?|messages?|msgs?) delete (?:karo|kar do)$", O),
            new Regex(@"^delete (?:karo|kar do)$", O),
        }),
    ];

    /// <summary>
    /// Lists every kind that Rules can produce except Cancel, in its own order rather than table
    /// order. Parse never reads it.
    /// </summary>
    public static readonly IReadOnlyList<VoiceIntentKind> FallbackIntents =
    [
        VoiceIntentKind.OpenInbox,
        VoiceIntentKind.ShowUnread,
        VoiceIntentKind.ReadLatest,
        VoiceIntentKind.SearchFromSender,
        VoiceIntentKind.ComposeTo,
        VoiceIntentKind.Reply,
        VoiceIntentKind.MarkRead,
        VoiceIntentKind.MarkUnread,
        VoiceIntentKind.Briefing,
        VoiceIntentKind.Help,
        VoiceIntentKind.Dictate,
        VoiceIntentKind.ComposeAndDictate,
        VoiceIntentKind.OpenFolder,
        VoiceIntentKind.OpenCalendar,
        VoiceIntentKind.OpenContacts,
        VoiceIntentKind.OpenSettings,
        VoiceIntentKind.OpenVault,
        VoiceIntentKind.Refresh,
        VoiceIntentKind.NextEmail,
        VoiceIntentKind.PreviousEmail,
        VoiceIntentKind.ReadThis,
        VoiceIntentKind.Summarize,
        VoiceIntentKind.CloseEmail,
        VoiceIntentKind.ReplyAll,
        VoiceIntentKind.Forward,
        VoiceIntentKind.Archive,
        VoiceIntentKind.MarkSpam,
        VoiceIntentKind.MoveTo,
        VoiceIntentKind.SearchSubject,
        VoiceIntentKind.SearchKeyword,
        VoiceIntentKind.ShowAttachments,
        VoiceIntentKind.ShowImportant,
        VoiceIntentKind.NextPage,
        VoiceIntentKind.PreviousPage,
        VoiceIntentKind.ReplyAndDictate,
        VoiceIntentKind.OpenEmail,
        VoiceIntentKind.Delete,
    ];

    /// <summary>
    /// Each kind here comes only from regexes that define the e group, and Parse skips any match
    /// whose entity cleans to nothing. So a Parse result of one of these kinds always carries a
    /// non-empty entity. Forward, the one kind in EntityOptional, has regexes both with and without
    /// e. For every other kind no regex defines e, so its entity is always null.
    /// </summary>
    public static readonly IReadOnlySet<VoiceIntentKind> EntityRequired = new HashSet<VoiceIntentKind>
    {
        VoiceIntentKind.SearchFromSender,
        VoiceIntentKind.ComposeTo,
        VoiceIntentKind.ComposeAndDictate,
        VoiceIntentKind.OpenFolder,
        VoiceIntentKind.MoveTo,
        VoiceIntentKind.SearchSubject,
        VoiceIntentKind.SearchKeyword,
        VoiceIntentKind.OpenEmail,
    };

    /// <summary>Intents whose entity may be absent.</summary>
    public static readonly IReadOnlySet<VoiceIntentKind> EntityOptional = new HashSet<VoiceIntentKind>
    {
        VoiceIntentKind.Forward,
    };
}
