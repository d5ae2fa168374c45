using System.Windows.Input;

namespace TorreTia.App.ViewModels;

/// <summary>
/// A command that runs an action; it can always execute.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute) => _execute = execute;

    /// <summary>
    /// Never raised: the command's availability does not change.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}
