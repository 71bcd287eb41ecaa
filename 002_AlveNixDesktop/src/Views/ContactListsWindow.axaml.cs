/*
 * Avalonia window that takes a contact-lists view model as its data context, closes when the model
 * asks or a pick is made, and loads data once shown.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using AlveNix.Core.Contacts;
using System;

namespace AlveNix.Desktop.Views;

public partial class ContactListsWindow : Window
{
    public ContactListsWindow()
    {
        InitializeComponent();
    }

    public ContactListsWindow(ContactListsViewModel vm) : this()
    {
        DataContext = vm;
        // Close is posted to the UI thread so either event can be raised off it.
        vm.RequestClose += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        vm.Picked += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        Opened += async (_, _) => await vm.LoadAsync();
    }
}
