/*
 * Closes the compose window when its ComposeViewModel raises RequestClose, attaching that handler
 * only once the window has loaded.
 */
using System.Windows;
using AlveNix.Core.ViewModels;


namespace SyvaNix.Views
{
    public partial class ComposeWindow : Window
    {

        public ComposeWindow()
        {
            InitializeComponent();
            Loaded += ComposeWindow_Loaded;
        }
        private void ComposeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a ComposeViewModel by Loaded, no close handler is attached.
            if (DataContext is ComposeViewModel viewModel)
            {
                viewModel.RequestClose += (senderVM) =>
                {
                    this.Close();
                };
            }
        }
    }
}
