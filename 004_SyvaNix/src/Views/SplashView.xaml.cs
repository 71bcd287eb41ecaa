using System.Windows;

namespace SyvaNix.Views
{
    /// <summary>
    /// The start-up window shown while the mail store opens and the first data loads; App closes it
    /// once the main window is up.
    /// </summary>
    public partial class SplashView : Window
    {
        public SplashView()
        {
            InitializeComponent();
        }
    }
}
