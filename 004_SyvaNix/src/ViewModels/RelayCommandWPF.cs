/*
 * A generic ICommand that forwards to delegates and casts the parameter to T. CanExecuteChanged is
 * tied to CommandManager.RequerySuggested, so WPF re-queries it by itself.
 */
using System;
using System.Windows.Input; // Required for ICommand

namespace SyvaNix.ViewModels
{
    public class RelayCommandWPF<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommandWPF(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        // WPF calls this one
        public bool CanExecute(object? parameter)
        {
            // With no predicate, the command is always enabled.
            if (_canExecute == null) return true;
            // A null parameter becomes default(T), for example 0 when T is int.
            if (parameter == null) return _canExecute(default!);
            return _canExecute((T)parameter);
        }

        // WPF calls this one
        public void Execute(object? parameter)
        {
            // A non-null parameter that is not a T throws InvalidCastException here and in
            // CanExecute.
            if (parameter == null) _execute(default!);
            else _execute((T)parameter);
        }
    }
}
