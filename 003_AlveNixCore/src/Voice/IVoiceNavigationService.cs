using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Voice;

/// <summary>
/// Moves the client to a place without knowing which view a place is — resolving "calendar"
/// onto the right view is the navigation service's own business.
///
/// Declares only what the voice controller needs rather than importing the concrete
/// NavigationService.
/// </summary>
public interface IVoiceNavigationService
{
    /// <summary>The current account key — null until one is signed in.</summary>
    string? CurrentAccountId { get; }

    /// <summary>The open compose window's ViewModel, or null when no draft is live.</summary>
    ComposeViewModel? ActiveComposer { get; }

    /// <summary>
    /// The target is a place name such as "calendar"; the service decides which view it maps to.
    /// </summary>
    Task NavigateAsync(string target);
    Task ShowMailViewAsync();
    /// <summary>
    /// Opens the message the summary points to.
    /// </summary>
    Task OpenEmailAsync(EmailSummary summary);

    /// <summary>Opens a compose window addressed to this one.</summary>
    Task OpenComposerAsync(string toAddress);

    /// <summary>Opens the reply to the open message.</summary>
    Task OpenReplyAsync();

    /// <summary>The platform's incremental name picker. Null when the person cancelled.</summary>
    Task<Contact?> PickContactAsync(IReadOnlyList<Contact> candidates);
}
