/*
 * Wraps an execute delegate and an optional predicate as an ICommand whose enabled state is
 * re-queried only when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace BMS.Desktop.UI.ViewModels;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Convert(parameter));

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A parameter that is not a T, including null, becomes default(T), so the typed delegates
    /// never see a failed cast.
    /// </summary>
    private static T Convert(object? parameter) => parameter is T value ? value : default!;
}
