namespace BravelyAccount;

/// <summary>
/// Cross-platform plaintext storage fallback for development and test.
/// Stores each secret as a binary file under
/// <c>{XDG_DATA_HOME or LocalApplicationData/share}/Bravely/{appSlug}/secrets/</c>.
///
/// SECURITY: There is no encryption and no OS-level ACL hardening.
/// Not a replacement for DPAPI secret storage in a GUI client.
/// </summary>
internal sealed class FileStorage : IAtomicBravelyStorage
{
    private readonly string rootDir;

    internal string StorageRoot => rootDir;

    public FileStorage(string appSlug)
        : this(appSlug, baseDirectory: null)
    {
    }

    public FileStorage(string appSlug, string? baseDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        // Without an explicit base directory, XDG_DATA_HOME is used, and
        // failing that LocalApplicationData/share.
        var baseDir = baseDirectory;
        // A whitespace-only baseDirectory falls through to XDG_DATA_HOME, but an empty or unset
        // XDG_DATA_HOME is required before LocalApplicationData/share is used. A whitespace-only
        // XDG value is kept as it is.
        if (string.IsNullOrWhiteSpace(baseDir))
            baseDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(baseDir))
            baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "share");

        rootDir = BravelyStorageFactory.BuildSecretsRoot(baseDir, appSlug);
    }

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        => SecretFileIo.MutateAsync(rootDir,
            () => SecretFileIo.WriteAsync(PathFor(key), value, ct), ct);

    /// <summary>
    /// Unlike DpapiStorage, this returns stored bytes as they are and never throws
    /// BravelyStorageUnreadableException.
    /// </summary>
    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
        => SecretFileIo.ReadAsync(PathFor(key), ct);

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
        => SecretFileIo.MutateAsync(rootDir,
            () => SecretFileIo.DeleteAsync(PathFor(key), ct), ct);

    public Task<bool> TryUpdateSecretsAsync(
        IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates,
        CancellationToken ct = default)
        => SecretFileIo.UpdateAsync(
            rootDir, expected, updates,
            key => GetSecretAsync(key, ct), (key, value) => SecretFileIo.WriteAsync(PathFor(key), value, ct),
            key => SecretFileIo.DeleteAsync(PathFor(key), ct), ct);

    private string PathFor(string key) => BravelyStorageFactory.ResolveSecretPath(rootDir, key);
}
