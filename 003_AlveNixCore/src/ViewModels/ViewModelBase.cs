using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlveNix.Core.ViewModels;

/// <summary>Base class of the Core view models: property-change notification for the views.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raises <see cref="PropertyChanged"/>; without an argument, for the calling property.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
