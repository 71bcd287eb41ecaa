using Avalonia.Threading;
using AlveNix.Core.Interfaces;

namespace AlveNix.Desktop.Services;

/// <summary>Maps <see cref="IDispatcherService"/> onto the Avalonia UI thread.</summary>
public sealed class AvaloniaDispatcherService : IDispatcherService
{
	/// <inheritdoc />
	public void Invoke(Action action)
	{
		// Runs inline on the UI thread, since a blocking Invoke from that same thread would only
		// add a dispatch.
		if (Dispatcher.UIThread.CheckAccess())
			action();
		else
			Dispatcher.UIThread.Invoke(action);
	}

	/// <inheritdoc />
	public Task InvokeAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

	/// <inheritdoc />
	public void ShowEmojiPicker()
	{
		MacNative.EmojiPalette();
	}

	/// <inheritdoc />
	public void RefreshUI()
	{
		// Avalonia re-binds automatically; nothing to pulse.
	}

	/// <inheritdoc />
	public void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject)
	{
		// Avalonia has no per-collection synchronisation hook.
	}
}
