/*
 * A modal text prompt with two constructors that differ only in whether they also set the window
 * title; the caller reads ResponseText after a true DialogResult.
 */
using System.Windows;

namespace SyvaNix.Views
{
    public partial class InputDialog : Window
    {
        public string ResponseText => ResponseTextBox.Text;

        public InputDialog(string prompt, string defaultResponse = "")
        {
            InitializeComponent();
            PromptText.Text = prompt;
            ResponseTextBox.Text = defaultResponse;
            ResponseTextBox.Focus();
            // The default response is preselected, so typing replaces it.
            ResponseTextBox.SelectAll();
        }

        public InputDialog(string title, string prompt, string defaultResponse = "")
        {
            InitializeComponent();
            this.Title = title;
            PromptText.Text = prompt;
            ResponseTextBox.Text = defaultResponse;
            ResponseTextBox.Focus();
            ResponseTextBox.SelectAll();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call
            // is needed.
            this.DialogResult = true;
        }
    }
}
