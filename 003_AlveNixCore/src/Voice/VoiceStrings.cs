/*
 * Maps fixed identifiers to spoken and status phrases in English, Hindi and Marathi, and picks the
 * variant for a requested or resolved language. Callers ask for a key, and the language is
 * normalized before one of the three tuple slots is chosen, with English as the fallback. The
 * Format methods then fill positional placeholders using the invariant culture. A lazily built set
 * of every placeholder-free phrase lets other code recognise the assistant's own prompts, such as
 * when a transcript echoes something just spoken. No code here changes the table after it is
 * initialized, so all of these lookups see the same fixed data.
 */
using System.Globalization;

namespace AlveNix.Core.Voice;

/// <summary>
/// Static lookup only: there is no instance state, and every member reads the one shared table, so
/// results depend only on the key, the language and the format arguments.
/// </summary>
public static class VoiceStrings
{
    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive: "inboxopened" does not find
    /// "InboxOpened". Each value holds the English, Hindi and Marathi text in that order.
    /// Placeholders are positional and may appear in a different order per language. For
    /// SearchResults with 3 and "invoice", English gives "3 results for invoice." while Hindi puts
    /// {1} first. Fragments such as About and At keep their surrounding spaces, and callers get
    /// them verbatim.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Hi, string Mr)> Table = new(StringComparer.Ordinal)
    {
        // engine
        ["Executing"] = ("Executing…", "कर रही हूँ…", "करत आहे…"),
        ["DidntGetThat"] = ("Sorry, I didn't get that.", "माफ़ कीजिए, मैं समझ नहीं पाई।", "माफ करा, मला समजलं नाही."),
        ["HeardNothing"] = ("I didn't hear anything.", "मुझे कुछ सुनाई नहीं दिया।", "मला काही ऐकू आलं नाही."),
        ["Cancelled"] = ("Cancelled.", "रद्द किया।", "रद्द केलं."),
        ["NoAccount"] = ("No account is active.", "कोई खाता सक्रिय नहीं है।", "कोणतंही खातं सक्रिय नाही."),

        // inbox
        ["InboxOpened"] = ("Inbox opened.", "इनबॉक्स खोल दिया।", "इनबॉक्स उघडला."),
        ["SelectEmailToReply"] = ("Select an email to reply to first.", "पहले वह ईमेल चुनिए जिसका जवाब देना है।", "आधी ज्या ईमेलला उत्तर द्यायचं आहे तो निवडा."),
        ["ReplyOpened"] = ("Reply opened.", "जवाब खोल दिया।", "उत्तर उघडलं."),
        ["SelectEmailFirst"] = ("Select an email first.", "पहले एक ईमेल चुनिए।", "आधी एक ईमेल निवडा."),
        ["MarkedRead"] = ("Marked as read.", "पढ़ा हुआ चिह्नित किया।", "वाचलेलं म्हणून खूण केली."),
        ["MarkedUnread"] = ("Marked as unread.", "अपठित चिह्नित किया।", "न वाचलेलं म्हणून खूण केली."),

        // dictation
        ["NoComposerStatus"] = ("Open a new email first, or say \"compose mail to <name> and dictate\".",
            "पहले नया ईमेल खोलिए, या कहिए \"<नाम> को मेल लिखो और डिक्टेट करो\"।",
            "आधी नवीन ईमेल उघडा, किंवा म्हणा \"<नाव> ला मेल लिहा आणि डिक्टेट करा\"."),
        ["NoComposerSpoken"] = ("There's no email open. Say compose mail to someone and dictate.",
            "कोई ईमेल खुला नहीं है। कहिए, किसी को मेल लिखो और डिक्टेट करो।",
            "कोणताही ईमेल उघडलेला नाही. म्हणा, कोणाला तरी मेल लिहा आणि डिक्टेट करा."),

        // briefing
        ["BriefingUnavailable"] = ("The daily briefing isn't available here.", "दैनिक ब्रीफ़िंग यहाँ उपलब्ध नहीं है।", "दैनिक ब्रीफिंग इथे उपलब्ध नाही."),
        ["HeresYourBriefing"] = ("Here's your briefing.", "यह रही आपकी ब्रीफ़िंग।", "ही तुमची ब्रीफिंग."),
        ["ThatDidntWork"] = ("That didn't work — please try again.", "यह काम नहीं किया — कृपया फिर कोशिश करें।", "ते जमलं नाही — कृपया पुन्हा प्रयत्न करा."),

        // local reads
        ["NoEmailsHere"] = ("There are no emails here.", "यहाँ कोई ईमेल नहीं है।", "इथे कोणतेही ईमेल नाहीत."),
        ["OpenedLatest"] = ("Opened the latest email.", "सबसे नया ईमेल खोल दिया।", "सर्वात नवीन ईमेल उघडला."),
        ["OpenedEmailFrom"] = ("Opened the email from {0}.", "{0} का ईमेल खोल दिया।", "{0} कडून आलेला ईमेल उघडला."),
        ["OnlyNEmails"] = ("There are only {0} emails in this list.", "इस सूची में सिर्फ़ {0} ईमेल हैं।", "या यादीत फक्त {0} ईमेल आहेत."),
        ["NoEmailMatching"] = ("I could not find an email from or about {0} in this list.",
            "इस सूची में {0} से या {0} के बारे में कोई ईमेल नहीं मिला।",
            "या यादीत {0} कडून किंवा {0} बद्दल कोणताही ईमेल सापडला नाही."),

        ["ComposerOpened"] = ("Composer opened.", "नया ईमेल खोल दिया।", "नवीन ईमेल उघडला."),
        ["NoContactFor"] = ("No contact found for \"{0}\".", "\"{0}\" के लिए कोई संपर्क नहीं मिला।", "\"{0}\" साठी कोणताही संपर्क सापडला नाही."),

        ["DictationUnavailable"] = ("Dictation isn't available in this build.", "इस बिल्ड में डिक्टेशन उपलब्ध नहीं है।", "या बिल्डमध्ये डिक्टेशन उपलब्ध नाही."),
        ["DictatingStatus"] = ("Dictating — say \"Astra stop\" to finish.", "डिक्टेशन चालू — ख़त्म करने के लिए कहिए \"अस्त्रा रुको\"।", "डिक्टेशन सुरू — संपवण्यासाठी म्हणा \"अस्त्रा थांब\"."),

        ["UnderstoodAs"] = ("Understood as: {0}", "समझा: {0}", "समजलं: {0}"),
        ["EmailFromSubject"] = ("Email from {0}. Subject: {1}.", "{0} का ईमेल। विषय: {1}।", "{0} कडून ईमेल. विषय: {1}."),
        ["FolderOpened"] = ("Opened {0}.", "{0} खोल दिया।", "{0} उघडलं."),
        ["NoSuchFolder"] = ("I couldn't find a folder called \"{0}\".", "\"{0}\" नाम का कोई फ़ोल्डर नहीं मिला।", "\"{0}\" नावाचं फोल्डर सापडलं नाही."),
        ["WhichFolder"] = ("Which folder did you mean?", "आपका मतलब कौन सा फ़ोल्डर था?", "तुम्हाला कोणतं फोल्डर म्हणायचं होतं?"),

        ["CalendarOpened"] = ("Calendar opened.", "कैलेंडर खोल दिया।", "कॅलेंडर उघडलं."),
        ["ContactsOpened"] = ("Contacts opened.", "संपर्क खोल दिए।", "संपर्क उघडले."),
        ["SettingsOpened"] = ("Settings opened.", "सेटिंग्स खोल दीं।", "सेटिंग्ज उघडल्या."),
        ["VaultOpened"] = ("Vault opened.", "वॉल्ट खोल दिया।", "व्हॉल्ट उघडलं."),

        ["Refreshing"] = ("Checking for new mail…", "नए मेल देख रही हूँ…", "नवीन मेल बघत आहे…"),
        ["NextOpened"] = ("Next email.", "अगला ईमेल।", "पुढचा ईमेल."),
        ["PreviousOpened"] = ("Previous email.", "पिछला ईमेल।", "मागचा ईमेल."),
        ["NothingOpen"] = ("No email is open.", "कोई ईमेल खुला नहीं है।", "कोणताही ईमेल उघडलेला नाही."),
        ["Summarizing"] = ("Summarising…", "सारांश बना रही हूँ…", "सारांश तयार करत आहे…"),
        ["SummaryFailed"] = ("I couldn't summarise that just now.", "अभी मैं इसका सारांश नहीं बना पाई।", "आत्ता मला सारांश तयार करता आला नाही."),
        ["Closed"] = ("Closed.", "बंद किया।", "बंद केलं."),
        ["ReplyAllOpened"] = ("Reply to all opened.", "सबको जवाब खोल दिया।", "सर्वांना उत्तर उघडलं."),
        ["ForwardOpened"] = ("Forward opened.", "फॉरवर्ड खोल दिया।", "फॉरवर्ड उघडलं."),
        ["Archived"] = ("Archived.", "आर्काइव किया।", "आर्काइव्ह केलं."),
        ["SpamQuestion"] = ("Mark this email as spam?", "इस ईमेल को स्पैम मार्क करूँ?", "हा ईमेल स्पॅम म्हणून खूण करू?"),
        ["MarkedSpam"] = ("Marked as spam.", "स्पैम मार्क किया।", "स्पॅम म्हणून खूण केली."),
        ["MoveQuestion"] = ("Move it to {0}?", "इसे {0} में डाल दूँ?", "हे {0} मध्ये हलवू?"),
        ["Moved"] = ("Moved to {0}.", "{0} में डाल दिया।", "{0} मध्ये हलवलं."),
        ["NotDone"] = ("Okay, not done.", "ठीक है, नहीं किया।", "ठीक आहे, केलं नाही."),
        ["SearchResults"] = ("{0} results for {1}.", "{1} के लिए {0} परिणाम।", "{1} साठी {0} निकाल."),
        ["NoResults"] = ("Nothing found for {0}.", "{0} के लिए कुछ नहीं मिला।", "{0} साठी काही सापडलं नाही."),
        ["AttachmentsLabel"] = ("emails with attachments", "अटैचमेंट वाले ईमेल", "अटॅचमेंट असलेले ईमेल"),
        ["ImportantLabel"] = ("important emails", "ज़रूरी ईमेल", "महत्त्वाचे ईमेल"),
        ["MorePage"] = ("Showing more.", "और दिखा रही हूँ।", "आणखी दाखवत आहे."),
        ["PreviousPageShown"] = ("Showing newer emails.", "नए ईमेल दिखा रही हूँ।", "नवीन ईमेल दाखवत आहे."),
        ["NoMorePages"] = ("That's all there is.", "बस इतना ही है।", "एवढंच आहे."),
        ["UnreadResultsLabel"] = ("Unread emails", "अपठित ईमेल", "न वाचलेले ईमेल"),
        ["FromLabel"] = ("From {0}", "{0} से", "{0} कडून"),
        ["ListeningSayStop"] = ("Listening… say \"Astra stop\" to finish", "सुन रही हूँ… ख़त्म करने के लिए \"अस्त्रा रुको\" कहिए", "ऐकत आहे… संपवण्यासाठी \"अस्त्रा थांब\" म्हणा"),
        ["StoppedDictating"] = ("Stopped dictating.", "डिक्टेशन बंद किया।", "डिक्टेशन थांबवलं."),
        ["StillListening"] = ("Still listening…", "अभी भी सुन रही हूँ…", "अजूनही ऐकत आहे…"),
        ["Listening"] = ("Listening…", "सुन रही हूँ…", "ऐकत आहे…"),
        ["Undone"] = ("Undone.", "वापस लिया।", "मागे घेतलं."),
        ["SubjectSet"] = ("Subject set.", "विषय सेट किया।", "विषय सेट केला."),
        ["NothingToPurify"] = ("There's nothing to purify yet.", "अभी सुधारने के लिए कुछ नहीं है।", "अजून सुधारण्यासाठी काही नाही."),
        ["Purifying"] = ("Purifying…", "सुधार रही हूँ…", "सुधारत आहे…"),
        ["MakingProfessional"] = ("Making it professional…", "इसे प्रोफ़ेशनल बना रही हूँ…", "प्रोफेशनल करत आहे…"),
        ["PurifyDone"] = ("Done. Say read back to hear it.", "हो गया। सुनने के लिए कहिए, पढ़ो।", "झालं. ऐकण्यासाठी म्हणा, वाच."),
        ["PurifyFailed"] = ("I couldn't purify that just now.", "अभी मैं इसे सुधार नहीं पाई।", "आत्ता मला ते सुधारता आलं नाही."),
        ["MessageEmpty"] = ("The message is empty.", "संदेश खाली है।", "संदेश रिकामा आहे."),
        ["ReadingBack"] = ("Reading back…", "पढ़ रही हूँ…", "वाचत आहे…"),
        ["VoiceSendOff"] = ("Sending by voice is turned off in Settings. Say Astra stop, then press Send.",
            "आवाज़ से भेजना सेटिंग्स में बंद है। कहिए अस्त्रा रुको, फिर Send दबाइए।",
            "आवाजाने पाठवणं सेटिंग्जमध्ये बंद आहे. अस्त्रा थांब म्हणा, मग Send दाबा."),
        ["SendConfirmQuestion"] = ("Sending to {0}, subject {1}. Send it?", "{0} को भेज रही हूँ, विषय {1}। भेज दूँ?", "{0} ला पाठवत आहे, विषय {1}. पाठवू?"),
        ["NoSubject"] = ("no subject", "बिना विषय", "विषय नाही"),
        ["SayYesToSend"] = ("Say yes to send…", "भेजने के लिए हाँ कहिए…", "पाठवण्यासाठी हो म्हणा…"),
        ["Sent"] = ("Sent.", "भेज दिया।", "पाठवलं."),
        ["CouldntSend"] = ("Couldn't send — check the recipient.", "भेज नहीं पाई — प्राप्तकर्ता जाँचिए।", "पाठवता आलं नाही — प्राप्तकर्ता तपासा."),
        ["NotSent"] = ("Not sent.", "नहीं भेजा।", "पाठवलं नाही."),
        ["Nobody"] = ("nobody", "किसी को नहीं", "कोणालाही नाही"),
        ["NoNewMail"] = ("No new mail since your last briefing.", "आपकी पिछली ब्रीफ़िंग के बाद कोई नया मेल नहीं।", "तुमच्या मागच्या ब्रीफिंगनंतर नवीन मेल नाही."),
        ["YouHaveNew"] = ("You have {0} new {1}", "आपके पास {0} नए {1} हैं", "तुमच्याकडे {0} नवीन {1} आहेत"),
        ["EmailSingular"] = ("email", "ईमेल", "ईमेल"),
        ["EmailPlural"] = ("emails", "ईमेल", "ईमेल"),
        ["Unread"] = ("{0} unread", "{0} अपठित", "{0} न वाचलेले"),
        ["NeedsAttention"] = ("Needs your attention: ", "आपके ध्यान की ज़रूरत: ", "तुमचं लक्ष हवं: "),
        ["About"] = (" about ", " के बारे में ", " बद्दल "),
        ["Today"] = ("Today: ", "आज: ", "आज: "),
        ["At"] = (" at ", " को ", " वाजता "),
        ["GoodMorning"] = ("Good morning", "सुप्रभात", "सुप्रभात"),
        ["GoodAfternoon"] = ("Good afternoon", "नमस्ते", "नमस्कार"),
        ["GoodEvening"] = ("Good evening", "शुभ संध्या", "शुभ संध्याकाळ"),
        ["CouldntBuildBriefing"] = ("I couldn't put a briefing together just now.", "अभी मैं ब्रीफ़िंग तैयार नहीं कर पाई।", "आत्ता मला ब्रीफिंग तयार करता आली नाही."),
        ["BriefingOff"] = ("The daily briefing isn't switched on.", "दैनिक ब्रीफ़िंग चालू नहीं है।", "दैनिक ब्रीफिंग सुरू नाही."),
    };

