/*
 * Gives every request the same DPoPSigner once loading finishes. The load constructor runs loading
 * on the thread pool, and a failed load falls back to the process-wide in-memory key for
 * processKeyScope. Settle keeps only the first signer, under gate, and then completes settled.
 * Dispose fails any pending waiters.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount;

/// <summary>
/// Loads the signing key in the background and hands out one signer for
/// every request once it settles, falling back to an in-memory key when
/// loading fails.
/// </summary>
internal sealed class DeferredDPoPSigner : IDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters from running inline inside Settle or Dispose.
    /// </summary>
    private readonly TaskCompletionSource<DPoPSigner> settled =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IBravelyStorage? processKeyScope;
    private readonly Action<DPoPSigner>? onSettled;
    private DPoPSigner? current;
    private bool disposed;

    internal DeferredDPoPSigner(DPoPSigner injected)
    {
        current = injected;
        settled.SetResult(injected);
    }

    internal DeferredDPoPSigner(Func<Task<DPoPSigner>> load, IBravelyStorage processKeyScope, Action<DPoPSigner> onSettled)
    {
        this.processKeyScope = processKeyScope;
        this.onSettled = onSettled;
        // Not awaited, because SettleFromLoadAsync catches load failures itself.
        _ = SettleFromLoadAsync(load);
    }

    internal DPoPSigner? Current
    {
        get
        {
            lock (gate) { return current; }
        }
    }

    internal Task WhenSettled => settled.Task;

    private async Task SettleFromLoadAsync(Func<Task<DPoPSigner>> load)
    {
        DPoPSigner result;
        try
        {
            result = await Task.Run(load).ConfigureAwait(false);
        }
        catch (Exception)
        {
            result = DPoPSigner.InMemoryFor(processKeyScope!, "key_load_failed");
        }
        Settle(result);
    }

    internal Task<DPoPSigner> GetAsync(CancellationToken ct)
    {
        var snapshot = Current;
        // WaitAsync cancels only this caller's wait, never the loading.
        return snapshot is not null ? Task.FromResult(snapshot) : settled.Task.WaitAsync(ct);
    }

    private void Settle(DPoPSigner candidate)
    {
        lock (gate)
        {
            // A late candidate, or one that arrives after disposal, is disposed so its key isn't
            // leaked.
            if (current is not null || disposed)
            {
                candidate.Dispose();
                return;
            }
            current = candidate;
        }

        // Callback exceptions are swallowed so waiters still receive the signer.
        try { onSettled?.Invoke(candidate); }
        catch (Exception) { }

        settled.TrySetResult(candidate);
    }

    public void Dispose()
    {
        DPoPSigner? toDispose;
        lock (gate)
        {
            disposed = true;
            toDispose = current;
        }
        settled.TrySetException(new ObjectDisposedException(nameof(BravelyAccountManager)));
        toDispose?.Dispose();
    }
}
