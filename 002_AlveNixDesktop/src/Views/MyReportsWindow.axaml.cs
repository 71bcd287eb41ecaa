/*
 * Lists the user's reports, opens whichever one is selected and attaches a single picked file to
 * it, with the view model doing the loading, opening and uploading. Reports load when the window
 * opens. A file is read fully into memory and handed over as bytes with its name and a content
 * type derived from that name.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlveNix.Core.Support;
using System.IO;
using System.Linq;

namespace AlveNix.Desktop.Views;

public partial class MyReportsWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used, so both handlers return without doing
    /// anything.
    /// </summary>
    private readonly MyReportsViewModel? _vm;
    public MyReportsWindow()
    {
        InitializeComponent();
    }

    public MyReportsWindow(MyReportsViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private async void TicketList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // A cleared selection leaves SelectedItem null, so nothing is opened.
        if ((sender as ListBox)?.SelectedItem is TicketRow row)
        {
            await _vm.OpenAsync(row.Id);
        }
    }

    private async void AddFile_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a file to this report",
            AllowMultiple = false,
        });
        if (picked.FirstOrDefault() is not { } file)
        {
            return;
        }
        await using var stream = await file.OpenReadAsync();
        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. Streams that cannot seek skip this
        // check and are copied whole.
        if (stream.CanSeek && stream.Length > 10L * 1024 * 1024)
        {
            _vm.FileTooLarge();
            return;
        }
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        await _vm.AddFileAsync(ms.ToArray(), file.Name, SupportWire.ContentTypeFor(file.Name));
    }
}
