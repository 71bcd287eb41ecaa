using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvaNix.Views
{
    /// <summary>
    /// The signature editor's content. Its host is a frameless window, which the title text drags.
    /// Closing is the view model's RequestClose, handled by whoever made the window.
    /// </summary>
    public partial class SignatureEditorView : UserControl
    {
        public SignatureEditorView()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                Window.GetWindow(this)?.DragMove();
            }
        }
    }
}
