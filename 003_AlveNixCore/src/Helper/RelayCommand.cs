using System.Windows.Input;

namespace AlveNix.Core.Helper;

/// <summary>
/// Plain <see cref="ICommand"/> over a delegate that takes the command parameter. Files that also
/// import CommunityToolkit.Mvvm.Input pick one of the two RelayCommand types with a using alias.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        // A view may call Execute without asking CanExecute first.
        if (CanExecute(parameter)) _execute(parameter);
    }

    /// <summary>Tells bound controls to ask <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
