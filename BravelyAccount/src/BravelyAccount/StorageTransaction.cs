using System.Runtime.CompilerServices;

namespace BravelyAccount;

/// <summary>
/// A store that can apply several updates at once, only while every expected key still holds
/// the expected bytes (null: absent).
/// </summary>
public interface IAtomicBravelyStorage : IBravelyStorage
{
    Task<bool> TryUpdateSecretsAsync(
        IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates,
        CancellationToken ct = default);
}

/// <summary>
/// A store that can move values it cannot decrypt out of the key namespace, keeping them.
/// </summary>
public interface IBravelySetAsideStorage
{
    Task<IReadOnlyList<string>> SetAsideUnreadableAsync(IReadOnlyList<string> keys, CancellationToken ct = default);
}

/// <summary>
/// Missing: nothing stored. Found: Value holds the bytes. Unavailable: the store failed, and
/// Unreadable tells a value that exists but cannot be decrypted.
/// </summary>
public readonly record struct StorageReadResult(StorageReadStatus Status, byte[]? Value, bool Unreadable);

/// <summary>
/// Set aside: moved out of the way. Superseded: no longer unreadable when looked at again (another
/// writer replaced or removed it). Exhausted: still unreadable where it was.
/// </summary>
public sealed record SetAsideOutcome(
    IReadOnlyList<string> SetAside,
    IReadOnlyList<string> Superseded,
    IReadOnlyList<string> Exhausted)
{
    public static readonly SetAsideOutcome Nothing = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>The keys whose slots are free of unreadable bytes now.</summary>
    public IReadOnlyList<string> Resolved => SetAside.Concat(Superseded).ToList();
}

public static class BravelyStorageExtensions
{
    /// <summary>
    /// Reads one value without throwing for store failures: an unreadable value and a failing
    /// store both read as Unavailable, never as Missing. Cancellation still throws.
    /// </summary>
    public static async Task<StorageReadResult> ReadSecretAsync(this IBravelyStorage storage, string key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        try
        {
            var value = await storage.GetSecretAsync(key, ct).ConfigureAwait(false);
            return value is null
                ? new StorageReadResult(StorageReadStatus.Missing, null, false)
                : new StorageReadResult(StorageReadStatus.Found, value, false);
        }
        catch (BravelyStorageUnreadableException)
        {
            return new StorageReadResult(StorageReadStatus.Unavailable, null, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new StorageReadResult(StorageReadStatus.Unavailable, null, false);
        }
    }

    public static Task<bool> TryCompareAndUpdateAsync(
        this IBravelyStorage storage,
        IReadOnlyDictionary<string, byte[]?> expected,
        IEnumerable<KeyValuePair<string, byte[]?>> updates,
        CancellationToken ct = default)
        => StorageTransaction.TryCompareAndUpdateAsync(storage, expected, updates, ct);
}

internal static class StorageTransaction
{
    /// <summary>
    /// Stores without their own compare-and-swap are serialized per instance in this process.
    /// </summary>
    private static readonly ConditionalWeakTable<IBravelyStorage, SemaphoreSlim> PlainStoreTurns = new();

    /// <summary>
    /// Applies the updates (null deletes) only while every expected key holds the expected bytes;
    /// false, with nothing written, on any mismatch.
    /// </summary>
    internal static async Task<bool> TryCompareAndUpdateAsync(
        IBravelyStorage storage,
        IReadOnlyDictionary<string, byte[]?> expected,
        IEnumerable<KeyValuePair<string, byte[]?>> updates,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(updates);
        var changes = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
        foreach (var (key, value) in updates)
            changes[key] = value;

        if (storage is IAtomicBravelyStorage atomic)
            return await atomic.TryUpdateSecretsAsync(expected!, changes, ct).ConfigureAwait(false);

        // A plain store: compare and write under this process's turn for the instance. Another
        // process writing the same store in between is not seen.
        var turn = PlainStoreTurns.GetValue(storage, static _ => new SemaphoreSlim(1, 1));
        await turn.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var (key, value) in expected)
            {
                if (!SecretFileIo.Equal(await storage.GetSecretAsync(key, ct).ConfigureAwait(false), value))
                    return false;
            }

            foreach (var (key, value) in changes)
            {
                if (value is null) await storage.RemoveSecretAsync(key, ct).ConfigureAwait(false);
                else await storage.SetSecretAsync(key, value, ct).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            turn.Release();
        }
    }

    /// <summary>
    /// Moves the unreadable values among keys aside. Null when the store cannot set values
    /// aside, so the caller counts every key as exhausted.
    /// </summary>
    internal static async Task<SetAsideOutcome?> SetAsideOrSupersedeAsync(
        IBravelyStorage storage, IReadOnlyList<string> keys, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (storage is not IBravelySetAsideStorage setAsideStore)
            return null;

        var moved = await setAsideStore.SetAsideUnreadableAsync(keys, ct).ConfigureAwait(false);
        var superseded = new List<string>();
        var exhausted = new List<string>();
        foreach (var key in keys.Distinct(StringComparer.Ordinal).Except(moved, StringComparer.Ordinal))
        {
            if ((await storage.ReadSecretAsync(key, ct).ConfigureAwait(false)).Unreadable)
                exhausted.Add(key);
            else
                superseded.Add(key);
        }

        return new SetAsideOutcome(moved, superseded, exhausted);
    }

    /// <summary>
    /// Writes record under key as kept work on the store's lane, trying again (backing off from
    /// one second to thirty) while keepGoing holds, until a read returns the record. False once
    /// keepGoing stops it first.
    /// </summary>
    internal static Task<bool> KeepReplacing(BoundedStorage storage, string key, byte[] record, Func<bool> keepGoing) =>
        storage.Keep(async inner =>
        {
            var delay = TimeSpan.FromSeconds(1);
            while (keepGoing())
            {
                try
                {
                    await inner.SetSecretAsync(key, record, CancellationToken.None).ConfigureAwait(false);
                    if (SecretFileIo.Equal(await inner.GetSecretAsync(key, CancellationToken.None).ConfigureAwait(false), record))
                        return true;
                }
                catch (Exception)
                {
                    // The store refused this try; the next one runs after the backoff.
                }
                await Task.Delay(delay, StorageLane.Clock).ConfigureAwait(false);
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
            }
            return false;
        });
}
