/*
 * Provides retrying file primitives and a two-level lock shared by both stores. Reads, temp-file
 * writes and deletes retry IOException and UnauthorizedAccessException with a short growing delay.
 * A missing file reads as null, and deleting a missing file succeeds. WithLockAsync first takes an
 * in-process semaphore keyed by the full root path, then an exclusive handle on a lock file in
 * that root, and runs the action while holding both. MutateAsync and UpdateAsync are built on it;
 * UpdateAsync applies updates only when every expected key still holds its expected bytes.
 */
using System.Collections.Concurrent;

namespace BravelyAccount;

internal static class SecretFileIo
{
    /// <summary>
    /// This leaves 11 backoffs; BackoffAsync makes them total 1160 ms before the last error
    /// propagates.
    /// </summary>
    private const int MaxAttempts = 12;

    /// <summary>
    /// Entries are never removed, so each distinct root keeps one semaphore for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> LockTurns =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A caller still waiting after this long gets an IOException instead of blocking forever.
    /// </summary>
    private static readonly TimeSpan LockTurnWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// This counts callers currently queued on any root's semaphore and is read through
    /// WaitingForTurn.
    /// </summary>
    private static int waitingForTurn;

    // Must open with these exact flags: sharing read/write/delete lets
    // the writer's rename land while this read is still open.
    internal static async Task<byte[]?> ReadAsync(string path, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Because of these flags, the writer's rename can land while this read is still
                // open.
                await using var fs = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    4096,
                    useAsync: true);
                using var memory = new MemoryStream();
                await fs.CopyToAsync(memory, ct).ConfigureAwait(false);
                return memory.ToArray();
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
        }
    }

    internal static async Task WriteAsync(string path, byte[] bytes, CancellationToken ct)
    {
        // The directory is not created here; callers run this inside WithLockAsync, which creates
        // the root first.
        var dir = Path.GetDirectoryName(path)!;
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // The temp file lives in the same directory, and the target is replaced only after the
            // new bytes are fully written and flushed.
            var tmp = Path.Combine(dir, Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
            try
            {
                // CreateNew fails on an existing name instead of overwriting another writer's temp
                // file.
                await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, useAsync: true))
                {
                    await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
                    await fs.FlushAsync(ct).ConfigureAwait(false);
                }
                File.Move(tmp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                TryDelete(tmp);   // the next attempt mints a fresh name
                await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
            catch
            {
                // A non-transient error, or a failure on the last attempt, removes the temp file
                // and rethrows the original exception.
                TryDelete(tmp);
                throw;
            }
        }
    }

    internal static async Task DeleteAsync(string path, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // File.Delete does not throw for a missing file, but it does throw
                // DirectoryNotFoundException when the folder is gone.
                File.Delete(path);
                return;
            }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
        }
    }

    internal static int WaitingForTurn => Volatile.Read(ref waitingForTurn);

    internal static async Task<T> WithLockAsync<T>(string root, Func<Task<T>> action, CancellationToken ct)
    {
        // The root must exist before the lock file can be created in it.
        Directory.CreateDirectory(root);

        // Two stores can be on one path in one process, so this turn is
        // per storage root, never per store instance.
        var turn = LockTurns.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));
        // The counter is raised before waiting and lowered in the finally block, whether the wait
        // enters, times out or is cancelled.
        Interlocked.Increment(ref waitingForTurn);
        bool entered;
        try
        {
            // WaitAsync returns false on timeout and throws when ct is cancelled.
            entered = await turn.WaitAsync(LockTurnWait, ct).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref waitingForTurn);
        }
        if (!entered)
        {
            throw new IOException("Another writer in this process still holds the secret store's lock.");
        }
        try
        {
            var lockPath = Path.Combine(root, ".storage.lock");
            FileStream lockFile;
            for (var attempt = 1; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // FileShare.None makes a second opener, such as another process on the same
                    // root, fail with IOException until this handle closes.
                    lockFile = new FileStream(
                        lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (IOException) when (attempt < MaxAttempts)
                {
                    await BackoffAsync(attempt, ct).ConfigureAwait(false);
                }
            }

            // The file handle closes when the action ends, even on an exception, before the
            // semaphore is released.
            using (lockFile)
            {
                return await action().ConfigureAwait(false);
            }
        }
        finally
        {
            turn.Release();
        }
    }

    internal static Task MutateAsync(string root, Func<Task> action, CancellationToken ct)
        => WithLockAsync(root, async () => { await action().ConfigureAwait(false); return true; }, ct);

    internal static Task<bool> UpdateAsync(
        string root,
        IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates,
        Func<string, Task<byte[]?>> read,
        Func<string, byte[], Task> write,
        Func<string, Task> remove,
        CancellationToken ct)
        => WithLockAsync(root, async () =>
        {
            // The precondition has to read what is there now, under the lock.
            foreach (var (key, value) in expected)
            {
                // A key listed in expected but not in updates is only checked, never changed.
                if (!Equal(await read(key).ConfigureAwait(false), value))
                    return false;
            }

            foreach (var (key, value) in updates)
            {
                // Each update key must also appear in expected; otherwise an ArgumentException is
                // thrown.
                if (!expected.ContainsKey(key))
                    throw new ArgumentException("Every update requires an expected value.");

                // A null update value deletes the key.
                if (value is null) await remove(key).ConfigureAwait(false);
                else await write(key, value).ConfigureAwait(false);
            }

            return true;
        }, ct);

    internal static bool Equal(byte[]? left, byte[]? right)
        => left is null || right is null ? left is null && right is null : left.AsSpan().SequenceEqual(right);

    private static bool IsTransient(Exception ex) =>
        ex is IOException or UnauthorizedAccessException;

    private static Task BackoffAsync(int attempt, CancellationToken ct) =>
        Task.Delay(Math.Min(attempt * 20, 150), ct);

    private static void TryDelete(string path)
    {
        // A leftover temp file never matches a key's path, so a failed cleanup is ignored.
        try { File.Delete(path); } catch { /* best effort */ }
    }
}
