/*
 * Classifies one dictation transcript as plain text, a command, or text followed by a stop.
 * Matching runs on a normalized copy, which is lowercased, has punctuation turned into spaces and
 * has whitespace collapsed. Text that is inserted or used as a subject is taken from the trimmed
 * raw transcript, so its casing and punctuation survive. A command counts only when the
 * assistant's name opens the segment, optionally after a greeting, or when the name and a stop
 * phrase close it. IsConfirmation uses the same normalization and address stripping to judge a
 * yes/no reply.
 */
using System.Text.RegularExpressions;

namespace AlveNix.Core.Voice;

public sealed record DictationControl(DictationControlKind Kind, string Text);

public static class DictationGrammar
{
    /// <summary>
    /// CultureInvariant keeps case-insensitive matching independent of the machine's culture.
    /// </summary>
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// Devanagari spellings of the assistant's name, shared by the address, trailing-stop and
    /// name-search patterns.
    /// </summary>
    public const string AssistantNameDevanagari = "(?:अस्त्रा|आस्त्रा|अष्ट्रा|अस्त्र|आस्ट्रा|अस्ट्रा|एस्ट्रा)";

    /// <summary>
    /// Matches an optional greeting, the name and an optional honorific. Everything after them is
    /// captured in the group "rest", which may be empty.
    /// </summary>
    private static readonly Regex Addressed = new(
        @"^(?:(?:hey|ok|okay|oye|arre|are|हे|ए|अरे|ओ)\s+)?(?:(?:astra|aastra|ashtra|ashta|astraa|asthra)|" + AssistantNameDevanagari + @")(?:\s*(?:ji|जी))?\s*[,.!:-]*\s*(?<rest>.*)$",
        O);

    /// <summary>
    /// A stop phrase optionally followed by any number of qualifier words, each separated by one
    /// space. Single spaces are enough because normalization collapses whitespace.
    /// </summary>
    private const string StopWords = @"(?:stop|ruko|ruk|bas|bas karo|done|finish|finished|end|that'?s all|thats all|khatam|khatam karo|thamba|thamb|band karo|band kar|थांब|थांबा|थांबव|बस|बस कर|बस करा|रुको|रुक|बंद करो|बंद कर|खतम|खत्म|झालं|झाले|पुरे)(?: (?:dictation|dictating|typing|listening|likhna|likhne ka|now|please|डिक्टेशन|लिहिणं|लिखना|आता|अभी))*";

    /// <summary>
    /// Requires some non-space body before the name, then a stop phrase that ends the segment. This
    /// lets "some text, name, stop" keep the text and still end dictation.
    /// </summary>
    private static readonly Regex TrailingStop = new(
        @"^(?<body>.*\S)\s+(?:(?:hey|ok|okay|हे|ए|अरे)\s+)?(?:(?:astra|aastra|ashtra|ashta|astraa|asthra)|" + AssistantNameDevanagari + @")(?:\s*(?:ji|जी))?\s+" + StopWords + @"$",
        O);

    /// <summary>
    /// RightToLeft finds the last occurrence of the name in the raw text, so the cut removes only
    /// the closing name and stop words, not an earlier mention.
    /// </summary>
    private static readonly Regex NameInOriginal = new(
        @"(?:\b(?:hey|ok|okay)\s+)?(?:\b(?:astra|aastra|ashtra|ashta|astraa|asthra)\b|" + AssistantNameDevanagari + ")",
        O | RegexOptions.RightToLeft);

