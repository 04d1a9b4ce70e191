/*
 * Adapts delegates to WPF's ICommand: one class takes untyped or parameterless delegates, the
 * other casts the parameter to T. Neither raises CanExecuteChanged itself. Both forward
 * subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute after input or
 * after CommandManager.InvalidateRequerySuggested.
 */
using System;
using System.Windows.Input;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Универсальный ICommand — не зависит от других библиотек
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = _ => execute();
            // Wraps the parameterless delegates so both constructors share the same fields. A
            // missing predicate stays null, and CanExecute then returns true.
            _canExecute = canExecute != null ? _ => canExecute() : null;
        }

        public bool CanExecute(object? parameter) =>
            _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }

    /// <summary>
    /// Generic RelayCommand для типизированных параметров
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // Unboxing null into a value-type T would throw, so the command reports itself
            // disabled instead. For reference types, null is passed on to the predicate and to the
            // action.
            if (parameter == null && typeof(T).IsValueType)
                return false;

            return _canExecute?.Invoke((T)parameter!) ?? true;
        }

        /// <summary>
        /// The cast throws if a binding passes a parameter of another type.
        /// </summary>
        public void Execute(object? parameter) => _execute((T)parameter!);

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
