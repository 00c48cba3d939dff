namespace Privabex.App.Services;

/// <summary>
/// Very short editor cooldown after a drop settles. This only prevents the
/// release of the drag click from opening a task; handles and controls never
/// receive this shared suppression and remain immediate.
/// </summary>
public sealed class DragActivationGate
{
    /// <summary>Ignore an activation arriving within this window of drop completion.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    /// <summary>Release a stuck suppression if a drag never reports its final state.</summary>
    public static readonly TimeSpan MaxDrag = TimeSpan.FromSeconds(10);

    private readonly Func<DateTimeOffset> _now;
    private bool _dragging;
    private DateTimeOffset _beganAt;
    private DateTimeOffset _endedAt = DateTimeOffset.MinValue;

    public DragActivationGate(Func<DateTimeOffset>? now = null)
    {
        // The clock can be injected so the time windows can be driven deterministically. The
        // default is UTC, which is unaffected by local clock changes.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public static DragActivationGate Shared { get; } = new();

    /// <summary>HTML5 drag has actually begun after a lifecycle gesture passed its threshold.</summary>
    public void DragBegan()
    {
        _dragging = true;
        _beganAt = _now();
    }

    /// <summary>Fresh pointer input proves any earlier drag suppression is no longer valid.</summary>
    public void PointerPressed()
    {
        _dragging = false;
        // MinValue makes the settle window already elapsed, so a new press allows activation
        // immediately.
        _endedAt = DateTimeOffset.MinValue;
    }

    /// <summary>Dropped, cancelled, or otherwise finished; starts the editor cooldown.</summary>
    public void DragEnded()
    {
        _dragging = false;
        _endedAt = _now();
    }

    public bool AllowsActivation
    {
        get
        {
            var now = _now();
            // A drag older than MaxDrag stops blocking activation, so a drag that never reports
            // its end cannot lock out opening tasks.
            if (_dragging && now - _beganAt < MaxDrag)
            {
                return false;
            }
            // Activation is allowed only once Settle has passed since the drop. An activation 200
            // ms after DragEnded is ignored, while one at 300 ms is allowed.
            return now - _endedAt >= Settle;
        }
    }
}
