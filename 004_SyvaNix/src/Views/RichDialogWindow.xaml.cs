/*
 * Shows a dialog with a title and message whose icon, colour, button labels and optional text
 * input are chosen by DialogType. The constructor fills in the text and then calls
 * ConfigureDialog. OK copies the input box text into ResponseText and closes with DialogResult
 * true. Cancel closes with false and leaves ResponseText as it was.
 */
namespace SyvaNix.Views
{
    using System.Windows;
    using System.Windows.Media;
    using MaterialDesignThemes.Wpf;

    public partial class RichDialogWindow : Window
    {
        /// <summary>
        /// Stays empty unless OK is pressed; OK copies InputBox.Text even for types that keep the
        /// input box hidden.
        /// </summary>
        public string ResponseText { get; private set; } = string.Empty;

        public RichDialogWindow(string title, string message, DialogType type = DialogType.Info, string defaultInput = "")
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;

            ConfigureDialog(type, defaultInput);
        }

        private void ConfigureDialog(DialogType type, string defaultInput)
        {
            // A DialogType value outside these four cases changes nothing, so the XAML defaults
            // remain.
            switch (type)
            {
                case DialogType.Info:
                    DialogIcon.Kind = PackIconKind.InformationOutline;
                    DialogIcon.Foreground = Brushes.DodgerBlue;
                    BtnOk.Content = "OK";
                    // Info and Error show only OK, so the dialog can only close through OK or
                    // closing the window.
                    BtnCancel.Visibility = Visibility.Collapsed;
                    break;

                case DialogType.Error:
                    DialogIcon.Kind = PackIconKind.Error;
                    DialogIcon.Foreground = Brushes.Red;
                    BtnOk.Content = "OK";
                    BtnCancel.Visibility = Visibility.Collapsed;
                    break;

                case DialogType.Question:
                    DialogIcon.Kind = PackIconKind.HelpCircleOutline;
                    DialogIcon.Foreground = Brushes.Orange;
                    BtnOk.Content = "Yes";
                    BtnCancel.Content = "No";
                    BtnCancel.Visibility = Visibility.Visible;
                    break;

                case DialogType.Input:
                    DialogIcon.Kind = PackIconKind.Keyboard;
                    DialogIcon.Foreground = Brushes.Teal;
                    InputBox.Visibility = Visibility.Visible;
                    InputBox.Text = defaultInput;
                    // Focusing and selecting the default text means typing replaces it straight
                    // away.
                    InputBox.Focus();
                    InputBox.SelectAll();
                    BtnOk.Content = "OK";
                    BtnCancel.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.ResponseText = InputBox.Text;
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Pressing Cancel does not touch ResponseText, so callers should check DialogResult before
        /// reading it.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
