namespace BravelyAccountGtk;

/// <summary>
/// The account library's own way back onto the GTK thread. The host hands it the same enqueue
/// delegate it gives the app (a GLib idle source), so library widgets never depend on the app's
/// dispatcher.
/// </summary>
public static class UiDispatcher
{
    /// <summary>-1 until Initialize runs; every Post then runs inline.</summary>
    static int _uiThreadId = -1;
    static Action<Action>? _enqueue;

    /// <summary>Called once at startup, on the GTK thread, which becomes the UI thread.</summary>
    public static void Initialize(Action<Action> enqueue)
    {
        _enqueue = enqueue ?? throw new ArgumentNullException(nameof(enqueue));
        _uiThreadId = Environment.CurrentManagedThreadId;
    }

    /// <summary>
    /// Runs the action inline on the UI thread (or before Initialize), else enqueues it. A throw
    /// is swallowed on both paths so a widget update never faults its caller or the main loop.
    /// </summary>
    public static void Post(Action action)
    {
        if (action is null) return;
        void Run()
        {
            try { action(); } catch { /* the widget is gone or mid-teardown */ }
        }
        if (_enqueue is { } enqueue && _uiThreadId != Environment.CurrentManagedThreadId)
            enqueue(Run);
        else
            Run();
    }
}
