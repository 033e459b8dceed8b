/*
 * Wraps a parameterless delegate as a WPF ICommand, with an optional predicate deciding whether it
 * may run.
 */
using System;

namespace LanteRix.ViewModels
{
    using System.Windows.Input;

    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own schedule and the command never raises the event itself.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command is always enabled; the parameter is ignored here and in
        /// Execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => _execute();
    }
}
