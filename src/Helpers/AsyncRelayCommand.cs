/*
 * Adapts an awaitable delegate to the WPF ICommand contract. It blocks re-entry while a run is
 * pending and prompts bound controls to refresh their enabled state as each run starts and
 * finishes.
 */
using System;
using System.Threading.Tasks;

namespace FreeJackLauncher.Helpers;

public class AsyncRelayCommand : System.Windows.Input.ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isExecuting;

    /// <summary>
    /// Nothing raises this event directly; the InvalidateRequerySuggested calls in Execute reach
    /// subscribers through RequerySuggested.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add    => System.Windows.Input.CommandManager.RequerySuggested += value;
        remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute    = execute    ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
        => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        // Execute may be invoked without a prior CanExecute check, so this guard alone stops
        // overlapping runs.
        if (_isExecuting) return;
        _isExecuting = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            // This sits inside finally so that a faulting delegate still re-enables the command.
            _isExecuting = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
}
