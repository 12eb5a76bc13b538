using System;

namespace FreeJackLauncher.Helpers;

/// <summary>
/// Runs a synchronous delegate and can always execute.
/// </summary>
public class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _execute;

    /// <summary>
    /// Handlers ride on WPF's requery cycle, as AsyncRelayCommand's do.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add    => System.Windows.Input.CommandManager.RequerySuggested += value;
        remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The command parameter is ignored by this delegate.
    /// </summary>
    public RelayCommand(Action execute) : this(_ => execute()) { }

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
