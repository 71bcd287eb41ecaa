namespace AlveNix.Core.Voice;

/// <summary>What the recogniser believes the transcript asked the client to do.</summary>
public enum VoiceIntentKind
{
    /// <summary>Nothing recognised.</summary>
    None,
    /// <summary>"cancel" / "stop" on its own — dismiss the current prompt, do nothing.</summary>
    Cancel,
    /// <summary>
    /// These members are matched by the deterministic grammar; the fallback provider returns None
    /// for anything it cannot resolve.
    /// </summary>
    OpenInbox,
    ShowUnread,
    ReadLatest,
    SearchFromSender,
    ComposeTo,
    Reply,
    MarkRead,
    MarkUnread,
    Briefing,
    Help,
    /// <summary>Starts dictating into whatever is focused.</summary>
    Dictate,
    /// <summary>"compose an email to X ..." — opens a window AND dictates, as one command:
    /// the name goes through the same resolution as <see cref="ComposeTo"/>, the rest through
    /// dictation's own grammar.</summary>
    ComposeAndDictate,
    /// <summary>
    /// OpenFolder and MoveTo need a folder name taken from the spoken transcript.
    /// </summary>
    OpenFolder,
    OpenCalendar,
    OpenContacts,
    OpenSettings,
    OpenVault,
    Refresh,
    NextEmail,
    PreviousEmail,
    ReadThis,
    Summarize,
    /// <summary>Back to the list, having opened something.</summary>
    CloseEmail,
    ReplyAll,
    Forward,
    /// <summary>
    /// Archive and MarkSpam act on the selected message.
    /// </summary>
    Archive,
    MarkSpam,
    MoveTo,
    SearchSubject,
    SearchKeyword,
    ShowAttachments,
    ShowImportant,
    NextPage,
    PreviousPage,
    /// <summary>"reply and" … — the reply window opens, THEN dictation starts appending.</summary>
    ReplyAndDictate,
    /// <summary>"open the second one" — activates the Nth entry of the list the person is looking at.</summary>
    OpenEmail,
    /// <summary>Moves the selected message to Deleted Items, behind a read-back confirmation.</summary>
    Delete,
}
