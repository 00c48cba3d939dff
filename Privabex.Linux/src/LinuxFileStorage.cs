using System.Runtime.InteropServices;
using BravelyAccount;

namespace Privabex.Linux;

/// <summary>
/// The non-Windows <see cref="IBravelyStorage"/>: plain files under the user's data directory, one file per key,
/// kept private to the local user where the file system supports Unix modes.
///
/// The store identity is the root directory the files live in.
/// </summary>
public sealed class LinuxFileStorage : IBravelyStorage, IBravelyStoreIdentity
{
    /// <summary>
    /// Owner read/write only (0600); applied after each write, so a rewrite of an existing file
    /// keeps no wider mode.
    /// </summary>
    private const UnixFileMode FileMode0600 = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// Directories also need execute for the owner so the files inside can be opened; group and
    /// others get nothing.
    /// </summary>
    private const UnixFileMode DirMode0700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly string rootDir;

    /// <summary>Uses the platform default directory for the current user profile.</summary>
    public LinuxFileStorage(string appSlug)
        : this(appSlug, baseDirectory: null)
    {
    }

    /// <summary>Uses the supplied app data base directory instead of the user profile, for development and tests.</summary>
    /// <param name="appSlug">The app-specific directory name below <c>Bravely</c>.</param>
    /// <param name="baseDirectory">
    /// The XDG data base directory to use. If <c>null</c> or whitespace, the account and secret files are stored
    /// under the user's own data directory.
    /// </param>
    public LinuxFileStorage(string appSlug, string? baseDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        // Both branches end in Bravely/<appSlug>/secrets, so an override base directory keeps the
        // same layout as the default.
        var baseData = string.IsNullOrWhiteSpace(baseDirectory)
            ? ResolveRoot(appSlug)
            : Path.Combine(baseDirectory, "Bravely", appSlug, "secrets");

        // A full path, so a relative override cannot point somewhere else after the working
        // directory changes, and StoreIdentity compares equal across instances.
        rootDir = Path.GetFullPath(baseData);
    }

    /// <summary>
    /// The directory the register lives in, and what <see cref="IBravelyStoreIdentity.StoreIdentity"/> means for this
    /// backend.
    /// </summary>
    public string StoreIdentity => rootDir;

    public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);

        var path = PathForInternal(key);
        try
        {
            // Creating the directory on every write lets the first write work on a fresh profile
            // and after the folder was deleted.
            CreateDirectoryWithMode(rootDir);
            await File.WriteAllBytesAsync(path, value, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped so callers can tell it apart from a storage
            // failure.
            throw;
        }
        catch (Exception error)
        {
            // The key is sanitized in the message, so the text carries only the same characters as
            // the file name.
            throw new BravelyStorageUnavailableException(
                $"Could not write the stored record '{Sanitize(key)}'.", error);
        }

        // The mode is set after the write, so for a brief window a new file carries the process
        // umask's mode.
        TryRestrictFileMode(path);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        var path = PathForInternal(key);
        try
        {
            // Wide sharing lets a read run while another writer or a deleter holds the same file.
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 4096,
                useAsync: true);

            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
            return buffer.ToArray();
        }
        catch (FileNotFoundException)
        {
            // A missing record is reported as null, not as an error; a missing directory below
            // counts the same.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new BravelyStorageUnavailableException(
                $"Could not read the stored record '{Sanitize(key)}'.", error);
        }
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // The delete is synchronous, so cancellation is checked only once, before it starts.
        ct.ThrowIfCancellationRequested();

        var path = PathForInternal(key);
        try
        {
            // File.Delete does not throw for a file that does not exist, so only a missing
            // directory needs catching.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
            // Removing a non-existent secret is a no-op regardless of whether the parent directory exists.
        }
        catch (Exception error)
        {
            throw new BravelyStorageUnavailableException(
                $"Could not remove the stored record '{Sanitize(key)}'.", error);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns a logical secret key into its on-disk path.
    /// </summary>
    private string PathForInternal(string key)
    {
        // Keys that differ only in replaced characters map to the same file: "a/b" and "a:b" both
        // become "a_b.bin".
        var safe = Sanitize(key);
        return Path.Combine(rootDir, safe + ".bin");
    }

    private static string ResolveRoot(string appSlug)
    {
        var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Per the XDG spec, an unset or blank XDG_DATA_HOME falls back to ~/.local/share.
        var baseData = string.IsNullOrWhiteSpace(xdgData)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : xdgData;

        return Path.Combine(baseData, "Bravely", appSlug, "secrets");
    }

    private static string Sanitize(string key)
    {
        // Anything outside letters, digits, '_', '-' and '.' becomes '_', so a key cannot add a
        // path separator; ".." is still kept as is.
        return new string(key.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_')
            .ToArray());
    }

    private static void CreateDirectoryWithMode(string dir)
    {
        // An existing directory keeps whatever mode it already has; only a directory created here
        // is narrowed to 0700.
        if (Directory.Exists(dir))
        {
            return;
        }

        var info = Directory.CreateDirectory(dir);
        // Keep this private to the local user so that other local accounts cannot inspect the credential file.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try
            {
                // Set after creation, so the directory briefly has the umask-derived mode.
                info.UnixFileMode = DirMode0700;
            }
            catch
            {
                // Some filesystems, such as non-POSIX shares, cannot represent these permissions.
            }
        }
    }

    /// <summary>
    /// Best-effort local-user protection.
    /// </summary>
    private static void TryRestrictFileMode(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        // Secrets stay private to the local user where the file system supports Unix modes.
        try
        {
            // Failure to narrow the mode is swallowed; the secret is still written.
            File.SetUnixFileMode(path, FileMode0600);
        }
        catch
        {
            // Some filesystems, such as non-POSIX shares, cannot represent these permissions.
        }
    }
}
