namespace Privabex.App.Services;

/// <summary>Coalesces concurrent stack rebuilds into one in-flight operation. While a rebuild is
/// in flight, <see cref="RebuildAsync"/> returns that same task rather than tearing down and
/// rebuilding again ("rebuild-and-await"). Eager
/// rebuild-on-wake must never run in parallel with a trigger rebuild, and a
/// rebuild started by a later account switch must not knock out one a trigger already began.</summary>
/// <remarks>
/// The latch is not exclusive by construction — it is a slot holding at most one in-flight
/// operation, cleared only when that operation finishes (success or failure). Two callers racing
/// on an empty latch serialize on the lock and the second observes the first's published
/// operation; out-of-order delivery cannot publish two.
/// </remarks>
public sealed class AccountStackLatch<TAccount> where TAccount : class
{
    private readonly object _gate = new();
    private Task<TAccount>? _inFlight;

    /// <summary>Whether a rebuild is in flight right now. A diagnostic and UI hint — callers act
    /// on the task <see cref="RebuildAsync"/> returns, never on a stale read of this.</summary>
    public bool IsRebuilding
    {
        get
        {
            // Read under the lock to pair with the writes in RebuildAsync and Release; the value
            // can be stale as soon as it returns.
            lock (_gate) { return _inFlight != null; }
        }
    }

    /// <summary>Starts a rebuild unless one is already in flight, in which case it returns that
    /// in-flight task unchanged — <paramref name="current"/> and <paramref name="disposeOld"/>
    /// are then never invoked by this caller. Otherwise: if there is an existing account, dispose
    /// it then build the replacement, complete the shared task with the result on success or with
    /// the error on failure, and clear the latch either way.</summary>
    public Task<TAccount> RebuildAsync(Func<TAccount?> current, Func<TAccount, ValueTask> disposeOld,
        Func<Task<TAccount>> buildNew)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(disposeOld);
        ArgumentNullException.ThrowIfNull(buildNew);

        TaskCompletionSource<TAccount> flight;
        lock (_gate)
        {
            // An in-flight rebuild is shared as is; this caller's delegates are dropped, so a
            // later switch cannot replace work a trigger already began.
            if (_inFlight is { } running) return running;
            // Continuations run asynchronously so awaiters of the shared task do not resume inline
            // inside RunAsync while it is still finishing.
            flight = new TaskCompletionSource<TAccount>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Publishing under the lock is what makes a second racing caller see this task instead
            // of starting its own.
            _inFlight = flight.Task;
        }

        // Fire-and-forget is acceptable because RunAsync catches every exception and routes it
        // into the shared task.
        _ = RunAsync(flight, current, disposeOld, buildNew);
        return flight.Task;
    }

    private async Task RunAsync(TaskCompletionSource<TAccount> flight, Func<TAccount?> current,
        Func<TAccount, ValueTask> disposeOld, Func<Task<TAccount>> buildNew)
    {
        try
        {
            // The old account is disposed before the new one is built, so at no point are two live
            // accounts held; with no current account, disposal is skipped.
            if (current() is { } existing) await disposeOld(existing);
            var fresh = await buildNew();
            // The latch is cleared before the result is set, so a continuation that immediately
            // calls RebuildAsync starts a fresh rebuild rather than getting this finished task
            // back.
            Release();
            flight.SetResult(fresh);
        }
        catch (Exception ex)
        {
            // A failed dispose or build still frees the latch; otherwise every later rebuild would
            // return the same faulted task.
            Release();
            flight.SetException(ex);
        }
    }

    private void Release()
    {
        lock (_gate) { _inFlight = null; }
    }
}
