/*
 * Chooses a secret store for an app and keeps every secret file path inside a fixed data
 * directory. CreateDefault returns the DPAPI-backed store on Windows. Elsewhere it returns a
 * plaintext file store only when an environment variable marks a development or test run, and
 * otherwise it throws. BuildSecretsRoot derives the per-app secrets folder and ResolveSecretPath
 * maps a key to a file in it. Both stores build their paths through these two methods.
 */
namespace BravelyAccount;

public static class BravelyStorageFactory
{
    public const string ScopePrefix = "BravelyAccount";

    /// <summary>
    /// One of these naming a dev or test environment is enough; a production value in another
    /// variable does not cancel that match.
    /// </summary>
    private static readonly string[] EnvironmentVariableNames =
    {
        "BRAVELY_ACCOUNT_ENVIRONMENT",
        "DOTNET_ENVIRONMENT",
        "ASPNETCORE_ENVIRONMENT",
    };

    /// <summary>
    /// Creates the portable developer/test fallback. Plaintext is opt-in here;
    /// <see cref="CreateDefault(string)"/> is the production-safe default.
    /// </summary>
    internal static IBravelyStorage CreateFile(string appSlug, string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        // A blank base directory is rejected because FileStorage would quietly replace it with
        // XDG_DATA_HOME or LocalApplicationData/share.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        return new FileStorage(appSlug, baseDirectory);
    }

    public static IBravelyStorage CreateDefault(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        // Windows always gets DPAPI, whatever the environment variables say.
        if (OperatingSystem.IsWindows())
            return new DpapiStorage(appSlug);

        // An unset variable counts as production, so plaintext storage needs an explicit opt-in.
        if (IsExplicitDevelopmentOrTestEnvironment())
            return new FileStorage(appSlug);

        throw new PlatformNotSupportedException(
            "BravelyAccount default storage is only production-safe on Windows because it uses DPAPI. " +
            "No secure non-Windows storage adapter is available in this package. Pass a secure " +
            "IBravelyStorage implementation for production non-Windows clients, or set " +
            "BRAVELY_ACCOUNT_ENVIRONMENT, DOTNET_ENVIRONMENT, or ASPNETCORE_ENVIRONMENT to " +
            "Development, Test, or Testing for local dev/test plaintext file storage.");
    }

    internal static bool IsExplicitDevelopmentOrTestEnvironment()
    {
        foreach (var name in EnvironmentVariableNames)
        {
            if (IsDevelopmentOrTest(Environment.GetEnvironmentVariable(name)))
                return true;
        }

        return false;
    }

    private static bool IsDevelopmentOrTest(string? value)
    {
        // Null, empty or whitespace, as for an unset variable, never counts as dev or test.
        if (string.IsNullOrWhiteSpace(value)) return false;

        return value.Equals("Development", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Test", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Testing", StringComparison.OrdinalIgnoreCase);
    }

    internal static string BuildSecretsRoot(string baseDir, string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        var bravelyRoot = Path.GetFullPath(Path.Combine(baseDir, "Bravely"));
        // The trailing separator stops a sibling folder from passing the prefix test:
        // "/data/Bravely2/x" starts with "/data/Bravely" but not with "/data/Bravely/".
        var bravelyRootPrefix = bravelyRoot.EndsWith(Path.DirectorySeparatorChar)
            ? bravelyRoot
            : bravelyRoot + Path.DirectorySeparatorChar;
        // GetFileName keeps only the last segment of the slug, so "a/b" becomes "b"; GetFullPath
        // then resolves any ".." that remains.
        var candidate = Path.GetFullPath(
            Path.Combine(bravelyRoot, Path.GetFileName(appSlug), "secrets"));

        // With the slug "..", the candidate resolves to baseDir/secrets, which lies outside
        // bravelyRoot, so this throws.
        if (!candidate.StartsWith(bravelyRootPrefix, StringComparison.Ordinal))
            throw new ArgumentException("Resolved secrets root escapes the Bravely data directory.", nameof(appSlug));

        return candidate;
    }

    internal static string ResolveSecretPath(string rootDir, string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        // Every character other than a letter, digit, '_', '-' or '.' becomes '_'. For example,
        // "user:1/token" becomes "user_1_token" and the file is "user_1_token.bin".
        var safeKey = new string(key.Select(c =>
            char.IsLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_').ToArray());
        var rootPrefix = rootDir.EndsWith(Path.DirectorySeparatorChar)
            ? rootDir
            : rootDir + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(rootDir, Path.GetFileName(safeKey) + ".bin"));

        // This is a second guard after sanitizing: a key of ".." gives "...bin", which still
        // resolves inside the root and passes.
        if (!candidate.StartsWith(rootPrefix, StringComparison.Ordinal))
            throw new ArgumentException("Resolved secret path escapes the storage root.", nameof(key));

        return candidate;
    }
}
