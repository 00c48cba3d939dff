/*
 * Limits diagnostic uploads to one per terminate reason per hour, keeping a map from reason to the
 * Unix-seconds time of its last recorded upload. ShouldUpload reads that map, and RecordUpload
 * stamps the current time and writes the whole map back as JSON. Both calls lock on one object and
 * share a cache that is filled on the first call, so the file is read at most once per instance. A
 * missing, unreadable or malformed file counts as no history.
 */
using System.Text.Json;

namespace Privabex.App.Services;

public sealed class DiagnosticThrottle
{
    public const string ThrottleFileName = "diagnostic-throttle.json";
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string filePath;
    private readonly Action<string, string> writeFile;
    private readonly Func<string, string?> readFile;
    private readonly Func<DateTimeOffset> now;
    private readonly object sync = new();
    /// <summary>
    /// Null until the first Load; every later call reuses this map instead of rereading the file.
    /// </summary>
    private Dictionary<string, long>? cache;

    public DiagnosticThrottle(
        string? filePath = null,
        Action<string, string>? writeFile = null,
        Func<string, string?>? readFile = null,
        Func<DateTimeOffset>? now = null)
    {
        this.filePath = filePath ?? Path.Combine(AppPaths.ConfigDir, ThrottleFileName);
        this.writeFile = writeFile ?? DefaultSecureWrite;
        this.readFile = readFile ?? DefaultRead;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    private static string? DefaultRead(string path)
    {
        try
        {
            // A null result tells Load there is no stored history.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static void DefaultSecureWrite(string path, string contents)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, contents);
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // Owner read and write only; this is skipped on Windows, where Unix file modes do
                // not apply.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
            // best-effort permission tightening only; never fail the write over it
        }
    }

    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            if (!map.TryGetValue(terminateReason, out var ts)) return true;
            var elapsed = now() - DateTimeOffset.FromUnixTimeSeconds(ts);
            // A time in the future, for example after the clock moved back, allows the upload.
            // Otherwise, with an upload recorded at 10:00, a check at 10:59 is blocked and one at
            // 11:00 is allowed.
            return elapsed < TimeSpan.Zero || elapsed >= Window;
        }
    }

    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            map[terminateReason] = now().ToUnixTimeSeconds();
            Persist(map);
        }
    }

    private Dictionary<string, long> Load()
    {
        if (cache is not null) return cache;
        var raw = readFile(filePath);
        if (string.IsNullOrWhiteSpace(raw))
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
            return cache;
        }
        try
        {
            cache = JsonSerializer.Deserialize<Dictionary<string, long>>(raw, JsonOptions)
                ?? new Dictionary<string, long>(StringComparer.Ordinal);
        }
        catch
        {
            // With corrupt JSON every reason is allowed until RecordUpload overwrites the file.
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
        }
        return cache;
    }

    private void Persist(Dictionary<string, long> map)
    {
        // The cache is set before the write, so a failed write still throttles in memory for this
        // instance.
        cache = map;
        try
        {
            var json = JsonSerializer.Serialize(map, JsonOptions);
            writeFile(filePath, json);
        }
        catch
        {
            // best-effort
        }
    }
}
