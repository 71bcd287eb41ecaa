using Avalonia.Controls;
using AlveNix.Core.Rules;

namespace AlveNix.Desktop.Views;

public partial class MailRulesWindow : Window
{
    /// <summary>Parameterless constructor kept for Avalonia XAML loading.</summary>
    public MailRulesWindow() => InitializeComponent();

    /// <summary>Opens the Rules manager, wired to close itself when asked.</summary>
    public MailRulesWindow(MailRulesViewModel vm) : this()
    {
        // Set before any binding resolves so the compiled bindings, typed to MailRulesViewModel,
        // and the row buttons' $parent[Window] DataContext lookups find their commands.
        DataContext = vm;

        // RequestClose fires off whatever thread the command ran on; Close must
        // always run on the UI thread.
        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }
}
