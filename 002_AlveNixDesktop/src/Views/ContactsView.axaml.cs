namespace AlveNix.Desktop.Views;

using Avalonia.Controls;
using Avalonia.Input;

using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;

using TextBox = Avalonia.Controls.TextBox;

public partial class ContactsView : UserControl {
    public ContactsView() {
        this.InitializeComponent();

        // Load the directory when the view appears.
        this.AttachedToVisualTree += (_, _) => {
            // AttachedToVisualTree fires again each time the view is re-shown, so CanExecute
            // guards against re-running a load already in progress.
            if (this.DataContext is ContactsViewModel vm && vm.LoadCommand.CanExecute(null)) {
                vm.LoadCommand.Execute(null);
            }
        };

        // Enter in the search box runs the search command. The text
        // property updates with each keystroke, so it's already current.
        this.Search.KeyDown += (_, e) => {
            if (e.Key == Key.Enter
                && this.DataContext is ContactsViewModel vm
                && vm.SearchCommand.CanExecute(null)) {
                vm.SearchCommand.Execute(null);
            }
        };

        // Double-click a row → open a new email to that address. This reads
        // the model off the ListBox's SelectedItem.
        ListBox list = this.FindControl<ListBox>("List")!;
        // Double-tap fires on the row under the pointer, which the ListBox has already selected,
        // so SelectedItem is that row; double-tapping empty space leaves SelectedItem unchanged
        // and can still email a previous selection.
        list.DoubleTapped += (_, _) => {
            if (list.SelectedItem is ContactListItem contact
                && this.DataContext is ContactsViewModel vm
                && vm.EmailContactCommand.CanExecute(contact)) {
                vm.EmailContactCommand.Execute(contact);
            }
        };
    }
}
