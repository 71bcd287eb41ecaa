using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.ViewModels;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.enums;

namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// The one line over the inbox list: that an inbox has out of office on, until when, and — when
/// the server has stopped it — that it is doing so and why, with the way out.
/// </summary>
public class OutOfOfficeBarViewModel : ViewModelBase
{
    private readonly OutOfOfficeService _service;
    private readonly IDispatcherService _dispatcher;
    private readonly IDialogService _dialogs;

    private string? _mailbox;
    private bool _isBusy;

    public OutOfOfficeBarViewModel(OutOfOfficeService service, IDispatcherService dispatcher, IDialogService dialogs)
    {
        _service = service;
        _dispatcher = dispatcher;
        _dialogs = dialogs;

        // Both commands are disabled while either runs, so a turn-off and a retry never overlap.
        TurnOffCommand = new AsyncRelayCommand(() =>
            RunAsync(m => _service.TurnOffAsync(m), "Out of office was not turned off"), () => !IsBusy);
        FixCommand = new AsyncRelayCommand(() =>
            RunAsync(m => _service.FixAsync(m), "Out of office could not be fixed"), () => !IsBusy);

        // Changed may fire on the timer thread, so the recompute is sent to the UI thread.
        _service.Changed += () => _dispatcher.Invoke(Recompute);
        Recompute();
    }

    /// <summary>
    /// The shown inbox's out of office — on, scheduled, or in trouble — or nothing at all when no
    /// inbox has it switched on.
    /// </summary>
    public string Text { get; private set; } = "";

    public bool IsVisible { get; private set; }

    /// <summary>
    /// The server has stopped replying: said plainly, with the way out.
    /// </summary>
    public bool IsWarning { get; private set; }

    /// <summary>
    /// The mail server did not accept the password; trying again with the saved one may fix it.
    /// </summary>
    public bool ShowFix { get; private set; }

    public bool ShowTurnOff { get; private set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            OnPropertyChanged();
            ((AsyncRelayCommand)TurnOffCommand).NotifyCanExecuteChanged();
            ((AsyncRelayCommand)FixCommand).NotifyCanExecuteChanged();
        }
    }

    public ICommand TurnOffCommand { get; }
    public ICommand FixCommand { get; }

    /// <summary>
    /// The bar names the inbox once there is more than one with out of office on. This is called
    /// whenever this team's out of office changes.
    /// </summary>
    public void Recompute()
    {
        // When the feature can't be used, the bar hides even if rows remain from before.
        var items = _service.CanUse ? _service.Items : Array.Empty<OutOfOfficeSettingDto>();

        // Trouble wins over a settled row, so a stopped inbox is never hidden behind one that is
        // working.
        var trouble = items.FirstOrDefault(i => i.Enabled
            && i.Status is OutOfOfficeStatus.LostPermission or OutOfOfficeStatus.NeedsPassword or OutOfOfficeStatus.OverLimit);
        var settled = items.Where(i => i.Enabled && i.Status is OutOfOfficeStatus.On or OutOfOfficeStatus.Scheduled)
            .OrderBy(i => i.Status == OutOfOfficeStatus.On ? 0 : 1)
            .FirstOrDefault();
        var shown = trouble ?? settled;
        // Counts every enabled row, trouble included; with two enabled inboxes the sentence names
        // the shown one.
        var named = items.Count(i => i.Enabled) > 1;

        // Kept for the commands, which act on the inbox the bar shows, not on the selected one.
        _mailbox = shown?.MailboxAddress;

        IsVisible = shown is not null;
        IsWarning = trouble is not null;
        // Only a password failure offers the retry; other trouble offers only turning off.
        ShowFix = shown?.Status == OutOfOfficeStatus.NeedsPassword;
        ShowTurnOff = shown is not null;
        Text = shown is null ? "" : Sentence(shown, named);

        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(IsWarning));
        OnPropertyChanged(nameof(ShowFix));
        OnPropertyChanged(nameof(ShowTurnOff));
    }

    public static string Sentence(OutOfOfficeSettingDto s, bool nameTheMailbox)
    {
        var named = nameTheMailbox ? " for " + s.MailboxAddress : "";
        return s.Status switch
        {
            OutOfOfficeStatus.On when s.EndsAt is { } until =>
                $"Out of office is on{named} until {until.ToLocalTime():ddd d MMM, HH:mm}.",
            OutOfOfficeStatus.On => $"Out of office is on{named}.",
            OutOfOfficeStatus.Scheduled when s.StartsAt is { } at =>
                $"Out of office starts{named} {at.ToLocalTime():ddd d MMM, HH:mm}.",
            OutOfOfficeStatus.Scheduled => $"Out of office is scheduled{named}.",
            OutOfOfficeStatus.NeedsPassword =>
                $"Out of office replies stopped{named}: the mail server did not accept the password.",
            _ => $"Out of office{named}: " + (s.StatusDetail ?? "replies stopped. TelnoTor will try again."),
        };
    }

    private async Task RunAsync(Func<string, Task<string?>> action, string whatFailed)
    {
        // No shown inbox means the commands do nothing and show no dialog.
        if (_mailbox is null) return;
        IsBusy = true;
        try
        {
            var failed = await action(_mailbox);
            // The service returns its failures as text; only thrown exceptions get the whatFailed
            // wording.
            if (failed is not null) _dialogs.ShowError("Out of office", failed);
        }
        catch (Exception ex)
        {
            _dialogs.ShowError("Out of office", Helper.UserFacingError.Explain(ex, whatFailed));
        }
        finally
        {
            // Runs even after a failure so the commands are enabled again.
            IsBusy = false;
        }
    }
}
