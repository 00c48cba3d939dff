using System.Globalization;
using System.Text.RegularExpressions;
using Privabex.Sync.Models;

namespace Privabex.Sync.Parsing;

/// <summary>
/// The smart-input parser. It reads one phrase of each kind from a task line – a project
/// <c>#tag</c>, a repeat ("every monday", "every 2 days", "daily"), a date ("tomorrow", "friday",
/// "in 3 days", "jan 5", "2027-03-01", "end of month"), a time ("9am", "at 14:30", "noon") and a
/// priority ("!!!" high, "!!" medium) – and hands back the title without them. Links are masked
/// first so nothing inside an address is read, and the skipped ranges (keywords the person
/// broke or dismissed) are left in the title unread.
/// </summary>
public static class NLParser
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string S = SmartInputText.StartBoundary;
    private const string E = SmartInputText.EndBoundary;
    private const string G = SmartInputText.Gap;
    private const string OG = SmartInputText.OptionalGap;
    private const string Weekday = "monday|mon|tuesday|tues|tue|wednesday|wed|thursday|thurs|thur|thu|friday|fri|saturday|sat|sunday|sun";
    private const string Month = "january|jan|february|feb|march|mar|april|apr|may|june|jun|july|jul|august|aug|september|sept|sep|october|oct|november|nov|december|dec";
    private const string Ordinal = "(?:st|nd|rd|th)?";

    private static readonly string[] WeekdayKeys = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];
    private static readonly string[] MonthKeys = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    // A tag starts with a letter; "#" alone is a tag being typed, "#123" and "C#" are none.
    private static readonly Regex Tag = new(@"(?<![\p{L}\p{M}\p{N}_#])#(?<name>\p{L}[\p{L}\p{M}\p{N}_-]*)?" + E, Options);

    private static readonly Regex Recurring = new(S + "(?:"
        + $"every(?:{G}(?<n>[0-9]{{1,3}}))?{G}(?:(?<unit>day|week|year)s?|(?<unit>month)s?(?:{G}on{G}the{G}(?<dom>[0-9]{{1,2}}){Ordinal})?)"
        + $"|every{G}(?<span>weekday|weekend)s?"
        + $"|every{G}(?<days>(?:{Weekday})(?:(?:{OG},{OG}(?:and{G})?|{G}and{G})(?:{Weekday}))*)"
        + "|(?<adverb>daily|weekly|monthly|yearly|annually)"
        + ")" + E, Options);

    private static readonly Regex WeekdayName = new(S + $"(?:{Weekday})" + E, Options);

    private static readonly Regex Date = new(S + $"(?:(?:on|by){G})?(?:"
        + "(?<rel>today|tomorrow|tmrw)"
        + $"|(?:(?:next|this){G})?(?<wd>{Weekday})"
        + $"|next{G}(?<next>week|month|year)"
        + $"|in{G}(?<n>[0-9]{{1,3}}|an?){G}(?<in>day|week|month|year)s?"
        + $"|end{G}of{G}(?:the{G})?month"
        + $"|(?<mon>{Month})\\.?{G}(?<d>[0-9]{{1,2}}){Ordinal}(?:,?{G}(?<y>[0-9]{{4}}))?"
        + $"|(?<d>[0-9]{{1,2}}){Ordinal}{G}(?:of{G})?(?<mon>{Month})(?:,?{G}(?<y>[0-9]{{4}}))?"
        + "|(?<y>[0-9]{4})-(?<m>[0-9]{1,2})-(?<d>[0-9]{1,2})"
        + ")" + E, Options);

    private static readonly Regex Time = new(S + "(?:"
        + $"(?:(?:at|@){G})?(?:(?<h>[0-9]{{1,2}})(?::(?<min>[0-9]{{2}}))?{OG}(?<ap>am|pm|a\\.m\\.|p\\.m\\.)|(?<h>[0-9]{{1,2}}):(?<min>[0-9]{{2}})|(?<word>noon|midnight))"
        + $"|(?:at|@){G}(?<h>[0-9]{{1,2}})"
        + ")" + E, Options);

    // A run of exactly two or three bangs; a lone "!" is punctuation.
    private static readonly Regex Bangs = new(@"(?<!!)!{2,3}(?!!)(?![\p{L}\p{M}\p{N}_])", Options);

    /// <summary>
    /// Parses <paramref name="text"/> as of <paramref name="now"/> (default: the current time).
    /// A phrase overlapping any occurrence of a <paramref name="skippedRanges"/> token is not read.
    /// </summary>
    public static NLParseResult Parse(string text, DateTimeOffset? now = null, IEnumerable<string>? skippedRanges = null)
    {
        var masked = TaskTitleLinks.MaskUrls(text ?? string.Empty, out var urls);
        var blocked = SmartInputText.ProtectedSpans(masked, skippedRanges?.ToList() ?? []);
        var protectedCount = blocked.Count;
        var today = DateOnly.FromDateTime((now ?? DateTimeOffset.Now).LocalDateTime);
        var result = new NLParseResult();
        var found = new List<(int Start, NLChip? Chip)>();
        DateOnly? date = null;
        int? monthDay = null;

        // The tag goes first, so "#today" is a project; "#" alone is read (the query is empty)
        // but shows no chip.
        if (FirstFree(Tag, masked, blocked) is { } tag)
        {
            result.ProjectQuery = tag.Groups["name"].Value;
            blocked.Add(new TextSpan(tag.Index, tag.Index + tag.Length));
            found.Add((tag.Index, tag.Groups["name"].Length == 0 ? null : new NLChip(NLChipCategory.Project, "📁", result.ProjectQuery, tag.Value)));
        }

        // Each recognizer takes the first free match it can read and blocks its span for the
        // later ones; the repeat goes before the date, so "every monday" is no date.
        void Take(Regex regex, Func<Match, NLChip?> read)
        {
            foreach (Match match in regex.Matches(masked))
            {
                if (SmartInputText.Overlaps(blocked, match.Index, match.Index + match.Length) || read(match) is not { } chip)
                    continue;
                blocked.Add(new TextSpan(match.Index, match.Index + match.Length));
                found.Add((match.Index, chip));
                return;
            }
        }

        Take(Recurring, m =>
        {
            (result.RecurringRule, monthDay) = ReadRepeat(m);
            return result.RecurringRule is { } rule ? new NLChip(NLChipCategory.Recurring, "🔁", RepeatLabel(rule, monthDay), m.Value) : null;
        });
        Take(Date, m =>
        {
            date = ReadDate(m, today);
            return date is { } day ? new NLChip(NLChipCategory.Date, "📅", DateLabel(day, today), m.Value) : null;
        });
        Take(Time, m =>
        {
            if (ReadTime(m) is not { } time)
                return null;
            var (hour, minute) = time;
            result.DueTime = string.Create(Invariant, $"{hour:D2}:{minute:D2}");
            return new NLChip(NLChipCategory.Time, "⏰", TimeLabel(hour, minute), m.Value);
        });
        Take(Bangs, m =>
        {
            result.Priority = m.Length == 3 ? TaskPriority.High : TaskPriority.Medium;
            return new NLChip(NLChipCategory.Priority, "❗", m.Length == 3 ? "High priority" : "Medium priority", m.Value);
        });

        // A repeat or a time without a date starts from its first day: today, or the first
        // chosen weekday or day of the month.
        if (date is null && (result.RecurringRule is not null || result.DueTime is not null))
        {
            date = result.RecurringRule?.DaysOfWeek is { } days ? SmartInputCalendar.FirstWeekdayOnOrAfter(today, days)
                : monthDay is { } dom ? SmartInputCalendar.FirstDayOfMonthOnOrAfter(today, dom)
                : today;
        }
        if (date is { } due)
            result.DueDate = DueDates.ForCalendarDay(due.Year, due.Month, due.Day);

        if (found.Count == 0)
        {
            result.Title = (text ?? string.Empty).Trim();
            return result;
        }
        result.Chips = found.OrderBy(f => f.Start).Where(f => f.Chip is not null).Select(f => f.Chip!).ToList();
        result.Title = TaskTitleLinks.RestoreUrls(SmartInputText.CollapseWhitespace(Cut(masked, blocked.Skip(protectedCount))), urls);
        return result;
    }

    /// <summary>
    /// The text without the project <c>#tag</c> that <see cref="Parse"/> reads; a tag overlapping a
    /// <paramref name="skipping"/> token is passed through, like every other phrase.
    /// </summary>
    public static string StripConsumedTag(string text, IEnumerable<string>? skipping)
    {
        var masked = TaskTitleLinks.MaskUrls(text ?? string.Empty, out var urls);
        var blocked = SmartInputText.ProtectedSpans(masked, skipping?.ToList() ?? []);
        if (FirstFree(Tag, masked, blocked) is not { } tag)
            return text ?? string.Empty;
        return TaskTitleLinks.RestoreUrls(SmartInputText.CollapseWhitespace(masked.Remove(tag.Index, tag.Length)), urls);
    }

    private static Match? FirstFree(Regex regex, string text, List<TextSpan> blocked)
        => regex.Matches(text).FirstOrDefault(m => !SmartInputText.Overlaps(blocked, m.Index, m.Index + m.Length));

    private static string Cut(string text, IEnumerable<TextSpan> spans)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        var from = 0;
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            // A blank stands where the phrase was, so the words around it stay apart.
            builder.Append(text, from, span.Start - from).Append(' ');
            from = span.End;
        }
        return builder.Append(text, from, text.Length - from).ToString();
    }

    private static (RecurringRule?, int?) ReadRepeat(Match m)
    {
        if (m.Groups["adverb"].Success)
        {
            var word = m.Groups["adverb"].Value.ToLowerInvariant();
            var frequency = word switch
            {
                "daily" => RecurringFrequency.Daily,
                "weekly" => RecurringFrequency.Weekly,
                "monthly" => RecurringFrequency.Monthly,
                _ => RecurringFrequency.Yearly,
            };
            return (new RecurringRule(frequency, 1, null, null), null);
        }
        if (m.Groups["span"].Success)
        {
            List<int> days = m.Groups["span"].Value.Equals("weekday", StringComparison.OrdinalIgnoreCase) ? [1, 2, 3, 4, 5] : [6, 7];
            return (new RecurringRule(RecurringFrequency.Weekly, 1, days, null), null);
        }
        if (m.Groups["days"].Success)
        {
            var days = WeekdayName.Matches(m.Groups["days"].Value).Select(d => WeekdayNumber(d.Value)).Distinct().Order().ToList();
            return (new RecurringRule(RecurringFrequency.Weekly, 1, days, null), null);
        }
        var interval = m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value, Invariant) : 1;
        int? dom = m.Groups["dom"].Success ? int.Parse(m.Groups["dom"].Value, Invariant) : null;
        // "every 0 days" and "on the 32nd" name no repeat.
        if (interval < 1 || dom is < 1 or > 31)
            return (null, null);
        var unit = m.Groups["unit"].Value.ToLowerInvariant() switch
        {
            "day" => RecurringFrequency.Daily,
            "week" => RecurringFrequency.Weekly,
            "month" => RecurringFrequency.Monthly,
            _ => RecurringFrequency.Yearly,
        };
        return (new RecurringRule(unit, interval, null, null), dom);
    }

    private static DateOnly? ReadDate(Match m, DateOnly today)
    {
        if (m.Groups["rel"].Success)
            return m.Groups["rel"].Value.Equals("today", StringComparison.OrdinalIgnoreCase) ? today : SmartInputCalendar.AddDays(today, 1);
        if (m.Groups["wd"].Success)
            return SmartInputCalendar.AddDays(today, SmartInputCalendar.DaysUntilNext(today, WeekdayNumber(m.Groups["wd"].Value)));
        if (m.Groups["next"].Success)
            return Offset(today, 1, m.Groups["next"].Value);
        if (m.Groups["in"].Success)
        {
            var count = char.IsDigit(m.Groups["n"].Value[0]) ? int.Parse(m.Groups["n"].Value, Invariant) : 1;
            return Offset(today, count, m.Groups["in"].Value);
        }
        if (!m.Groups["d"].Success)
            return SmartInputCalendar.EndOfMonth(today);

        var day = int.Parse(m.Groups["d"].Value, Invariant);
        var month = m.Groups["mon"].Success ? MonthNumber(m.Groups["mon"].Value) : int.Parse(m.Groups["m"].Value, Invariant);
        if (!m.Groups["y"].Success)
            return SmartInputCalendar.NextOccurrence(today, month, day);
        var year = int.Parse(m.Groups["y"].Value, Invariant);
        return SmartInputCalendar.Exists(year, month, day) ? new DateOnly(year, month, day) : null;
    }

    private static DateOnly? Offset(DateOnly today, int count, string unit) => unit.ToLowerInvariant() switch
    {
        "day" => SmartInputCalendar.AddDays(today, count),
        "week" => SmartInputCalendar.AddDays(today, 7 * count),
        "month" => SmartInputCalendar.AddMonths(today, count),
        _ => SmartInputCalendar.AddMonths(today, 12 * count),
    };

    private static (int Hour, int Minute)? ReadTime(Match m)
    {
        if (m.Groups["word"].Success)
            return m.Groups["word"].Value.Equals("noon", StringComparison.OrdinalIgnoreCase) ? (12, 0) : (0, 0);
        var hour = int.Parse(m.Groups["h"].Value, Invariant);
        var minute = m.Groups["min"].Success ? int.Parse(m.Groups["min"].Value, Invariant) : 0;
        if (minute > 59)
            return null;
        if (!m.Groups["ap"].Success)
            return hour <= 23 ? (hour, minute) : null;
        if (hour is < 1 or > 12)
            return null;
        // 12 am is midnight and 12 pm noon.
        return (hour % 12 + (char.ToLowerInvariant(m.Groups["ap"].Value[0]) == 'p' ? 12 : 0), minute);
    }

    private static int WeekdayNumber(string name) => Array.IndexOf(WeekdayKeys, name[..3].ToLowerInvariant()) + 1;

    private static int MonthNumber(string name) => Array.IndexOf(MonthKeys, name[..3].ToLowerInvariant()) + 1;

    private static string DateLabel(DateOnly day, DateOnly today) => (day.DayNumber - today.DayNumber) switch
    {
        0 => "Today",
        1 => "Tomorrow",
        > 1 and < 7 => day.ToString("dddd", Invariant),
        _ => day.ToString(day.Year == today.Year ? "MMM d" : "MMM d, yyyy", Invariant),
    };

    // 12-hour display; whole hours drop the minutes ("2 PM", "2:05 PM").
    private static string TimeLabel(int hour, int minute)
    {
        var h12 = hour % 12 == 0 ? 12 : hour % 12;
        var meridiem = hour >= 12 ? "PM" : "AM";
        return minute == 0 ? string.Create(Invariant, $"{h12} {meridiem}") : string.Create(Invariant, $"{h12}:{minute:D2} {meridiem}");
    }

    private static string RepeatLabel(RecurringRule rule, int? monthDay)
    {
        if (rule.DaysOfWeek is { } days)
        {
            return days.Count == 5 && days[0] == 1 && days[4] == 5 ? "Every weekday"
                : days.SequenceEqual([6, 7]) ? "Every weekend"
                : "Every " + string.Join(", ", days.Select(d => Invariant.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)(d % 7))));
        }
        var unit = rule.Frequency switch
        {
            RecurringFrequency.Daily => "day",
            RecurringFrequency.Weekly => "week",
            RecurringFrequency.Monthly => "month",
            _ => "year",
        };
        var label = rule.Interval == 1 ? $"Every {unit}" : string.Create(Invariant, $"Every {rule.Interval} {unit}s");
        return monthDay is { } dom ? string.Create(Invariant, $"{label} on day {dom}") : label;
    }
}
