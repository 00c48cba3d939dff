namespace Privabex.App.Services;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privabex.App.Logging;

/// <summary>
/// The singleton watcher over <see cref="UndoQueue"/>: owns the wall clock, the ONE shared
/// tick timer armed to the earliest pending expiry (never one timer per entry), the
/// Undo / Undo-all entry points, and the visibility notifications the bar and the pages'
/// Ctrl+Z handlers subscribe to. Deadlines are wall-clock-absolute (<see cref="DateTimeOffset"/>)
/// and re-checked lazily on every tick, enqueue, and consult — a timer that runs late can
/// only under-report, never keep an entry alive past its true deadline. <see cref="Tick"/> is
/// exposed so tests drive expiry deterministically with an injected clock instead of waiting
/// out the five-second lifetimes.
/// </summary>
public sealed class UndoService : System.IDisposable
{
    readonly object _gate = new object();
    readonly UndoQueue _queue = new UndoQueue();
    readonly Func<DateTimeOffset> _clock;
    readonly bool _useTimer;
    Timer _timer;
    bool _disposed;

    /// <param name="clock">Injectable wall clock (tests); defaults to <see cref="DateTimeOffset.UtcNow"/>.</param>
    /// <param name="useTimer">
    /// True (the app) drives the queue from the shared tick timer; false (reconcile / unit tests)
    /// keeps expiry fully caller-driven through <see cref="Tick"/> — no timer, so tests never need
    /// to out-wait a real five-second <see cref="UndoQueue.Lifetime"/>.
    /// </param>
    public UndoService(Func<DateTimeOffset> clock = null, bool useTimer = true)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _useTimer = useTimer;
    }

    /// <summary>Fires when pending-status visibility changes (entry queued, undone, or expired).</summary>
    public event Action Changed;

    /// <summary>
    /// Fires on each undo use with its kind and whether it was "Undo all" — the reconcile
    /// channel's <c>undo_used</c> telemetry hook.
    /// </summary>
    public event Action<UndoKind, bool> Used;

    /// <summary>The bar's visible message — the top entry's only, never each entry's. Null = hidden.</summary>
    public string VisibleMessage
    {
        get { lock (_gate) { return _queue.VisibleMessage; } }
    }

    /// <summary>True at two-or-more enqueued entries — the dedicated "Undo all" control's gate criterion.</summary>
    public bool ShowsUndoAll
    {
        get { lock (_gate) { return _queue.ShowsUndoAll; } }
    }

    public bool HasEntries
    {
        get { lock (_gate) { return !_queue.IsEmpty; } }
    }

    public int Count
    {
        get { lock (_gate) { return _queue.Count; } }
    }

    /// <summary>
    /// The single mutation→entry gateway (container side): call only after the mutation
    /// committed. <paramref name="reverse"/> carries the closure that inverts it and re-reloads
    /// the page; queueing it arms the shared five-second expiry timer. A no-op once disposed.
    /// </summary>
    public void Enqueue(UndoKind kind, string message, Func<Task> reverse)
    {
        if (reverse == null)
        {
            throw new ArgumentNullException(nameof(reverse));
        }
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            var now = _clock();
            // Expiring before pushing keeps dead entries out of the "(n more)" count and the Undo
            // all gate on the next read.
            _queue.Expire(now);
            _queue.Push(kind, message, reverse, now);
            // Re-arming after every push points the one shared timer at the earliest deadline
            // across all live entries.
            ArmTimer_locked(now);
        }
        // Changed is raised after the gate is released, so subscriber work never runs while the
        // lock is held.
        RaiseChanged();
    }

    /// <summary>Ctrl+Z / "Undo": runs the newest entry's reversal. No-op when empty — the key is swallowed by the pages.</summary>
    public async Task UndoLastAsync()
    {
        UndoEntry entry;
        lock (_gate)
        {
            // Expiring first means Ctrl+Z never revives an entry whose five seconds have already
            // passed, even if the timer has not fired yet.
            _queue.Expire(_clock());
            entry = _queue.UndoLast();
            ArmTimer_locked(_clock());
        }
        // Changed fires even when the queue was empty and nothing was popped.
        RaiseChanged();
        if (entry == null)
        {
            return;
        }
        // Used and telemetry fire before the reversal runs, so a reversal that later fails is
        // still counted.
        RaiseUsed(entry.Kind, all: false);
        await RunAsync(entry).ConfigureAwait(false);
    }

    /// <summary>"Undo all": pops every live entry and runs the reversals newest-first.</summary>
    public async Task UndoAllAsync()
    {
        IReadOnlyList<UndoEntry> batch;
        lock (_gate)
        {
            _queue.Expire(_clock());
            batch = _queue.UndoAll();
            ArmTimer_locked(_clock());
        }
        RaiseChanged();
        if (batch.Count == 0)
        {
            return;
        }
        // batch[0] is the newest entry, so an "Undo all" reports only the newest entry's kind.
        RaiseUsed(batch[0].Kind, all: true);
        foreach (var entry in batch)
        {
            // Reversals run one at a time, each awaited, newest first. A failing reversal is
            // logged inside RunAsync, and the remaining ones still run.
            await RunAsync(entry).ConfigureAwait(false);
        }
    }

    /// <summary>New mutation / memo eviction: drop everything without running reversals or fallbacks (reload truth wins).</summary>
    public void Clear()
    {
        bool wasEmpty;
        lock (_gate)
        {
            wasEmpty = _queue.IsEmpty;
            _queue.Clear();
            // Clear tears the timer down directly. The next Enqueue creates a fresh one.
            _timer?.Dispose();
            _timer = null;
        }
        // Changed fires only when entries were actually dropped.
        if (!wasEmpty)
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// Shared-timer callback + the lazy deadline pass: drops every entry past its deadline into
    /// silent expiry and re-arms to the next. Public so tests drive expiry without real waits.
    /// </summary>
    public void Tick()
    {
        bool expired;
        lock (_gate)
        {
            var now = _clock();
            // Tick also runs as the System.Threading.Timer callback on a thread-pool thread. When
            // it does, Changed is raised off the UI thread.
            expired = _queue.Expire(now);
            ArmTimer_locked(now);
        }
        if (expired)
        {
            RaiseChanged();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose raises no Changed event. After this flag is set, Enqueue does nothing and
            // ArmTimer_locked returns early, so a timer callback already in flight cannot re-arm.
            _disposed = true;
            _queue.Clear();
            _timer?.Dispose();
            _timer = null;
        }
    }

    static async Task RunAsync(UndoEntry entry)
    {
        // Payloads that are not Func<Task> are skipped without error. Enqueue always stores a
        // Func<Task>.
        if (!(entry.Payload is Func<Task> reverse))
        {
            return;
        }
        try
        {
            await reverse().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The reversal itself failed: log and move on — the next reload reflects whatever
            // state the mutation left.
            AppLog.Warn("undo", $"Undo of {entry.Kind} failed.", ex);
        }
    }

    // --- shared tick timer ----------------------------------------------

    void ArmTimer_locked(DateTimeOffset now)
    {
        if (!_useTimer || _disposed)
        {
            return;
        }
        var next = _queue.NextExpiry;
        if (next == null)
        {
            // An empty queue tears the timer down, so no callback fires with nothing left to
            // expire.
            _timer?.Dispose();
            _timer = null;
            return;
        }
        // The small grace keeps a single timer safely ahead of every entry expiring at once
        // (an "Undo all" batch): all of them are past-deadline by the time Tick re-checks.
        var due = next.Value - now;
        // A deadline already in the past fires promptly. Timer rejects negative due times other
        // than infinite.
        if (due < TimeSpan.Zero)
        {
            due = TimeSpan.Zero;
        }
        // For example, an earliest expiry 4.98 s away gives a due time of 5.00 s. Tick then finds
        // now at or past ExpiresAt, which satisfies Expire's >= test.
        due += TimeSpan.FromMilliseconds(20);
        if (_timer == null)
        {
            // The timer is one-shot because the period is infinite. Each firing is re-armed
            // explicitly through Tick.
            _timer = new Timer(_ => Tick(), null, due, Timeout.InfiniteTimeSpan);
        }
        else
        {
            _timer.Change(due, Timeout.InfiniteTimeSpan);
        }
    }

    void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { /* never let a subscriber's fault break the queue */ }
    }

    void RaiseUsed(UndoKind kind, bool all)
    {
        try { Used?.Invoke(kind, all); } catch { }
        ViewsTelemetry.Track(
            "undo_used",
            new System.Collections.Generic.Dictionary<string, object>
            {
                ["kind"] = UndoCopy.AnalyticsKind(kind),
                ["all"] = all,
            });
    }
}
