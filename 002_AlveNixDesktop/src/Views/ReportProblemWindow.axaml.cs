/*
 * Shows a problem-report form bound to a view model and carries out that view model's requests to
 * close, screenshot another window, or save logs as a zip. Each request arrives as an event and is
 * posted to the UI thread before the window acts on it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using AlveNix.Core.Support;
using AlveNix.Desktop.Services;

namespace AlveNix.Desktop.Views;

public partial class ReportProblemWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, so CaptureAsync returns without doing
    /// anything.
    /// </summary>
    private readonly ReportProblemViewModel? _vm;

    public ReportProblemWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public ReportProblemWindow(ReportProblemViewModel vm, Window target) : this()
    {
        _vm = vm;
        DataContext = vm;

        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);

        vm.ScreenshotRequested += () => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await CaptureAsync(target));
        vm.SaveLogsRequested += () => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await SaveLogsAsync());

        Opened += (_, _) => this.FindControl<TextBox>("TitleBox")?.Focus();
    }

    private async Task CaptureAsync(Window target)
    {
        if (_vm is null) return;
        // Hiding keeps this window out of the screenshot, and the 250 ms delay gives it time to
        // disappear; the finally block brings it back even if the capture throws.
        Hide();
        try
        {
            await Task.Delay(250);
            var png = WindowScreenshot.CapturePng(target);
            // A null capture cancels the screenshot instead of storing one.
            if (png is null) _vm.CancelScreenshot();
            else _vm.SetScreenshot(png);
        }
        finally
        {
            Show();
            Activate();
        }
    }

    private async Task SaveLogsAsync()
    {
        // Without registered services or a SupportEnvironment, nothing is saved.
        if (DesktopServices.Services?.GetService(typeof(SupportEnvironment)) is not SupportEnvironment env) return;

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save logs",
            SuggestedFileName = $"AlveNix-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            DefaultExtension = "zip"
        });
        if (file is null) return;

        // The same UTC instant goes into both the device info and the bundle, while the suggested
        // file name uses local time.
        var now = DateTime.UtcNow;
        var zip = await SupportLogBundle.CreateAsync(env.LogFolder, env.DeviceInfoText(null, now), now);
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(zip);
    }
}
