using System.Globalization;
using System.IO;
using System.Text;
using BravelyAccount.Diagnostics;

namespace Privabex.App.Logging;

/// <summary>
/// The Diagnostic Log's single home. Five levels -- Trace, Debug, Info, Warn,
/// Error. Every entry goes into a 200-entry in-memory ring buffer and to a
/// current size-bounded daily log file; Warn/Error also enters the broader
/// Error Firehose pipeline. The default minimum level is
/// <see cref="LogLevel.Info"/> -- Trace/Debug are in the enum and flow when
/// enabled but are not emitted by default; a deliberately-scoped verbose mode
/// (<see cref="SetVerbose"/>) raises the effective level.
/// </summary>
public static class AppLog
{
    public const int RingCapacity = 200;
    public const int RetentionDays = 7;
    /// <summary>
    /// This is 5 * 1024 * 1024 = 5,242,880 bytes per segment file.
    /// </summary>
    public const long MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Gate guards the ring, the file segment state, the minimum level and the verbose expiry.
    /// Every file append happens inside it, and Flush depends on that.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<DiagnosticLogEntry> Ring = new(RingCapacity);

    /// <summary>
    /// While this is null, entries still reach the ring and the Firehose, but no file is written.
    /// </summary>
    private static string? _logDir;           // null until Initialize runs
    private static DateTime _currentDayUtc;   // the UTC date the current segment belongs to
    private static int _currentSequence;
    private static long _currentBytes;
    private static LogLevel _minimumLevel = LogLevel.Info;
    private static DateTime? _verboseExpiresUtc;

    // ---- Verbose mode ----

    /// <summary>
    /// Enable or disable the bounded verbose diagnostic mode. On raises the
    /// minimum level to Trace so Trace/Debug flow into the ring and file for
    /// the duration; Off returns it to Info. If <paramref name="expiresUtc"/>
    /// is null and on, defaults to 24 hours from now; the mode turns itself
    /// off once that time has passed.
    /// </summary>
    public static void SetVerbose(bool on, DateTime? expiresUtc = null)
    {
        lock (Gate)
        {
            if (on)
            {
                // With no expiry given, verbose mode lasts 24 hours from the moment it is switched
                // on.
                _verboseExpiresUtc = expiresUtc ?? DateTime.UtcNow.AddHours(24);
                _minimumLevel = LogLevel.Trace;
                return;
            }
            _verboseExpiresUtc = null;
            _minimumLevel = LogLevel.Info;
        }
    }

    public static bool IsVerboseActive()
    {
        lock (Gate)
        {
            // Checking also clears verbose mode once its expiry has passed, so the minimum level
            // drops back to Info.
            if (_verboseExpiresUtc is null) return false;
            if (DateTime.UtcNow < _verboseExpiresUtc.Value) return true;
            // Expired: clear and go back to Info.
            _verboseExpiresUtc = null;
            _minimumLevel = LogLevel.Info;
            return false;
        }
    }

    // ---- Initialization ----

    /// <summary>
    /// Called once at app startup with the app's config directory.
    /// Idempotent is not guaranteed -- call only once.
    /// </summary>
    public static void Initialize(string configDir)
    {
        // A blank directory leaves file output off without reporting it.
        if (string.IsNullOrWhiteSpace(configDir)) return;
        try
        {
            var logDir = Path.Combine(configDir, "logs");
            Directory.CreateDirectory(logDir);
            lock (Gate)
            {
                _logDir = logDir;
                _currentDayUtc = DateTime.UtcNow.Date;
                _currentSequence = 0;
                // The sequence restarts at 0 on every launch, so a second launch on the same day
                // keeps appending to the base file. The existing length counts toward the cap.
                _currentBytes = CurrentFileLength();
                PruneOldFiles();
            }
            // This goes through the normal Write path. It is filtered by the minimum level like
            // any other entry.
            Info("AppLog", "Logging initialized.");
        }
        catch
        {
            // Any failure during setup turns file output off. The ring keeps working.
            _logDir = null;
        }
    }

    // ---- Logging entry points ----

    public static void Trace(string category, string message) =>
        Write(LogLevel.Trace, category, message, null);

    public static void Debug(string category, string message) =>
        Write(LogLevel.Debug, category, message, null);

    public static void Info(string category, string message) =>
        Write(LogLevel.Info, category, message, null);

    public static void Warn(string category, string message, Exception? ex = null) =>
        Write(LogLevel.Warn, category, message, ex);

    public static void Error(string category, string message, Exception? ex = null) =>
        Write(LogLevel.Error, category, message, ex);

    // ---- Snapshot for the diagnostics bundle ----

