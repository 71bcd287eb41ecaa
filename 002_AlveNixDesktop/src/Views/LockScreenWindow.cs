/*
 * A PIN lock window that either checks an existing PIN to unlock or has the user choose and
 * confirm a new four-digit PIN, with PromptAsync reporting the outcome as a Task<bool>. The
 * constructor picks the mode from PinSecurityManager state and builds the layout in code. Enter
 * and the main button both go to Process, which saves a new PIN or calls Verify. When a renewal
 * unlock succeeds, the Closed handler in Open shows a second window in new-PIN mode, and the same
 * task completes only when that one closes. Forgot PIN and a forced sign-out both clear stored
 * tokens and close with a false result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using SyvaNix.Security;

namespace AlveNix.Desktop.Views;

public sealed class LockScreenWindow : Window
{
    private readonly bool _settingNewPin;
    private readonly bool _renewing;
    /// <summary>
    /// Set only when the current PIN checks out in renewal mode. Open reads it after close and
    /// chains a new-PIN window instead of finishing.
    /// </summary>
    private bool _verifiedForRenewal;
    private readonly TextBox _pin;
    private readonly TextBox _confirm;
    private readonly TextBlock _error;
    /// <summary>
    /// Value handed to the PromptAsync task on close. It stays false for Exit, Forgot PIN, sign-out
    /// and the first window of a renewal.
    /// </summary>
    private bool _result;
    /// <summary>
    /// Stops Verify from running again while it awaits, for example when the auto-check from
    /// TextChanged and Enter both fire.
    /// </summary>
    private bool _verifying;

    private LockScreenWindow(bool currentPinGiven = false)
    {
        _pin = new TextBox { PasswordChar = '•', PlaceholderText = "PIN", Width = 260, HorizontalAlignment = HorizontalAlignment.Center };
        _confirm = new TextBox { PasswordChar = '•', PlaceholderText = "Confirm PIN", Width = 260, HorizontalAlignment = HorizontalAlignment.Center };
        _error = new TextBlock { Foreground = Brand.Error, FontSize = 12, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        bool requiresNewPin = PinSecurityManager.RequiresNewPin();
        // Mode table: with currentPinGiven true, the window is in new-PIN mode and not renewing.
        // With no argument, renewal required and a PIN stored, it is renewing and first asks for
        // the old PIN. With renewal required and no PIN, it is in new-PIN mode. Otherwise it is a
        // plain unlock.
        _renewing = !currentPinGiven && requiresNewPin && PinSecurityManager.HasPin();
        _settingNewPin = currentPinGiven || (requiresNewPin && !_renewing);
        Title = "AlveNix";
        Width = 400;
        Height = _settingNewPin ? 470 : 420;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(32), Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new MaterialIcon { Kind = _settingNewPin ? MaterialIconKind.LockPlus : MaterialIconKind.Lock, Width = 52, Height = 52, Foreground = Brand.Primary });
        panel.Children.Add(new TextBlock { Text = _settingNewPin ? "Set Master PIN" : "AlveNix is locked", FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = _settingNewPin ? currentPinGiven ? "Now choose a new 4-digit Master PIN." : "Please create a 4-digit Master PIN." : _renewing ? "Your PIN is due for renewal. Enter your current PIN first, then choose a new one." : "Enter your Master PIN to continue.", FontSize = 13, Foreground = Brand.Muted, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });

        foreach (TextBox box in new[] { _pin, _confirm })
        {
            box.TextChanged += (_, _) =>
            {
                // Keeps ASCII digits only, so "12a3" becomes "123". Writing back raises
                // TextChanged again, but the second pass finds nothing to change, so it stops.
                string digits = new((box.Text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
                if (digits != box.Text)
                {
                    box.Text = digits;
                }
            };
            box.HorizontalContentAlignment = HorizontalAlignment.Center;
            box.FontSize = 20;
            box.LetterSpacing = 6;
        }

        if (_settingNewPin)
        {
            _pin.PlaceholderText = "Enter New 4-digit PIN";
            // The chained assignment caps both boxes at four characters.
            _pin.MaxLength = _confirm.MaxLength = 4;
            _confirm.PlaceholderText = "Confirm PIN";
            _pin.TextChanged += (_, _) =>
            {
                // Moves to the confirmation box as soon as four digits are typed.
                if (_pin.Text?.Length == 4)
                {
                    _confirm.Focus();
                }
            };
        }
        else
        {
            _pin.PlaceholderText = "Enter PIN";
            // A null result means no auto-check. Otherwise Verify runs the moment the typed PIN
            // reaches that length, without Enter.
            int? autoCheckLength = PinSecurityManager.AutoCheckLength();
            _pin.TextChanged += (_, _) =>
            {
                if (autoCheckLength is int length && _pin.Text?.Length == length)
                {
                    Verify();
                }
            };
        }

        panel.Children.Add(_pin);
        if (_settingNewPin)
        {
            panel.Children.Add(_confirm);
        }

        panel.Children.Add(_error);

        var unlock = Brand.Accent(_settingNewPin ? "Save PIN" : "Unlock");
        unlock.Width = 260;
        unlock.HorizontalAlignment = HorizontalAlignment.Center;
        unlock.Click += (_, _) => Process();
        panel.Children.Add(unlock);

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };
        if (!_settingNewPin)
        {
            var forgot = new Button { Content = "Forgot PIN?", Classes = { "plain" } };
            forgot.Click += async (_, _) => await ForgotAsync();
            links.Children.Add(forgot);
        }
        var exit = new Button { Content = "Exit", Classes = { "plain" } };
        exit.Click += (_, _) => Close();
        links.Children.Add(exit);
        panel.Children.Add(links);

        Content = panel;

        // Enter anywhere in the window acts like the main button.
        KeyDown += (_, e) => { if (e.Key == Key.Enter) Process(); };
        Opened += (_, _) => _pin.Focus();
    }

    private void Process()
    {
        _error.IsVisible = false;
        string pin = _pin.Text ?? string.Empty;

        if (_settingNewPin)
        {
            if (!PinSecurityManager.IsValidNewPin(pin))
            {
                ShowError(Core.Security.PinHasher.NewPinRuleMessage);
                return;
            }

            // On a mismatch only the confirmation box is cleared, so the user retypes just that.
            if (pin != (_confirm.Text ?? string.Empty))
            {
                ShowError("PINs do not match. Try again.");
                _confirm.Text = string.Empty;
                return;
            }

            PinSecurityManager.SaveNewPin(pin);
            _result = true;
            Close();
        }
        else
        {
            Verify();
        }
    }

    private async void Verify()
    {
        if (_verifying)
        {
            return;
        }

        _verifying = true;
        try
        {
            Core.Security.PinUnlockResult result = PinSecurityManager.TryUnlock(_pin.Text ?? string.Empty);
            switch (result.Status)
            {
                case Core.Security.PinUnlockStatus.Unlocked:
                    // In renewal, success is not reported to the caller yet. It only marks the
                    // window so Open chains the new-PIN step.
                    if (_renewing)
                    {
                        _verifiedForRenewal = true;
                    }
                    else
                    {
                        _result = true;
                    }
                    Close();
                    break;
                case Core.Security.PinUnlockStatus.MustSignOut:
                    // Token-clearing failures are swallowed so the sign-out message and close
                    // still happen.
                    try
                    {
                        await new Desktop.Services.FileTokenStore().ClearAsync(CancellationToken.None);
                    }
                    catch
                    {
                    }
                    await MessageDialog.ShowAsync("Signed out", result.Message ?? string.Empty, null, this);
                    Close();
                    break;
                default:
                    ShowError(result.Message ?? "Incorrect PIN. Please try again.");
                    // After a failure the box is emptied and refocused for a fresh attempt.
                    _pin.Text = string.Empty;
                    _pin.Focus();
                    break;
            }
        }
        finally
        {
            _verifying = false;
        }
    }

    private async Task ForgotAsync()
    {
        if (!await MessageDialog.ShowAsync("Forgot PIN?", "If you forgot your PIN, you will be logged out of your email account to protect your data. You will need to log back in with your email password to set a new PIN. Continue?", "Continue", this))
        {
            return;
        }

        // The PIN is removed before the tokens. _result stays false, so PromptAsync yields false.
        PinSecurityManager.ClearPin();
        try
        {
            await new Desktop.Services.FileTokenStore().ClearAsync(CancellationToken.None);
        }
        catch
        {
        }

        Close();
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }

    public static Task<bool> PromptAsync()
    {
        var done = new TaskCompletionSource<bool>();
        Open(new LockScreenWindow(), done);
        return done.Task;
    }

    /// <summary>
    /// Each window passes the same TaskCompletionSource to its successor, so only the last window
    /// in a renewal chain completes it. TrySetResult makes any later completion a no-op.
    /// </summary>
    private static void Open(LockScreenWindow w, TaskCompletionSource<bool> done)
    {
        w.Closed += (_, _) =>
        {
            if (w._verifiedForRenewal)
            {
                Open(new LockScreenWindow(currentPinGiven: true), done);
                return;
            }

            done.TrySetResult(w._result);
        };
        w.Show();
    }
}
