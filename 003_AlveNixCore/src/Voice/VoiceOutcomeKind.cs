namespace AlveNix.Core.Voice;

/// <summary>What a session resolved to, handed to the surface that asked for it.</summary>
public enum VoiceOutcomeKind
{
    /// <summary>An imperative was recognised and acted on.</summary>
    Command,

    /// <summary>Speech was heard but matched nothing — the words are shown, never swallowed.</summary>
    NotUnderstood,

    /// <summary>Dictation produced text for the focused field.</summary>
    Dictation,

    /// <summary>Nothing to act on — silence, or dictation heard nothing intelligible.</summary>
    NoSpeech,

    /// <summary>The person stopped before anything was decided.</summary>
    Cancelled,

    /// <summary>Capture or recognition itself failed.</summary>
    Failed
}