    /// <summary>The current ring buffer contents, oldest first.</summary>
    public static IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        lock (Gate) return Ring.ToArray();
    }

    /// <summary>
    /// The newest <paramref name="max"/> ring entries, oldest first, read
    /// under a single lock acquisition.
    /// </summary>
    public static IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        // A zero or negative max returns an empty list.
        if (max <= 0) return Array.Empty<DiagnosticLogEntry>();
        lock (Gate)
        {
            // For example, with 200 entries and max 50, the first 150 are skipped and the newest
            // 50 come back.
            return Ring.Count <= max
                ? Ring.ToArray()
                : Ring.Skip(Ring.Count - max).ToArray();
        }
    }

    /// <summary>
    /// Acquires and immediately releases the logging lock, returning once
    /// every previously-enqueued line has been written (all file writes
    /// happen inside that same lock).
    /// </summary>
    public static void Flush()
    {
        try
        {
            // An empty lock is enough here because every append finishes before Gate is released.
            lock (Gate) { }
        }
        catch
        {
            // never let a flush failure propagate
        }
    }

    // ---- Internals ----

    private static void Write(LogLevel level, string category, string message, Exception? ex)
    {
        // An empty message with no exception is dropped. A whitespace-only message is still
        // logged.
        if (string.IsNullOrEmpty(message) && ex is null) return;

        DiagnosticLogEntry entry;
        lock (Gate)
        {
            // Enforce verbose expiry and the minimum level under a single
            // lock acquisition.
            if (_verboseExpiresUtc is not null && DateTime.UtcNow >= _verboseExpiresUtc.Value)
            {
                _verboseExpiresUtc = null;
                _minimumLevel = LogLevel.Info;
            }
            if (level < _minimumLevel) return;
        }

        // The entry is built outside the lock. Under contention, entries can therefore reach the
        // ring in a different order from their timestamps.
        var ts = DateTime.UtcNow;
        entry = new DiagnosticLogEntry(
            Ts: ts.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            Level: LevelName(level),
            Category: category,
            Msg: LogRedaction.Redact(message),
            ExceptionType: ex?.GetType().Name,
            ExceptionMessage: ex is null ? null : LogRedaction.Redact(ex.Message)
        );

        // Append to ring + file under the single lock.
        lock (Gate)
        {
            // The oldest entries are dropped so the ring never holds more than RingCapacity.
            Ring.Enqueue(entry);
            while (Ring.Count > RingCapacity) Ring.Dequeue();
            AppendToFile(entry);
        }

        // Mirror Warn/Error into the generic Error Firehose pipeline.
        if (level >= LogLevel.Warn)
        {
            // This runs outside the lock, and only for Warn and Error. If Shared is null, nothing
            // is forwarded.
            ErrorFirehoseClient.Shared?.Observe(
                level >= LogLevel.Error ? "error" : "warn",
                entry.Category, entry.Msg, ex);
        }
    }

    private static void AppendToFile(DiagnosticLogEntry entry)
    {
        if (_logDir is null) return;
        try
        {
            // The line format is "<Ts> <level> <Category>: <Msg>", followed by " | Type: message"
            // when there is an exception.
            var line = $"{entry.Ts} {entry.Level} {entry.Category}: {entry.Msg}";
            if (!string.IsNullOrEmpty(entry.ExceptionType))
                line += " | " + entry.ExceptionType + ": " + entry.ExceptionMessage;
            line = LogRedaction.Redact(line);

            // On the first write of a new UTC day, the sequence resets to the base file and old
            // files are pruned.
            var todayUtc = DateTime.UtcNow.Date;
            if (todayUtc != _currentDayUtc)
            {
                _currentDayUtc = todayUtc;
                _currentSequence = 0;
                _currentBytes = CurrentFileLength();
                PruneOldFiles();
            }

            // The newline is counted by length, so on Windows a 100-byte line counts as 102.
            var lineBytes = Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
            // The segment rolls over before writing, so a file stays within MaxFileBytes. A single
            // line larger than the cap is still written, alone in a new segment.
            if (_currentBytes + lineBytes > MaxFileBytes)
            {
                _currentSequence++;
                // If that segment already exists from an earlier launch, it is appended to and its
                // length counts toward the cap. A full one rolls over again on the next write.
                _currentBytes = CurrentFileLength();
            }

            var path = CurrentFilePath();
            File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            _currentBytes += lineBytes;
        }
        catch
        {
            // Never let a logging failure propagate.
        }
    }

    /// <summary>Path of the current segment: privabex-2026-07-04.log, then .1.log, .2.log, ...</summary>
    private static string CurrentFilePath()
    {
        // The name uses the UTC date and the invariant culture, so segment names do not depend on
        // the local clock or locale.
        var day = _currentDayUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var name = _currentSequence == 0 ? $"privabex-{day}.log" : $"privabex-{day}.{_currentSequence}.log";
        return Path.Combine(_logDir!, name);
    }

    private static long CurrentFileLength()
    {
        try
        {
            var path = CurrentFilePath();
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }
        catch { return 0; }
    }

    private static void PruneOldFiles()
    {
        if (_logDir is null) return;
        try
        {
            var dir = new DirectoryInfo(_logDir);
            if (!dir.Exists) return;
            // Pruning goes by last-write time, not the date in the file name. A file last touched
            // 7 or fewer whole days ago is kept.
            var cutoffUtc = DateTime.UtcNow.Date.AddDays(-RetentionDays);
            // Delete files whose last-write date is before the cutoff.
            foreach (var file in dir.EnumerateFiles("privabex-*.log"))
            {
                try
                {
                    // A file that fails to delete is left for the next sweep.
                    if (file.LastWriteTimeUtc < cutoffUtc) file.Delete();
                }
                catch { /* one file locked/unreadable shouldn't stop the sweep */ }
            }
        }
        catch { /* dir unreadable shouldn't stop startup */ }
    }

    /// <summary>
    /// Any unknown level value is written as "info".
    /// </summary>
    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => "trace",
        LogLevel.Debug => "debug",
        LogLevel.Info => "info",
        LogLevel.Warn => "warn",
        LogLevel.Error => "error",
        _ => "info",
    };
}
