namespace AlveNix.Core.Voice;

/// <summary>
/// Whether a session listens to commands or writes into a text field.
/// </summary>
public enum VoiceSessionMode
{
    /// <summary>
    /// Command sessions resolve to an intent; dictation sessions write into a text field.
    /// </summary>
    Command,
    Dictation
}

/// <summary>
/// Which half of the speech service a session uses.
///
/// Transcribe keeps the language spoken; Translate returns English regardless of the
/// language spoken — the two are not interchangeable and the choice is the person's, not
/// a guess made afterwards.
/// </summary>
public enum VoiceSttMode
{
    /// <summary>
    /// Transcribe keeps the spoken language; Translate always returns English.
    /// </summary>
    Transcribe,
    Translate
}

/// <summary>The single source of truth for where a voice session stands.</summary>
public enum VoiceSessionState
{
    /// <summary>No session; the microphone is off.</summary>
    Idle,

    /// <summary>Capture is running and a recogniser is walking the audio.</summary>
    Listening,

    /// <summary>Capture has stopped, but a decision (often a network one) is still outstanding.</summary>
    Processing
}
