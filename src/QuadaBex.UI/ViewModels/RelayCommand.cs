/*
 * Adapts delegates to ICommand: Execute runs the action, and CanExecute is true when no predicate
 * was given.
 */
using System.Windows.Input;

namespace QuadaBex.UI.ViewModels;

/// <summary>
/// Simple ICommand implementation for MVVM binding.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>
    /// Handlers are attached to CommandManager.RequerySuggested, so enabled state updates only when
    /// WPF re-queries or InvalidateRequerySuggested is called.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
