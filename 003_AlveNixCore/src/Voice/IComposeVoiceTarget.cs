namespace AlveNix.Core.Voice;

/// <summary>
/// What voice dictation needs from a compose window, and nothing about how that window is built.
///
/// What this deliberately does NOT expose: the ViewModels, or any platform view. The controller talks
/// to the window; the window talks to its compose ViewModel.
/// </summary>
public interface IComposeVoiceTarget
{
    /// <summary>The message body exactly as the person sees it.</summary>
    string Body { get; set; }

    /// <summary>
    /// The subject line, which the "subject" command writes into.
    /// </summary>
    string Subject { get; set; }

    /// <summary>Who the message is going to, for reading the draft back on request.</summary>
    string To { get; }

    /// <summary>Fires once, when the person closes the window by any means.</summary>
    event Action? Closed;

    /// <summary>
    /// Rewrites the draft through the normal writing assistant — the same path a person
    /// reaches from the ribbon, so the limits and failures are the ones a click would see.
    /// </summary>
    Task<bool> PurifyAsync(bool professional, CancellationToken ct);

    /// <summary>
    /// Sends, through the same path and behind the same confirmation a person would get when
    /// pressing Send.
    /// Returns false when the confirmation was refused or the send failed.
    /// </summary>
    Task<bool> SendByVoiceAsync();
}
