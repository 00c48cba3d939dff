using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>Minimal ICommand over sync or async handlers, with one activation
/// in flight per parameter.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<object?, Task> execute;
    private readonly Func<bool>? canExecute;

    /// <summary>
    /// The parameter is discarded, so every activation of a parameterless command shares the single
    /// NoParameter lot.
    /// </summary>
    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute) => ArgumentNullException.ThrowIfNull(execute);

    private readonly object gate = new();

    // A lot is the parameter it is bound with (which is why settle commands
    // bind <c>{Binding}</c>, the whole row, not one of its fields): the same
    // command on two rows is two lots, and a second click or gesture on the
    // lot already settling is dropped, visibly greyed while it lands.
    private readonly HashSet<object> inFlight = new();

    public RelayCommand(Func<object?, Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this.canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => { execute(); return Task.CompletedTask; }, canExecute)
        => ArgumentNullException.ThrowIfNull(execute);

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null)
        : this(p => { execute(p); return Task.CompletedTask; }, canExecute)
        => ArgumentNullException.ThrowIfNull(execute);

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // A lot in flight reports false even when the user predicate allows it, which is what
        // greys the button.
        if (IsRunning(parameter))
        {
            return false;
        }
        return canExecute?.Invoke() ?? true;
    }

    /// <summary>
    /// async void: an exception from the handler is rethrown on the captured context after the lot
    /// is freed.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // The predicate is re-checked at execution, because a binding may invoke after the state
        // has changed.
        if (canExecute?.Invoke() == false)
        {
            return;
        }
        // One in flight per lot: a second activation of a lot already settling
        // is dropped, so a double tap or a click-then-tap gesture race can never
        // issue two settles, two rows or two taps for one lot.
        if (!TryBegin(parameter))
        {
            return;
        }
        try
        {
            // The button greys the moment the lot is taken, not when it lands.
            RaiseCanExecuteChanged();
            // ConfigureAwait(true) keeps continuations on the caller's thread, which
            // is the UI thread for every command raised from a view.
            await execute(parameter).ConfigureAwait(true);
        }
        finally
        {
            // Runs in finally, so a throwing handler still frees its lot; otherwise that row's
            // command would stay disabled for good.
            End(parameter);
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>True while the lot this parameter names is mid-activation.</summary>
    public bool IsRunning(object? parameter)
    {
        lock (gate)
        {
            return inFlight.Contains(parameter ?? NoParameter);
        }
    }

    private bool TryBegin(object? parameter)
    {
        lock (gate)
        {
            return inFlight.Add(parameter ?? NoParameter);
        }
    }

    private void End(object? parameter)
    {
        lock (gate)
        {
            inFlight.Remove(parameter ?? NoParameter);
        }
    }

    public void RaiseCanExecuteChanged()
    {
        var handler = CanExecuteChanged;
        if (handler is null)
        {
            return;
        }
        // Raises may come from background tasks; host every raise on the UI thread.

        UiDispatcher.Post(() => handler(this, EventArgs.Empty));
    }

    /// <summary>
    /// Stands in for null, which HashSet keys cannot hold through this lookup path, giving
    /// parameterless calls a single lot.
    /// </summary>
    private static readonly object NoParameter = new();
}