    /// <summary>
    /// Exposes the table's own key collection rather than a copy; since nothing here adds or
    /// removes entries, it lists the same fixed set of identifiers for the life of the process.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => Table.Keys;

    // Every fixed phrase in every language, so one of our own prompts can be
    // told apart from other text in whichever language is playing.
    private static readonly Lazy<HashSet<string>> KnownPhrases = new(() =>
        Table.Values
            .SelectMany(t => new[] { t.En, t.Hi, t.Mr })
            .Where(s => !string.IsNullOrEmpty(s) && !s.Contains('{'))
            .ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Only the argument is trimmed, and matching is exact and ordinal, so "Cancelled." matches but
    /// "cancelled." or "Cancelled" does not. Templates containing '{' are left out of the set, so a
    /// filled-in result such as "Opened the email from Asha." is never recognised. The first call
    /// builds the set through Lazy, whose default mode runs the builder once even under concurrent
    /// callers. Hindi and Marathi entries that share text, such as "सुप्रभात", collapse into one
    /// set member. The text must not be null, because Trim is called on it directly.
    /// </summary>
    public static bool IsKnownPhrase(string text) => KnownPhrases.Value.Contains(text.Trim());

    /// <summary>
    /// Uses whatever language VoiceLanguage.Resolve reports at call time, so the same key can give
    /// different text before and after that setting changes.
    /// </summary>
    public static string Get(string key) => Get(key, VoiceLanguage.Resolve());

    /// <summary>
    /// Language-specific lookup. It returns the raw template, so placeholders such as {0} are still
    /// present; use Format or FormatIn when arguments are needed.
    /// </summary>
    public static string Get(string key, string language)
    {
        // An unknown key comes back unchanged, for example Get("Nope") returns "Nope". A typo
        // therefore shows up as the identifier itself instead of throwing.
        if (!Table.TryGetValue(key, out var s)) return key;
        // Only the normalized values "hi-IN" and "mr-IN" select Hindi or Marathi; every other
        // result, including unsupported languages, gets English. If a Hindi or Marathi slot were
        // empty, the English text would be used instead, so a missing translation never produces
        // silence.
        return VoiceLanguage.Normalize(language) switch
        {
            "hi-IN" => string.IsNullOrEmpty(s.Hi) ? s.En : s.Hi,
            "mr-IN" => string.IsNullOrEmpty(s.Mr) ? s.En : s.Mr,
            _ => s.En,
        };
    }

    /// <summary>
    /// Formats in the current resolved language. The invariant culture keeps number formatting
    /// stable across machines, so 1234.5 renders as "1234.5" whatever the system locale is. The
    /// caller must pass at least as many arguments as the highest placeholder index plus one;
    /// EmailFromSubject needs two, and string.Format throws FormatException when too few are given.
    /// An unknown key has no placeholders, so its arguments are ignored.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key), args);

    /// <summary>
    /// Same as Format but with an explicit language, so a caller can build text for a language
    /// other than the resolved one. For example, FormatIn("Moved", "mr-IN", "Archive") yields the
    /// Marathi sentence with "Archive" in place of {0}.
    /// </summary>
    public static string FormatIn(string key, string language, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key, language), args);
}
