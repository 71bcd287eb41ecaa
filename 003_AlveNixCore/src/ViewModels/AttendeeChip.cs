using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Attendee chip with optional availability state for a proposed timeslot.
/// Null IsBusy means not yet checked; false = free, true = busy.
/// </summary>
public sealed class AttendeeChip : INotifyPropertyChanged
{
    /// <summary>
    /// These are init-only, so the RSVP-derived properties never change and raise no notifications.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Response { get; init; } = string.Empty; // Accepted/Declined/Tentative/NeedsAction/""

    private bool? _isBusy;
    /// <summary>
    /// BusyText is computed from IsBusy, so it is announced here too, or bound labels would go
    /// stale. Both events fire even when the value is unchanged.
    /// </summary>
    public bool? IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(BusyText)); OnPropertyChanged(nameof(HasAvailability)); OnPropertyChanged(nameof(AvailabilityColor)); } }

    public string BusyText =>
        IsBusy is null ? string.Empty :
        IsBusy == true ? "Busy" : "Free";

    /// <summary>False until the availability check has answered for this attendee.</summary>
    public bool HasAvailability => IsBusy is not null;

    /// <summary>Colour token for the availability label: busy red, free green.</summary>
    public string AvailabilityColor => IsBusy == true ? "#D93025" : "#188038";

    /// <summary>RSVP status as friendly string. Empty if unknown.</summary>
    public string ResponseText => Response switch
    {
        "Accepted" => "✓ Accepted",
        "Tentative" => "? Maybe",
        "Declined" => "✗ Declined",
        "NeedsAction" => "… No reply",
        _ => string.Empty
    };

    /// <summary>Colour token for the RSVP badge. Accepted=green, Declined=red, Tentative=orange, else grey.</summary>
    public string ResponseColor => Response switch
    {
        "Accepted" => "#188038",
        "Tentative" => "#B06000",
        "Declined" => "#D93025",
        _ => "#5F6368"
    };

    /// <summary>
    /// False for any Response outside the four known values, including an empty one.
    /// </summary>
    public bool HasResponse => ResponseText.Length > 0;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
