/*
 * Base for the view models: Set stores a value and raises PropertyChanged with the caller's
 * property name only when the value differs, and its bool result lets setters do more only on a
 * real change. Both commands pass CanExecuteChanged to CommandManager.RequerySuggested, so their
 * enabled state is refreshed whenever WPF requeries or InvalidateRequerySuggested is called.
 */
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Drarimex.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class RelayCommand(Action<object?> run, Func<object?, bool>? canRun = null) : ICommand
{
    /// <summary>
    /// Overload for work and conditions that ignore the command parameter. A null condition stays
    /// null, so the command is always enabled.
    /// </summary>
    public RelayCommand(Action run, Func<bool>? canRun = null)
        : this(_ => run(), canRun is null ? null : _ => canRun()) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canRun?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => run(parameter);
}

/// <summary>A command whose work goes through a busy flag, so it cannot run twice at once.</summary>
public sealed class AsyncCommand(Func<Task> run, Func<bool>? canRun = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (canRun?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // _running keeps CanExecute false for the whole await, so a second click cannot start
        // another run before the first ends.
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try { await run(); }
        finally { _running = false; CommandManager.InvalidateRequerySuggested(); }
    }
}
