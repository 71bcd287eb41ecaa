/*
 * Shows a QR image for the view model's QrText and ties the view model's session to the window:
 * opening starts it with the account, and closing unsubscribes and then stops it.
 */
using System.ComponentModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;
using QRCoder;

namespace AlveNix.Desktop.Views;

/// <summary>
/// Shows the new-account QR in a native window and runs the server pairing with it.
/// </summary>
public partial class QrTransferWindow : Window
{
    private readonly AccountTransferViewModel _vm;

    public QrTransferWindow()
    {
        InitializeComponent();
        // With this constructor _vm stays unset, so OnVmChanged checks it for null.
        _vm = null!;
    }

    public QrTransferWindow(AccountTransferViewModel vm, EmailAccount account) : this()
    {
        _vm = vm;
        DataContext = vm;
        vm.PropertyChanged += OnVmChanged;

        Opened += async (_, _) => await vm.StartAsync(account);
        Closed += async (_, _) =>
        {
            // Unsubscribing before StopAsync means QrText changes raised while stopping are not
            // rendered.
            vm.PropertyChanged -= OnVmChanged;
            await vm.StopAsync();
        };

        this.FindControl<Button>("DoneButton").Click += (_, _) => Close();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AccountTransferViewModel.QrText) || _vm == null) return;
        // The update is posted to the UI thread, and a null or empty QrText clears the image.
        Dispatcher.UIThread.Post(() =>
            this.FindControl<Image>("QrImage").Source =
                string.IsNullOrEmpty(_vm.QrText) ? null : Render(_vm.QrText));
    }

    /// <summary>Scannable at native resolution (8px modules, no shrink).</summary>
    private static Bitmap Render(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        // Each module becomes 8 pixels, so a 25-module code is 200 pixels wide before the
        // quiet-zone border.
        var png = new PngByteQRCode(data).GetGraphic(8);
        using var ms = new MemoryStream(png);
        return new Bitmap(ms);
    }
}
