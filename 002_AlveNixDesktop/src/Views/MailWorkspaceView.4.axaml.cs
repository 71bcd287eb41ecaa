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
        public MailWorkspaceView()
        {
            InitializeComponent();
            
            _richTextService = ServiceLocator.GetOptional<IRichTextEditorService>();
            _rawMailReader = ServiceLocator.GetOptional<IRawMailReaderService>();
            _mailRenderer = ServiceLocator.GetOptional<IMailRendererService>();
            
            // Loaded and Unloaded are paired, so work started on load has a matching exit when the
            // view leaves the tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnAccountSwitcherClick(object? sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as MailWorkspaceViewModel;
            // The state is read before toggling, so the check below sees whether the overlay was
            // hidden and is now opening.
            var isVisible = AccountSwitcherOverlay.IsVisible;
            AccountSwitcherOverlay.IsVisible = !isVisible;

            // The prompt is set only when the overlay opens, and only when the DataContext is a
            // MailWorkspaceViewModel.
            if (!isVisible && viewModel != null)
            {
                viewModel.SystemMessage = "Select an account to switch";
            }
        }

        private Avalonia.Visual _popup = default!;
        private void OnAccountSwitcherPressed(object? sender, PointerPressedEventArgs e)
        {
            var _popup= sender as Border;
            // Whatever its current visibility, the pressed border always ends up hidden.
            if(_popup.IsVisible) { _popup.IsVisible = false; } else { _popup.IsVisible = false; }
        }

    }
}
