using System.Collections;

namespace AlveNix.Core.Interfaces;

public interface IDispatcherService
{
    /// <summary>
    /// Runs the action on the UI thread and returns when it has finished.
    /// </summary>
    void Invoke(Action action);
    void ShowEmojiPicker();

    /// <summary>
    /// Awaitable form of Invoke, for callers on background threads.
    /// </summary>
    Task InvokeAsync(Action action);
    void RefreshUI();

    /// <summary>
    /// Registers a collection that background threads will append to, so the UI may read it
    /// safely while it is being filled. MUST be called on the UI thread.
    /// </summary>
    void EnableCollectionSynchronization(IEnumerable collection, object lockObject);
}
