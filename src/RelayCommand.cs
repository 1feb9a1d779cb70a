using System;
using System.Windows.Input;

namespace SmartAwake;

/// <summary>
/// A command that always runs its action; the view model reports what it can't do itself.
/// </summary>
public sealed class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
