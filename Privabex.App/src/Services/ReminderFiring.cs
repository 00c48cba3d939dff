using System.Globalization;

namespace Privabex.App.Services;

/// <summary>
/// Remembers which reminders the app has already shown, so a fire is delivered
/// ONCE however it's noticed.
///
/// The set is keyed by identifier + fire time, not the identifier alone — a
/// repeating reminder keeps its identifier through every fire.
///
/// Entries older than <see cref="Retention"/> are pruned, so the record
/// doesn't grow without bound.
/// </summary>
public sealed class ReminderFiring
{
    /// <summary>How late a reminder may be noticed and still be shown.</summary>
    public static readonly TimeSpan CatchUp = TimeSpan.FromMinutes(15);

    /// <summary>How long a remembered fire is kept before it is pruned.</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(2);

    private readonly object _gate = new();
    private readonly Dictionary<string, long> _handled = new(StringComparer.Ordinal);

    /// <summary>True when the fire is due, no more than <see cref="CatchUp"/>
    /// late, and not yet handled; records it as handled.</summary>
    public bool ShouldFire(string identifier, DateTimeOffset fireAt, DateTimeOffset now)
    {
        // A fire is refused before it is due, and again once it is a full 15 minutes late. For
        // example, a fire at 09:00 shows from 09:00 up to, but not including, 09:15.
        if (now < fireAt || now - fireAt >= CatchUp)
            return false;

        // The check and the record happen in one atomic step. Of two concurrent callers for the
        // same fire, only one gets true.
        lock (_gate)
            return _handled.TryAdd(Key(identifier, fireAt), fireAt.UtcTicks);
    }

    /// <summary>
    /// This records a fire without the lateness window, so that fire will never be shown
    /// afterwards.
    /// </summary>
    public void Remember(string identifier, DateTimeOffset fireAt)
    {
        lock (_gate)
            _handled[Key(identifier, fireAt)] = fireAt.UtcTicks;
    }

    /// <summary>True when this exact fire (identifier AND fire time) has
    /// already been shown.</summary>
    public bool WasHandled(string identifier, DateTimeOffset fireAt)
    {
        lock (_gate)
            return _handled.ContainsKey(Key(identifier, fireAt));
    }

    /// <summary>Drops one fire from the set, so a later run is free to notice
    /// it again.</summary>
    public void Forget(string identifier, DateTimeOffset fireAt)
    {
        lock (_gate)
            _handled.Remove(Key(identifier, fireAt));
    }

    /// <summary>Forgets every remembered fire.</summary>
    public void Clear()
    {
        lock (_gate)
            _handled.Clear();
    }

    /// <summary>Removes every entry whose fire time is older than
    /// <see cref="Retention"/>, and returns how many it removed.</summary>
    public int Prune(DateTimeOffset now)
    {
        // Pruning compares the fire time, not the time it was recorded. For example, with now at
        // noon on the 3rd, any fire before noon on the 1st is dropped.
        var cutoff = (now - Retention).UtcTicks;
        lock (_gate)
        {
            // The stale keys are gathered before removal because a Dictionary can't be changed
            // while it is being enumerated.
            var stale = _handled.Where(e => e.Value < cutoff).Select(e => e.Key).ToList();
            foreach (var key in stale)
                _handled.Remove(key);
            return stale.Count;
        }
    }

    public int Count
    {
        get { lock (_gate) return _handled.Count; }
    }

    /// <summary>Writes the record down, one <c>ticks&lt;tab&gt;key</c> line
    /// each. Best-effort: a failure is logged and otherwise ignored.</summary>
    public void Save(string path)
    {
        try
        {
            List<string> lines;
            // The lines are copied under the lock, and the file is written outside it, so slow
            // disk I/O doesn't block callers.
            lock (_gate)
                lines = _handled.Select(e => e.Value.ToString(CultureInfo.InvariantCulture) + "\t" + e.Key).ToList();

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllLines(path, lines);
        }
        catch (Exception ex)
        {
            Logging.AppLog.Warn("reminders", "Could not save the record of delivered reminders.", ex);
        }
    }

    /// <summary>Begins from a saved record — one that will not load simply begins
    /// empty.</summary>
    public static ReminderFiring Load(string path, DateTimeOffset now)
    {
        var firing = new ReminderFiring();
        try
        {
            if (!File.Exists(path))
                return firing;

            foreach (var line in File.ReadAllLines(path))
            {
                var sep = line.IndexOf('\t');
                // Lines with no tab, an empty tick field or an empty key are skipped. A key may
                // contain further tabs because only the first tab splits the line.
                if (sep <= 0 || sep == line.Length - 1)
                    continue;

                if (long.TryParse(line.AsSpan(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                    firing._handled[line[(sep + 1)..]] = ticks;
            }

            // Pruning on load drops fires already past Retention before the record is used.
            firing.Prune(now);
        }
        catch (Exception ex)
        {
            Logging.AppLog.Warn("reminders", "Could not read the record of delivered reminders; starting empty.", ex);
        }
        return firing;
    }

    /// <summary>Identifier + fire time. Two occurrences of one repeating
    /// reminder are separate fires and must not shadow each other.</summary>
    private static string Key(string identifier, DateTimeOffset fireAt)
        => identifier + ":" + fireAt.UtcTicks.ToString(CultureInfo.InvariantCulture);
}
