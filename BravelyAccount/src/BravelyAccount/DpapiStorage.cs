/*
 * Stores each secret as a file encrypted with DPAPI for the current Windows user, using entropy
 * derived from the per-app scope string. Writes, removals, conditional updates and set-aside run
 * under SecretFileIo's per-root lock; reads do not take it. Optional protect and unprotect
 * delegates replace the DPAPI calls. A decryption failure surfaces as
 * BravelyStorageUnreadableException, and SetAsideUnreadableAsync moves such files into a
 * sub-folder so that those keys then read as absent.
 */
using System.Security.Cryptography;

namespace BravelyAccount;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DpapiStorage : IAtomicBravelyStorage, IBravelySetAsideStorage
{
    /// <summary>
    /// Files here sit one level below the root, so no key's path (always root/name.bin) reaches
    /// them.
    /// </summary>
    internal const string SetAsideDirectoryName = "set-aside";

    private readonly string scope;
    private readonly string rootDir;
    private readonly byte[] entropy;
    private readonly Func<byte[], byte[]> unprotect;
    private readonly Func<byte[], byte[]>? protect;

    internal string StorageRoot => rootDir;

    public DpapiStorage(string appSlug)
        : this(appSlug, baseDirectory: null)
    {
    }

    internal DpapiStorage(
        string appSlug,
        string? baseDirectory,
        Func<byte[], byte[]>? unprotect = null,
        Func<byte[], byte[]>? protect = null)
    {
        scope = BravelyStorageFactory.ScopePrefix + "." + appSlug;
        // Decryption needs the same entropy, so ciphertext written under another app slug does not
        // decrypt here.
        entropy = System.Text.Encoding.UTF8.GetBytes(scope);
        // Unprotect falls back to DPAPI independently of protect, so a caller may replace only one
        // direction.
        this.unprotect = unprotect ??
            (bytes => ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser));
        this.protect = protect;

        rootDir = BravelyStorageFactory.BuildSecretsRoot(
            baseDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            appSlug);
    }

    /// <summary>
    /// The whole of WriteCoreAsync runs inside the lock, including encryption.
    /// </summary>
    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        => SecretFileIo.MutateAsync(rootDir, () => WriteCoreAsync(key, value, ct), ct);

    private Task WriteCoreAsync(string key, byte[] value, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);

        // With an injected protect delegate, writes work on any OS.
        if (protect is null && !OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DpapiStorage requires Windows.");

        // Encrypt once, before the first attempt: a retry must write the
        // same ciphertext, not re-roll it.
        var ciphertext = protect is not null
            ? protect(value)
            : ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);

        return SecretFileIo.WriteAsync(PathFor(key), ciphertext, ct);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        // The read takes no lock; the share flags in ReadAsync let it overlap a concurrent write
        // or delete.
        var ciphertext = await SecretFileIo.ReadAsync(PathFor(key), ct).ConfigureAwait(false);
        if (ciphertext is null)
            return null;

        try
        {
            return unprotect(ciphertext);
        }
        catch (CryptographicException ex)
        {
            // DPAPI decryption failures are permanent unless the OS secret
            // store itself is repaired. They are reported as a distinct
            // error because an unreadable session must not be silently
            // converted to a signed-out one.
            throw new BravelyStorageUnreadableException(key, ex);
        }
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
        => SecretFileIo.MutateAsync(rootDir, () => SecretFileIo.DeleteAsync(PathFor(key), ct), ct);

    /// <summary>
    /// Reads go through GetSecretAsync, so expected values are compared as plaintext. Writes call
    /// WriteCoreAsync rather than SetSecretAsync because the lock is already held, and re-entering
    /// the per-root semaphore would wait 30 seconds and then throw.
    /// </summary>
    public Task<bool> TryUpdateSecretsAsync(
        IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates,
        CancellationToken ct = default)
        => SecretFileIo.UpdateAsync(
            rootDir, expected, updates,
            key => GetSecretAsync(key, ct), (key, value) => WriteCoreAsync(key, value, ct),
            key => SecretFileIo.DeleteAsync(PathFor(key), ct), ct);

    public Task<IReadOnlyList<string>> SetAsideUnreadableAsync(
        IReadOnlyList<string> keys,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        return SecretFileIo.WithLockAsync(rootDir, async () =>
        {
            // Duplicate keys and live valid values stay exactly where they are.
            // Only undecryptable ciphertext leaves the key namespace.
            var unreadable = new List<(string Key, string Path)>();
            // Each key is checked once, and keys with no file are skipped.
            foreach (var key in keys.Distinct(StringComparer.Ordinal))
            {
                var path = PathFor(key);
                var ciphertext = await SecretFileIo.ReadAsync(path, ct).ConfigureAwait(false);
                if (ciphertext is null) continue;

                try
                {
                    // The decrypted bytes are discarded; only whether decryption throws matters.
                    unprotect(ciphertext);
                }
                catch (CryptographicException)
                {
                    unreadable.Add((key, path));
                }
            }

            // When nothing is unreadable, any earlier set-aside batch is kept.
            if (unreadable.Count == 0)
                return Array.Empty<string>();

            var setAsideRoot = Path.Combine(rootDir, SetAsideDirectoryName);
            // Any prior set-aside batch is replaced rather than left to
            // accumulate forever.
            if (Directory.Exists(setAsideRoot))
            {
                // Only files directly inside the folder are removed; subfolders are left as they
                // are.
                foreach (var priorFile in Directory.GetFiles(setAsideRoot))
                    File.Delete(priorFile);
            }

            Directory.CreateDirectory(setAsideRoot);

            foreach (var item in unreadable)
            {
                // For example, root/abc.bin moves to root/set-aside/abc.bin, and a later
                // GetSecretAsync for that key returns null.
                File.Move(item.Path, Path.Combine(setAsideRoot, Path.GetFileName(item.Path)), overwrite: true);
            }

            // The keys are returned as the caller gave them, not as sanitized file names, in
            // first-seen order.
            return (IReadOnlyList<string>)unreadable.Select(item => item.Key).ToList();
        }, ct);
    }

    private string PathFor(string key) => BravelyStorageFactory.ResolveSecretPath(rootDir, key);
}
