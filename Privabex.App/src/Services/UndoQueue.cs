namespace Privabex.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The undoable mutation kinds the undo contract defines.</summary>
public enum UndoKind
{
    TaskCompleted,
    TasksCompleted,
    TaskDeleted,
    TasksDeleted,
    TaskMoved,
    TasksMoved,
    RepeatRemoved,
    ProjectDeleted,
    TemplateDeleted,
    NoteDeleted,
}

/// <summary>One undo record: a kind, its visible message, and the mutation-reversal closure.</summary>
public sealed class UndoEntry
{
    public UndoEntry(long id, UndoKind kind, string message, DateTimeOffset queuedAt, object payload)
    {
        Id = id;
        Kind = kind;
        // A null message becomes empty. A single entry with an empty message therefore shows an
        // empty bar rather than a hidden one, since hiding keys on null.
        Message = message ?? "";
        QueuedAt = queuedAt;
        Payload = payload;
    }

    /// <summary>Insertion order within the queue; disambiguates same-tick entries for "Undo all".</summary>
    public long Id { get; }
    public UndoKind Kind { get; }
    public string Message { get; }
    public DateTimeOffset QueuedAt { get; }

    /// <summary>Instant the entry stops being undoable: five seconds after queueing.</summary>
    public DateTimeOffset ExpiresAt => QueuedAt + UndoQueue.Lifetime;

    /// <summary>
    /// Opaque reversal target: the (async) closure that inverts this entry's original mutation.
    /// Container reversals (<see cref="UndoService.Enqueue"/>'s contract) carry a
    /// <c>Func&lt;Task&gt;</c>; reconcile may introduce richer payloads.
    /// </summary>
    public object Payload { get; }
}

/// <summary>
/// The undo queue's pure data core: entries with deadlined lifetimes, "Undo"=pop last,
/// "Undo all"=pop all in reverse order, and the deadline sweep. No clock of its own, no
/// timer, no UI — time arrives as a parameter, so behavior is unit-testable without waiting
/// out real five-second lifetimes (flakiness guard the same way the offline-sync tests work).
/// <see cref="UndoService"/> layers the wall clock, the one shared timer, and visibility
/// notifications on top.
///
/// Single-threaded by contract: the UI thread drives both queueing and reversal so neither
/// contends with the page view-model reloads triggered afterwards; <see cref="UndoService"/>
/// serializes the public surface with a gate.
/// </summary>
public sealed class UndoQueue
{
    /// <summary>Each entry stays undoable exactly five seconds — the contract's one bespoke number.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    readonly List<UndoEntry> _entries = new List<UndoEntry>();
    /// <summary>
    /// Ids start at 1 and only grow for the queue's lifetime. Clear and UndoAll never reset them.
    /// </summary>
    long _nextId = 1;

    /// <summary>Live entries, oldest first. A snapshot copy — safe to enumerate while driving the queue.</summary>
    public IReadOnlyList<UndoEntry> Entries => _entries.ToList();
    public int Count => _entries.Count;
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>Appends a confirmed mutation; returns its id.</summary>
    public long Push(UndoKind kind, string message, object payload, DateTimeOffset now)
    {
        var id = _nextId++;
        // New entries always go last, in push order rather than timestamp order. A push whose now
        // is earlier than a previous one (clock set back) still counts as the newest.
        _entries.Add(new UndoEntry(id, kind, message, now, payload));
        return id;
    }

    /// <summary>Drops entries whose deadline has passed (lazy expiry). True when anything was dropped.</summary>
    public bool Expire(DateTimeOffset now) => _entries.RemoveAll(e => now >= e.ExpiresAt) > 0;

    /// <summary>
    /// Pops the most recently queued entry (top of stack) — never FIFO. Null when empty. The
    /// caller runs its payload; keeping the reversal off the pop lets "Undo all" hand the whole
    /// batch back in reverse order via <see cref="UndoAll"/>.
    /// </summary>
    public UndoEntry UndoLast()
    {
        if (_entries.Count == 0)
        {
            return null;
        }
        // The last element is the newest by push order, even if its QueuedAt is earlier than
        // another entry's.
        var top = _entries[_entries.Count - 1];
        _entries.RemoveAt(_entries.Count - 1);
        return top;
    }

    /// <summary>Pops everything, newest first ("Undo all" walks the batch in reverse).</summary>
    public IReadOnlyList<UndoEntry> UndoAll()
    {
        // The reversed copy is taken before Clear, so the returned list survives the clear. Pushes
        // 1, 2, 3 come back as 3, 2, 1.
        var reversed = _entries.AsEnumerable().Reverse().ToList();
        _entries.Clear();
        return reversed;
    }

    /// <summary>Silent clear — no message, same shape as the old undo bar's "undo window expired".</summary>
    public void Clear() => _entries.Clear();

    /// <summary>
    /// The visible message: the top entry's message; additionally suffixed
    /// "{top message} (n more)" once two or more are queued. Null when empty. The bar never
    /// reads each entry's individual message (contract: show only "the top entry's").
    /// </summary>
    public string VisibleMessage
    {
        get
        {
            if (_entries.Count == 0)
            {
                return null;
            }
            if (_entries.Count == 1)
            {
                return _entries[_entries.Count - 1].Message;
            }
            // The count excludes the top entry: three entries topped by "Task deleted" show "Task
            // deleted (2 more)".
            return _entries[_entries.Count - 1].Message + " (" + (_entries.Count - 1) + " more)";
        }
    }

    /// <summary>The dedicated "Undo all" button shows only at two-or-more enqueued entries.</summary>
    public bool ShowsUndoAll => _entries.Count >= 2;

    /// <summary>Earliest expiry across live entries (entries are immutable, so recompute after mutations).</summary>
    public DateTimeOffset? NextExpiry =>
        _entries.Count == 0 ? null : _entries.Min(e => e.ExpiresAt);
}
