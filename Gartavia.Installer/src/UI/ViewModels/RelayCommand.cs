/*
 * Synchronous ICommand: Execute calls the delegate directly, and CanExecute returns the
 * predicate's answer or true when none was given. Availability is published through
 * CommandManager.RequerySuggested, so RaiseCanExecuteChanged asks WPF to requery every command,
 * not only this one.
 */
using System;
using System.Windows.Input;

namespace Gartavia.Installer.UI.ViewModels
{
    /// <summary>
    /// Standard implementation of ICommand delegation to support clean MVVM patterns.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            ArgumentNullException.ThrowIfNull(execute);
            // The parameterless overload wraps both delegates to ignore the command parameter,
            // sharing one execution path.
            _execute = _ => execute();
            _canExecute = canExecute is null ? null : _ => canExecute();
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
