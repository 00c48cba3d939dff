namespace BravelyAccountGtk;

/// <summary>
/// The account library's own way back onto the GTK thread, also the app's views' dispatcher. The
/// host hands it the same enqueue delegate it gives the app (a GLib idle source), so library
/// widgets never depend on the app's dispatcher.
/// </summary>
public static class UiDispatcher
{
    static Action<Action>? _enqueue;

    /// <summary>Called once at startup, on the GTK thread.</summary>
    public static void Initialize(Action<Action> enqueue)
    {
        _enqueue = enqueue ?? throw new ArgumentNullException(nameof(enqueue));
    }

    /// <summary>
    /// Enqueues the action on the main loop once Initialize has run, from the GTK thread too, so
    /// it runs after the current turn: several changes in one turn then lead to one posted update.
    /// Before Initialize it runs inline. A throw is swallowed on both paths so a widget update
    /// never faults its caller or the main loop.
    /// </summary>
    public static void Post(Action action)
    {
        if (action is null) return;
        void Run()
        {
            try { action(); } catch { /* the widget is gone or mid-teardown */ }
        }
        if (_enqueue is { } enqueue)
            enqueue(Run);
        else
            Run();
    }
}
