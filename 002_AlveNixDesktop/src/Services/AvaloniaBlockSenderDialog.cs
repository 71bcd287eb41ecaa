using Avalonia.Threading;
using AlveNix.Core.Rules;
using AlveNix.Desktop.Views;

namespace AlveNix.Desktop.Services;

/// <summary>Implements <see cref="IBlockSenderDialog"/> with <see cref="BlockSenderWindow"/>.</summary>
public sealed class AvaloniaBlockSenderDialog : IBlockSenderDialog
{
	/// <inheritdoc />
	/// <remarks>Completes when the window has closed: after a block went through, or on Cancel.</remarks>
	public Task ShowBlockSenderAsync(BlockSenderViewModel viewModel) =>
		Dispatcher.UIThread.InvokeAsync(async () =>
		{
			var window = new BlockSenderWindow(viewModel);
			// Modal over the frontmost window when there is one visible; otherwise on its own,
			// and then the task waits for the window to close.
			var owner = MacPaths.ActiveWindow;
			if (owner is { IsVisible: true })
			{
				await window.ShowDialog(owner);
				return;
			}
			var closed = new TaskCompletionSource();
			window.Closed += (_, _) => closed.TrySetResult();
			window.Show();
			await closed.Task;
		});
}
