/*
 * Fetches the workspace's optional editor, raw-mail reader and renderer services, and handles the
 * account switcher's toggle button and backdrop presses. The click handler flips the overlay's
 * visibility and, on opening, writes the switcher's prompt into the view model's SystemMessage,
 * which the overlay's heading is bound to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlveNix.Core.DependencyInjection;
using AlveNix.Core.Services.MailFormatting;
using AlveNix.Core.Services.RichTextEditor;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views
{
    public partial class MailWorkspaceView : UserControl
    {
        // Optional host services; each stays null when the host registers none.
        private IRichTextEditorService? _richTextService;
        private IRawMailReaderService? _rawMailReader;
        private IMailRendererService? _mailRenderer;

        private void InitializeServices()
        {
            _richTextService = ServiceLocator.GetOptional<IRichTextEditorService>();
            _rawMailReader = ServiceLocator.GetOptional<IRawMailReaderService>();
            _mailRenderer = ServiceLocator.GetOptional<IMailRendererService>();
        }

        private void OnAccountSwitcherClick(object? sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as MailWorkspaceViewModel;
            var isVisible = AccountSwitcherOverlay.IsVisible;
            AccountSwitcherOverlay.IsVisible = !isVisible;

            // The prompt is set only when the overlay goes from hidden to shown; closing leaves
            // SystemMessage unchanged, and a DataContext that is not a MailWorkspaceViewModel
            // skips it.
            if (!isVisible && viewModel != null)
            {
                viewModel.SystemMessage = "Select an account to switch";
            }
        }

        private Avalonia.Visual _popup = default!;
        /// <summary>
        /// Runs for presses on the backdrop; the card marks its own presses handled, so they do not
        /// arrive here.
        /// </summary>
        private void OnAccountSwitcherPressed(object? sender, PointerPressedEventArgs e)
        {
            var _popup= sender as Border;
            if(_popup.IsVisible) { _popup.IsVisible = false; } else { _popup.IsVisible = false; }
        }

    }
}
