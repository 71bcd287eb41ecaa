/*
 * Shows a fixed-size, centred startup window with an optional logo, a title, a 0–100 progress bar
 * and a status line, all fed by a SplashViewModel. The constructor builds the layout once, then
 * keeps the controls in step with the view model.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

public sealed class SplashWindow : Window
{
    public SplashWindow(SplashViewModel vm)
    {
        Title = "AlveNix";
        Width = 420;
        Height = 280;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var status = new TextBlock
        {
            Foreground = Brand.Muted,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Width = 300 };

        var panel = new StackPanel
        {
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var logo = Brand.Logo();
        // When Brand.Logo() returns null the image is skipped and the title becomes the top item.
        if (logo != null) panel.Children.Add(new Image { Source = logo, Width = 72, Height = 72 });
        panel.Children.Add(new TextBlock
        {
            Text = "AlveNix",
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(bar);
        panel.Children.Add(status);
        Content = panel;

        void Apply()
        {
            status.Text = vm.StatusText;
            bar.Value = vm.ProgressValue;
        }

        // Every property change refreshes both controls. Posting to the UI thread lets the view
        // model raise events from other threads. Apply runs once immediately so the starting
        // values show.
        vm.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Apply);
        Apply();
    }
}
