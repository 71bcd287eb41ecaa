namespace AlveNix.Core.Voice;

/// <summary>
/// A word that acts on what is being dictated rather than becoming part of it.
///
/// One detector, and the executor decides what each action does per field.
/// </summary>
public enum DictationControlKind
{
    /// <summary>
    /// Plain words that become part of the dictated text.
    /// </summary>
    Text,
    /// <summary>"stop" — stop listening, keep what was dictated. The words before it are kept.</summary>
    Stop,
    /// <summary>
    /// Purify and Professional ask for a rewrite of the draft through the writing assistant.
    /// </summary>
    Purify,
    Professional,
    /// <summary>"read back" — speak the text so far.</summary>
    ReadBack,
    Undo,
    NewParagraph,
    /// <summary>"subject" — what follows is a subject line, not a body.</summary>
    Subject,
    /// <summary>"send" / "send it" — dispatch now from wherever dictation is.</summary>
    Send,
    /// <summary>
    /// Some text that is followed by a stop; the text is kept and listening then ends.
    /// </summary>
    TextThenStop,
}
