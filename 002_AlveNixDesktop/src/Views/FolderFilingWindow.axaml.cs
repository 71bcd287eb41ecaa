using Avalonia.Controls;
using AlveNix.Core.Records;

namespace AlveNix.Desktop.Views;

/// <summary>The folder filing rule of one mailbox folder: the Vault places its new mail is filed to.</summary>
public partial class FolderFilingWindow : Window
{
    /// <summary>Parameterless constructor kept for Avalonia XAML loading.</summary>
    public FolderFilingWindow() => InitializeComponent();

    /// <summary>Opens the folder's rule, wired to close itself when the view model asks.</summary>
    public FolderFilingWindow(FolderFilingViewModel vm) : this()
    {
        DataContext = vm;
        // Save and Remove rule ask to close from their command; Close must run on the UI thread.
        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }
}
