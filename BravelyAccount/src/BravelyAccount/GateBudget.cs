namespace BravelyAccount;

/// <summary>
/// How long one public call may spend waiting on storage and locks. Enter opens the call's
/// budget on the async flow (a nested Enter joins the outer one); every bounded wait asks Limit
/// for what is left and charges what it waited. A restore flight keeps its own instance, shared
/// by every caller that joins it, whose Waited total they watch.
/// </summary>
internal sealed class GateBudget
{
    internal static readonly TimeSpan DefaultStorage = BravelyAccountManager.DefaultStorageTimeout;
    internal static readonly TimeSpan DefaultSessionLock = BravelyAccountManager.DefaultSessionLockTimeout;

    private static readonly AsyncLocal<CallBudget?> Current = new();
    private static readonly AsyncLocal<GateBudget?> CurrentFlight = new();

    private readonly object gate = new();
    private readonly List<(TimeSpan Limit, TaskCompletionSource Reached)> watchers = new();
    private TimeSpan waited;

    /// <summary>Total storage wait charged to this flight so far.</summary>
    internal TimeSpan Waited
    {
        get { lock (gate) return waited; }
    }

    /// <summary>Reached completes once Waited reaches limit.</summary>
    internal Watch WatchWaited(TimeSpan limit)
    {
        var watch = new Watch(this, limit);
        lock (gate)
        {
            if (waited >= limit) watch.Signal.TrySetResult();
            else watchers.Add((limit, watch.Signal));
        }
        return watch;
    }

    private void Add(TimeSpan spent)
    {
        List<TaskCompletionSource> reached = new();
        lock (gate)
        {
            waited += spent;
            for (var i = watchers.Count - 1; i >= 0; i--)
            {
                if (waited < watchers[i].Limit) continue;
                reached.Add(watchers[i].Reached);
                watchers.RemoveAt(i);
            }
        }
        foreach (var signal in reached) signal.TrySetResult();
    }

    /// <summary>The smaller of wanted and what the current call has left (never negative).</summary>
    internal static TimeSpan Limit(TimeSpan wanted)
    {
        var call = Current.Value;
        if (call is null) return wanted;
        var left = call.Limit - call.Spent;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        return left < wanted ? left : wanted;
    }

    /// <summary>Opens the call's budget; inside another call's budget it joins that one.</summary>
    internal static IDisposable Enter(TimeSpan limit, TimeProvider clock)
    {
        if (Current.Value is not null) return Scope.Empty;
        Current.Value = new CallBudget(limit, clock);
        return new Scope(() => Current.Value = null);
    }

    /// <summary>Charges the time until disposal to the call and the flight on this flow.</summary>
    internal static IDisposable BeginWait()
    {
        var clock = Current.Value?.Clock ?? StorageLane.Clock;
        var started = clock.GetTimestamp();
        return new Scope(() => Charge(clock.GetElapsedTime(started)));
    }

    /// <summary>Storage waits on this flow are charged to the flight as well.</summary>
    internal static IDisposable EnterFlight(GateBudget flight)
    {
        var outer = CurrentFlight.Value;
        CurrentFlight.Value = flight;
        return new Scope(() => CurrentFlight.Value = outer);
    }

    internal static void Charge(TimeSpan spent)
    {
        if (spent <= TimeSpan.Zero) return;
        if (Current.Value is { } call) call.Spent += spent;
        CurrentFlight.Value?.Add(spent);
    }

    private sealed class CallBudget(TimeSpan limit, TimeProvider clock)
    {
        internal TimeSpan Limit { get; } = limit;
        internal TimeProvider Clock { get; } = clock;
        internal TimeSpan Spent { get; set; }
    }

    internal sealed class Watch : IDisposable
    {
        private readonly GateBudget owner;

        internal Watch(GateBudget owner, TimeSpan limit)
        {
            this.owner = owner;
            Limit = limit;
        }

        internal TimeSpan Limit { get; }
        internal TaskCompletionSource Signal { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task Reached => Signal.Task;

        public void Dispose()
        {
            lock (owner.gate) owner.watchers.RemoveAll(w => ReferenceEquals(w.Reached, Signal));
        }
    }

    private sealed class Scope(Action? close) : IDisposable
    {
        internal static readonly Scope Empty = new(null);
        private Action? close = close;

        public void Dispose() => Interlocked.Exchange(ref close, null)?.Invoke();
    }
}