    /// <summary>
    /// Tried in this order and the first match wins. Each pattern is anchored to the whole of
    /// "rest", so extra words turn a command back into text.
    /// </summary>
    private static readonly (DictationControlKind Kind, Regex Pattern)[] Controls =
    {
        (DictationControlKind.Stop, new Regex(@"^" + StopWords + "$", O)),

        (DictationControlKind.Professional, new Regex(
            @"^(?:make (?:it|this|that) (?:professional|formal|polite)|make it more professional|be professional|professional (?:banao|karo|kar do|bana do)|formal (?:banao|karo|kar do|bana do)|rewrite (?:it |this )?professionally|tone (?:theek|thik) karo)$",
            O)),

        (DictationControlKind.Purify, new Regex(
            @"^(?:purify|purify (?:it|this|that)|purify karo"
            + @"|clean(?: it| this| that)? up|clean up|polish(?: it| this| that)?|polish karo"
            + @"|refine(?: it| this| that)?|refine karo|fix(?: it| this| that| the grammar| grammar)?"
            + @"|correct(?: it| this| that| the grammar)?|improve(?: it| this| that)?|tidy(?: it| this)? up"
            + @"|saaf karo|saaf kar do|theek karo|thik karo|theek kar do|thik kar do|sudhaar do|sudhar do|sudharo|sudhaar karo|sundar karo|sundar banao|shuddh karo|nit kar|nit karo|neat karo|grammar theek karo|grammar thik karo"
            + @"|शुद्ध कर|शुद्ध करा|नीट कर|नीट करा|सुधार|सुधारा|सुधार कर|व्याकरण सुधार|साफ करो|साफ़ करो|ठीक करो|ठीक कर|सुधारो|सुधार दो|शुद्ध करो|व्याकरण ठीक करो)$", O)),

        (DictationControlKind.ReadBack, new Regex(
            @"^(?:read(?: it| this| that)?(?: back| out| aloud| out loud)?|read back|play(?: it)? back|padho|padh ke sunao|padhkar sunao|sunao|isko padho|ise padho|wapas padho|phir se padho"
            + @"|vach|vacha|vachun dakhav|vachun dakhava|parat vach"
            + @"|वाच|वाचा|वाचून दाखव|वाचून दाखवा|परत वाच|पुन्हा वाच"
            + @"|ऐकव|पढ़ो|पढो|पढ़ के सुनाओ|सुनाओ|इसे पढ़ो|फिर से पढ़ो|वापस पढ़ो)$", O)),

        (DictationControlKind.Undo, new Regex(
            @"^(?:undo|undo (?:that|it|last)|remove (?:that|last|the last one|last line|last sentence)|delete (?:that|last|the last one|last line|last sentence)|scratch that|take that back|cancel that|wapas|wapas lo|wapas karo|hatao|hata do|mita do|mitao|pichla hatao|pichhla hatao|last wala hatao|aakhri hatao"
            + @"|magil kadh|magcha kadh|te kadh"
            + @"|मागचं काढ|मागचे काढ|मागचा काढ|ते काढ|पूर्ववत|पूर्ववत कर|रद्द कर|शेवटचं काढ"
            + @"|वापस|वापस लो|वापस करो|हटाओ|हटा दो|मिटा दो|पिछला हटाओ|आखिरी हटाओ)$", O)),

        (DictationControlKind.NewParagraph, new Regex(
            @"^(?:new line|newline|new para|new paragraph|next line|next para|next paragraph|line break|paragraph|paragraph break|nayi line|nai line|agli line|naya paragraph|naya para|line todo|navin oal|navi oal|pudhchi oal|pudhchya olit"
            + @"|नवीन ओळ|नवी ओळ|पुढची ओळ|नवीन परिच्छेद|नवा परिच्छेद"
            + @"|नई लाइन|नई लाईन|अगली लाइन|नया पैराग्राफ|नया पैरा|लाइन तोड़ो)$", O)),

        (DictationControlKind.Send, new Regex(
            @"^(?:send|send it|send this|send that|send now|send the (?:mail|email|message)|send (?:mail|email|message)|bhejo|bhej do|bhej de|send karo|send kar do|mail bhejo|mail bhej do|email bhejo|pathav|pathva|mail pathav|mail pathva"
            + @"|पाठव|पाठवा|मेल पाठव|मेल पाठवा|ईमेल पाठव|सेंड कर|सेंड करा"
            + @"|भेजो|भेज दो|मेल भेजो|ईमेल भेजो|सेंड करो|सेंड कर दो)$", O)),
    };

    /// <summary>
    /// Longer leads are listed before their prefixes, such as "subject line is" before "subject".
    /// That way the lead consumes as much as possible and the title starts after it.
    /// </summary>
    private const string SubjectLead = @"(?:subject line is|subject line|subject is|set (?:the )?subject(?: to| as)?|the subject is|subject rakho|subject likho|subject daalo|subject dalo|subject kar do|subject|title is|title|vishay hai|vishay rakho|vishay liha|vishay thev|vishay|विषय आहे|विषय ठेव|विषय ठेवा|विषय लिहा|विषय लिही|विषय रखो|विषय लिखो|विषय है|सब्जेक्ट|विषय)";

    /// <summary>
    /// The lead must be followed by whitespace and at least one character of title.
    /// </summary>
    private static readonly Regex SubjectPattern = new(
        @"^" + SubjectLead + @"\s*[:\-]?\s+(?<t>.+)$",
        O);

