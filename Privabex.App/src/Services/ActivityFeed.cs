using System.Globalization;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>Pure assembly of the per-board history feed: raw relay events in, the same
/// day-grouped, newest-first lines told on every shipped platform out. Reads nothing — no HTTP, no
/// session, no clock — so both shells and the tests drive it with plain data. True top-level class:
/// file-scoped namespace and enums.</summary>
public static class ActivityFeed
{
    /// <summary>How many events the board history shows (the relay query limit); anything older is
    /// silently dropped — there is no explicit 'clear history' action.</summary>
    public const int Limit = 50;

    /// <summary>The empty state's copy, shared by the iPhone and Android sheets:
    /// headline + one line.</summary>
    public const string EmptyTitle = "No activity yet";
    public const string EmptyMessage = "Activity will appear here when members make changes.";

    /// <summary>Emphasis class of a line's message text — the shipped Today/Upcoming/Logbook verb
    /// coloring (the feed is the same information, just foldable and grouped differently).</summary>
    public enum Tone
    {
        /// <summary>The default tone for kinds with no verb color of their own.</summary>
        Neutral,
        Positive,
        Destructive,
        Accent,
        Warning,
    }

    /// <summary>One telling line: the event, its rendered message, its display-formatted
    /// time, and the verb's tone.</summary>
    public sealed record Line(ActivityEvent Event, string Message, string Time, Tone Tone)
    {
        /// <summary>The event's wire type — the tone's source of truth.</summary>
        public ActivityEventType Type => Event.Type;
    }

    /// <summary>One day section; headers are newest-first. <see cref="Header"/> reads "Today",
    /// then "Yesterday", then the full shipped format ("MMM d, yyyy").</summary>
    public sealed record Day(string Header, IReadOnlyList<Line> Lines);

    /// <summary>Local day extraction is the default when <paramref name="toLocal"/> is unset (tests
    /// pin UTC explicitly, both shells use the caller's current zone); the 24-hour toggle follows the
    /// platform setting with the user's preference as the fallback in the shells.</summary>
    public static IReadOnlyList<Day> Build(IEnumerable<ActivityEvent> events, DateTime today,
        bool use24Hour, Func<DateTimeOffset, DateTime>? toLocal = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        // Without a converter the machine's local zone decides which day an event falls on.
        toLocal ??= static at => at.ToLocalTime().DateTime;
        var days = new List<Day>();
        DateTime? currentDay = null;
        List<Line>? currentLines = null;
        // Sort first, then cut to Limit, so the newest 50 are kept no matter the input order.
        foreach (var e in events.OrderByDescending(e => e.CreatedAt).Take(Limit))
        {
            var local = toLocal(e.CreatedAt);
            // Events arrive sorted, so a new section starts only when the local date changes; the
            // null check covers the first event.
            if (currentDay != local.Date || currentLines is null)
            {
                currentDay = local.Date;
                currentLines = new List<Line>();
                // The list is added to the Day before it is filled; later lines go into the same
                // instance.
                days.Add(new Day(DayHeader(local.Date, today.Date), currentLines));
            }

            currentLines.Add(new Line(e, e.DisplayMessage(), TimeOf(local, use24Hour), ToneOf(e.Type)));
        }

        return days;
    }

    /// <summary>The day section header: "Today" / "Yesterday" / the shipped <c>MMM d, yyyy</c>
    /// format in the current culture.</summary>
    public static string DayHeader(DateTime day, DateTime today)
        => day.Date == today.Date ? "Today"
            : day.Date == today.Date.AddDays(-1) ? "Yesterday"
            : day.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);

    /// <summary>The shipped Today line-set time format: invariant "h:mm tt" in 12-hour, invariant
    /// "HH:mm" in 24-hour (zero-padded hour).</summary>
    public static string TimeOf(DateTime local, bool use24Hour)
        => use24Hour ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>Completed is the positive green, deletion and archiving the destructive red, a
    /// transfer the accent, a repeat spawn the warning; everything else, creation and edits
    /// included, reads neutral.</summary>
    public static Tone ToneOf(ActivityEventType type) => type switch
    {
        ActivityEventType.TaskCompleted => Tone.Positive,
        ActivityEventType.TaskDeleted or ActivityEventType.BoardArchived => Tone.Destructive,
        ActivityEventType.BoardTransfer => Tone.Accent,
        ActivityEventType.RepeatSpawned => Tone.Warning,
        _ => Tone.Neutral,
    };
}
