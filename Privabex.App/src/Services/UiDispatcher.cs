namespace Privabex.App.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The one way off-thread work touches the UI. Every ViewModel's cached display collections
/// (<c>AreaCounts</c>, <c>Projects</c>, <c>Tasks</c> of the Inbox/Trash page models, the
/// Projects view's project lists) are plain <c>ObservableCollection</c>s, and a *synchronous*
/// <c>ReloadAsync()</c> clears and repopulates them in place. Such reloads run on the
/// ThreadPool, so the Avalonia host enqueues them back onto the UI thread through this.
/// Centralizing it keeps the app's thread-affinity contract visible: UI-bound view-model state
/// is mutated on the composition root's dispatcher thread, and nowhere else. Before this was
/// explicit, <c>ObservableCollection</c>'s unsynchronized internals raced — an "Observable
/// collection has been modified while it is being enumerated" console assert, and a
/// low-probability <c>AccessViolationException</c> inside generated Avalonia code
/// (<c>BoundsProperty.SetupGetter</c>) when binding bound a collection mid-mutation.
/// </summary>
public static class UiDispatcher
{
    /// <summary>
    /// -1 means Initialize has not run yet. In that state IsOnUiThread reports true, so every call
    /// runs inline.
    /// </summary>
    static int _uiThreadId = -1;
    static Action<Action> _enqueue;

    /// <summary>Told of an exception a posted action threw (CrashHandler logs it); null = none.</summary>
    internal static Action<Exception>? UnhandledException;

    /// <summary>
    /// Registers the host's "run this on the UI thread" delegate (Avalonia: composition root's
    /// <c>UiThread.Post</c>). Called once at startup, on the UI thread.
    /// </summary>
    public static void Initialize(Action<Action> enqueue)
    {
        _enqueue = enqueue ?? throw new ArgumentNullException(nameof(enqueue));
        // The thread id is captured from the caller, so Initialize must run on the UI thread
        // itself. Calling it from a worker would make that worker count as the UI thread.
        _uiThreadId = Thread.CurrentThread.ManagedThreadId;
    }

    /// <summary>True on the thread that called <see cref="Initialize"/>.</summary>
    public static bool IsOnUiThread =>
        _uiThreadId == -1 || Thread.CurrentThread.ManagedThreadId == _uiThreadId;

    /// <summary>
    /// Runs <paramref name="action"/> on the UI thread — inline when already there, otherwise
    /// enqueued (fire-and-forget). No host registered (unit tests, tooling): runs inline, which
    /// is the right semantics off-app.
    /// </summary>
    public static void Post(Action action)
    {
        // A null action is ignored rather than thrown, here and in both InvokeAsync overloads.
        if (action == null)
        {
            return;
        }
        var enqueue = _enqueue;
        if (enqueue is null || IsOnUiThread)
        {
            // Inline exceptions are swallowed, so a Post caller never learns of a failure. Use
            // InvokeAsync when the outcome matters.
            try { action(); } catch (Exception ex) { UnhandledException?.Invoke(ex); /* never fault the caller */ }
            return;
        }
        // The action is wrapped before it is enqueued, so an exception on the UI thread never
        // escapes into the host's dispatcher loop.
        enqueue(() => { try { action(); } catch (Exception ex) { UnhandledException?.Invoke(ex); /* disposed-view-model race: caller is gone */ } });
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the UI thread and awaits its completion (inline when
    /// already there) — the awaitable sibling of <see cref="Post"/> for off-thread work that
    /// must mutate UI-bound state but needs to know when the mutation (e.g. a full
    /// <c>ReloadAsync</c>) has landed, such as the About page's one-shot update probe before it
    /// publishes its phase. A synchronous action's exceptions propagate to the awaiter.
    /// </summary>
    public static Task InvokeAsync(Action action)
    {
        if (action == null)
        {
            return Task.CompletedTask;
        }
        var enqueue = _enqueue;
        if (enqueue is null || IsOnUiThread)
        {
            // A throw becomes a faulted task instead of propagating, so the awaiter sees failures
            // the same way on the inline path and the dispatched path.
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }
        // RunContinuationsAsynchronously keeps the awaiter's continuation from running inline on
        // the UI thread inside TrySetResult.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        enqueue(() =>
        {
            try { action(); tcs.TrySetResult(); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the UI thread and awaits the task it returns — for a UI
    /// action that must observe an async result (e.g. a click → prompt flow awaiting its
    /// confirm/cancel). Async sibling of the synchronous overload.
    /// </summary>
    public static Task InvokeAsync(Func<Task> action)
    {
        if (action == null)
        {
            return Task.CompletedTask;
        }
        var enqueue = _enqueue;
        if (enqueue is null || IsOnUiThread)
        {
            // The inline path returns the action's own task, so its completion and faults pass
            // straight through. Only a synchronous throw before its first await gets wrapped here.
            try { return action(); }
            catch (Exception ex) { return Task.FromException(ex); }
        }
        // Off-thread: the enqueued lambda captures every exception into the completion source,
        // so firing it without observing it has no unobserved-exception path.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        enqueue(async () =>
        {
            try { await action().ConfigureAwait(false); tcs.TrySetResult(); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }
}
