/*
 * Wraps delegates as ICommand objects: Execute runs the action only after CanExecute agrees, and a
 * missing check counts as always executable. Listeners learn that the check may have changed only
 * when RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace CylaRex.ViewModels;

/// <summary>Command that runs an action, optionally guarded by a can-execute check.</summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // A call made while the check is false does nothing.
        if (CanExecute(parameter)) _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Command that passes its parameter, as <typeparamref name="T"/>, to an action.</summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(Cast(parameter));
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A parameter of another type, or null, reaches both delegates as default(T); for example, a
    /// string passed to RelayCommand&lt;int&gt; becomes 0.
    /// </summary>
    private static T? Cast(object? parameter) => parameter is T t ? t : default;
}
