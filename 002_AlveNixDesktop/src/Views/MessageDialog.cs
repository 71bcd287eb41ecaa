using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AlveNix.Desktop.Services;

namespace AlveNix.Desktop.Views;

/// <summary>
/// The app's small dialogs, built in code like the lock and sign-in windows: a message with OK or
/// a confirm/cancel pair, a choice from a list, one line of text, a date and time. Each is modal to
/// <c>owner</c>, or to the visible active window, and stands alone when no window is showing yet
/// (at start-up, or while the main window is hidden behind the lock).
/// </summary>
public static class MessageDialog
{
    /// <summary>
    /// Shows <paramref name="message"/>. With <paramref name="confirm"/> null there is one OK button;
    /// otherwise the dialog asks, with <paramref name="confirm"/> beside "Cancel" ("No" when the
    /// confirm label is "Yes"). True when the OK or confirm button was pressed; closing the window
    /// any other way gives false.
    /// </summary>
    public static Task<bool> ShowAsync(string title, string message, string? confirm = null, Window? owner = null)
    {
        var result = false;
        var dialog = Frame(title, message, out var body, out var buttons);
        if (confirm != null)
            buttons.Children.Add(Dismiss(dialog, confirm == "Yes" ? "No" : "Cancel"));
        var ok = Brand.Accent(confirm ?? "OK");
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.MinWidth = 96;
        ok.Click += (_, _) => { result = true; dialog.Close(); };
        buttons.Children.Add(ok);
        dialog.Opened += (_, _) => ok.Focus();
        return ShowAsync(dialog, owner, () => result);
    }

    /// <summary>One button per option; the index of the one pressed, or -1 when cancelled.</summary>
    public static Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> options, Window? owner = null)
    {
        var chosen = -1;
        var dialog = Frame(title, message, out var body, out var buttons);
        var list = new StackPanel { Spacing = 6 };
        for (var i = 0; i < options.Count; i++)
        {
            var index = i;
            var option = new Button
            {
                Content = options[i],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            option.Click += (_, _) => { chosen = index; dialog.Close(); };
            list.Children.Add(option);
        }
        body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320 });
        buttons.Children.Add(Dismiss(dialog, "Cancel"));
        return ShowAsync(dialog, owner, () => chosen);
    }

    /// <summary>One line of text, starting as <paramref name="defaultValue"/>; null when cancelled.</summary>
    public static Task<string?> AskTextAsync(string title, string prompt, string? defaultValue = null, Window? owner = null)
    {
        string? answer = null;
        var dialog = Frame(title, prompt, out var body, out var buttons);
        var box = new TextBox { Text = defaultValue ?? string.Empty };
        body.Children.Add(box);
        buttons.Children.Add(Dismiss(dialog, "Cancel"));
        var ok = Brand.Accent("OK");
        ok.MinWidth = 96;
        ok.Click += (_, _) => { answer = box.Text ?? string.Empty; dialog.Close(); };
        buttons.Children.Add(ok);
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        return ShowAsync(dialog, owner, () => answer);
    }

    /// <summary>A date and a time of day, starting at <paramref name="defaultTime"/>; null when cancelled.</summary>
    public static Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime, Window? owner = null)
    {
        DateTime? picked = null;
        var dialog = Frame(title, null, out var body, out var buttons);
        var date = new CalendarDatePicker { SelectedDate = defaultTime.Date, HorizontalAlignment = HorizontalAlignment.Stretch };
        var time = new TimePicker { SelectedTime = defaultTime.TimeOfDay, HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(date);
        body.Children.Add(time);
        buttons.Children.Add(Dismiss(dialog, "Cancel"));
        var ok = Brand.Accent("OK");
        ok.MinWidth = 96;
        ok.Click += (_, _) =>
        {
            // A cleared picker keeps the default's part, so OK always gives a whole date and time.
            var day = (date.SelectedDate ?? defaultTime).Date;
            picked = DateTime.SpecifyKind(day + (time.SelectedTime ?? defaultTime.TimeOfDay), defaultTime.Kind);
            dialog.Close();
        };
        buttons.Children.Add(ok);
        return ShowAsync(dialog, owner, () => picked);
    }

    /// <summary>The shared frame: title, optional message, a body for the dialog's own controls and a
    /// right-aligned button row. Escape closes it as a cancel.</summary>
    private static Window Frame(string title, string? message, out StackPanel body, out StackPanel buttons)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        body = new StackPanel { Spacing = 10 };
        buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(message))
            panel.Children.Add(new TextBlock { Text = message, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(body);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        return dialog;
    }

    private static Button Dismiss(Window dialog, string label)
    {
        var button = new Button { Content = label, MinWidth = 96, Height = 44, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => dialog.Close();
        return button;
    }

    /// <summary>Modal to a visible owner, otherwise a window of its own; completes when it closes.</summary>
    private static async Task<T> ShowAsync<T>(Window dialog, Window? owner, Func<T> result)
    {
        owner ??= MacPaths.ActiveWindow;
        if (owner is { IsVisible: true } && owner != dialog)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        return result();
    }
}