    /// <summary>
    /// The same lead without a start anchor, run on the raw transcript to recover the title with
    /// its original casing and punctuation.
    /// </summary>
    private static readonly Regex SubjectInOriginal = new(
        @"\b" + SubjectLead + @"\s*[:\-]?\s+(?<t>.+)$",
        O);

    /// <summary>
    /// An optional trailing word may follow after spaces or commas, for example "yes send".
    /// "haa+n?" accepts drawn-out forms such as "haaa" and "haaan".
    /// </summary>
    private static readonly Regex Confirmation = new(
        @"^(?:yes|yeah|yep|yup|yes please|yes send|yes send it|sure|ok|okay|okay send|ok send|confirm|confirmed|correct|go ahead|do it|send|send it|please send"
        + @"|haan|haa+n?|ha|han|haan bhejo|haan bhej do|haan send karo|ho|hoy|ho na|bhejo|bhej do|kar do|send karo|theek hai|thik hai|thik aahe|chalega|barobar|pathav|pathva"
        + @"|हो|होय|हो ना|पाठव|पाठवा|ठीक आहे|बरोबर|चालेल|हाँ|हा|हां|हाँ भेजो|भेजो|भेज दो|ठीक है|कर दो|सेंड करो)(?:[ ,]+(?:send|send it|please|bhejo|bhej do|kar do|pathav|pathva|पाठव|पाठवा|भेजो|भेज दो|कर दो|करा|कर))?$",
        O);

    public static DictationControl Parse(string? segment)
    {
        // Empty or whitespace input becomes empty text, which the controller does not append.
        string raw = (segment ?? string.Empty).Trim();
        if (raw.Length == 0)
            return new DictationControl(DictationControlKind.Text, string.Empty);

        string folded = NormalizeForMatch(raw);

        var address = Addressed.Match(folded);
        // Unaddressed speech is plain text unless it ends with the name and a stop phrase.
        if (!address.Success)
        {
            if (TrailingStop.IsMatch(folded))
            {
                var m = NameInOriginal.Match(raw);
                // If the name cannot be found in the raw text, the whole raw segment is kept.
                // Separator characters left before the name are trimmed off.
                string body = (m.Success ? raw[..m.Index] : raw).TrimEnd(' ', ',', '-', ':');
                return new DictationControl(DictationControlKind.TextThenStop, body);
            }
            return new DictationControl(DictationControlKind.Text, raw);
        }

        var rest = address.Groups["rest"].Value.Trim();
        // The name said alone yields empty text.
        if (rest.Length == 0)
            return new DictationControl(DictationControlKind.Text, string.Empty);

        // Subject is checked before the command table, so "subject send report" sets the subject
        // to "send report" rather than sending.
        var sub = SubjectPattern.Match(rest);
        if (sub.Success)
        {
            var o = SubjectInOriginal.Match(raw);
            // Trailing '.', '।', ',' and '!' are stripped from the title.
            string title = (o.Success ? o.Groups["t"].Value : sub.Groups["t"].Value)
                .Trim().TrimEnd('.', '।', ',', '!');
            return new DictationControl(DictationControlKind.Subject, title);
        }

        // For commands the Text is the normalized "rest". The controller only reads Text for
        // subjects and text kinds.
        foreach (var (kind, pattern) in Controls)
            if (pattern.IsMatch(rest))
                return new DictationControl(kind, rest);

        // An addressed segment that is not recognized is kept whole, name included, as dictated
        // text.
        return new DictationControl(DictationControlKind.Text, raw);
    }

    public static bool IsConfirmation(string? transcript)
    {
        string folded = NormalizeForMatch(transcript ?? string.Empty);
        var address = Addressed.Match(folded);
        if (address.Success)
            folded = address.Groups["rest"].Value.Trim();
        // A reply that is empty after normalization and address stripping is never a confirmation.
        return folded.Length > 0 && Confirmation.IsMatch(folded);
    }

    /// <summary>
    /// Keeps letters, digits, apostrophes and combining marks, so Devanagari vowel signs survive.
    /// Every other character becomes a space. For example, "Send it!" becomes "send it".
    /// </summary>
    public static string NormalizeForMatch(string s)
    {
        var folded = new string(s.Select(c =>
            char.IsLetterOrDigit(c) || c == '\'' || IsMark(c) ? char.ToLowerInvariant(c) : ' ').ToArray());
        return Regex.Replace(folded, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Covers both non-spacing and spacing combining marks, which char.IsLetterOrDigit rejects.
    /// </summary>
    private static bool IsMark(char c)
    {
        var u = char.GetUnicodeCategory(c);
        return u is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark;
    }
}
