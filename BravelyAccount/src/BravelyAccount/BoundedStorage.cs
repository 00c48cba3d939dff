namespace BravelyAccount;

/// <summary>
/// Wraps the store a manager was given: every call waits at most the caller's storage budget
/// (GateBudget.Limit of the timeout) on the store's lane. A call that does not answer in time
/// reads as an unavailable store (BravelyStorageUnavailableException) and goes on running as a
/// stalled call on the lane.
/// </summary>
internal sealed class BoundedStorage : IAtomicBravelyStorage, IBravelySetAsideStorage
{
    private readonly TimeSpan timeout;
    private readonly TimeProvider clock;

    internal BoundedStorage(IBravelyStorage inner, TimeSpan timeout, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(inner);
        Inner = inner is BoundedStorage bounded ? bounded.Inner : inner;
        Lane = StorageLane.For(Inner);
        this.timeout = timeout;
        this.clock = clock;
    }

    internal IBravelyStorage Inner { get; }

    internal StorageLane Lane { get; }

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) =>
        WaitKeptAsync(Run(s => s.SetSecretAsync(key, value, CancellationToken.None)), ct);

    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) =>
        WaitKeptAsync(Inner.GetSecretAsync(key, CancellationToken.None), ct);

    public Task RemoveSecretAsync(string key, CancellationToken ct = default) =>
        WaitKeptAsync(Run(s => s.RemoveSecretAsync(key, CancellationToken.None)), ct);

    public Task<bool> TryUpdateSecretsAsync(
        IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates,
        CancellationToken ct = default) =>
        WaitKeptAsync(StorageTransaction.TryCompareAndUpdateAsync(Inner, expected!, updates, CancellationToken.None), ct);

    /// <summary>A store that cannot set values aside moves nothing.</summary>
    public Task<IReadOnlyList<string>> SetAsideUnreadableAsync(IReadOnlyList<string> keys, CancellationToken ct = default) =>
        Inner is IBravelySetAsideStorage setAside
            ? WaitKeptAsync(setAside.SetAsideUnreadableAsync(keys, CancellationToken.None), ct)
            : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>Starts work on the store that runs to its end, however long its callers wait.</summary>
    internal Task<T> Keep<T>(Func<IBravelyStorage, Task<T>> work)
    {
        var task = work(Inner);
        Lane.Keep(task);
        return task;
    }

    /// <summary>
    /// Waits for work within the caller's budget; past it, throws BravelyStorageUnavailableException
    /// and leaves the work running as a stall on the lane.
    /// </summary>
    internal async Task<T> WaitKeptAsync<T>(Task<T> work, CancellationToken ct)
    {
        if (work.IsCompleted) return await work.ConfigureAwait(false);
        using (GateBudget.BeginWait())
        {
            try
            {
                return await work.WaitAsync(GateBudget.Limit(timeout), clock, ct).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                Lane.Stalled(work);
                throw new BravelyStorageUnavailableException("The secret store did not answer in time.", ex);
            }
        }
    }

    private async Task<bool> Run(Func<IBravelyStorage, Task> work)
    {
        await work(Inner).ConfigureAwait(false);
        return true;
    }
}
