using System.Runtime.CompilerServices;

namespace BravelyAccount;

/// <summary>
/// The lane every call to one underlying store runs on. A call that outlives its caller's budget
/// is kept: it goes on running, the lane counts it until it ends, and when a kept call ends the
/// lane tells its observers the stall has cleared.
/// </summary>
internal sealed class StorageLane
{
    private static readonly ConditionalWeakTable<IBravelyStorage, StorageLane> Lanes = new();

    private readonly object gate = new();
    private readonly List<WeakReference<IStallObserver>> observers = new();
    private readonly HashSet<Task> kept = new();
    private readonly HashSet<Task> stalled = new();
    private TaskCompletionSource idle = NewIdle(completed: true);

    /// <summary>The clock storage waits are measured on.</summary>
    internal static TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>One lane per underlying store instance.</summary>
    internal static StorageLane For(IBravelyStorage storage) =>
        Lanes.GetValue(storage is BoundedStorage bounded ? bounded.Inner : storage, static _ => new StorageLane());

    /// <summary>
    /// The identity a store reports through IBravelyStoreIdentity; null when it reports none.
    /// </summary>
    internal static string? IdentityOf(IBravelyStorage storage) => storage switch
    {
        BoundedStorage bounded => IdentityOf(bounded.Inner),
        IBravelyStoreIdentity identity => identity.StoreIdentity,
        _ => null,
    };

    /// <summary>Completes when no kept call is running.</summary>
    internal Task WhenKeptIdle
    {
        get { lock (gate) return idle.Task; }
    }

    internal void Observe(IStallObserver observer)
    {
        lock (gate) observers.Add(new WeakReference<IStallObserver>(observer));
    }

    /// <summary>Counts work as kept until it ends.</summary>
    internal void Keep(Task work) => Track(work, stall: false);

    /// <summary>Work that outlived its caller's wait: when it ends, the observers hear the stall cleared.</summary>
    internal void Stalled(Task work) => Track(work, stall: true);

    private void Track(Task work, bool stall)
    {
        bool added;
        lock (gate)
        {
            if (stall) stalled.Add(work);
            added = kept.Add(work);
            if (added && kept.Count == 1) idle = NewIdle(completed: false);
        }
        if (added)
            work.ContinueWith(Release, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void Release(Task work)
    {
        TaskCompletionSource? nowIdle = null;
        var toTell = new List<IStallObserver>();
        lock (gate)
        {
            kept.Remove(work);
            if (kept.Count == 0) nowIdle = idle;
            if (stalled.Remove(work))
            {
                observers.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in observers)
                    if (w.TryGetTarget(out var o)) toTell.Add(o);
            }
        }
        nowIdle?.TrySetResult();
        foreach (var observer in toTell)
        {
            try { observer.OnStallCleared(); }
            catch (Exception) { }
        }
    }

    private static TaskCompletionSource NewIdle(bool completed)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed) tcs.TrySetResult();
        return tcs;
    }
}
