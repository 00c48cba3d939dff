using System;
using System.Linq;

namespace Privabex.Sync.Parsing;

/// <summary>
/// Calendar arithmetic shared by the date extractors: whether a month-day or a year-month-day
/// actually exists on the real calendar (February 30 does not), relative offsets that stay inside
/// the representable calendar, and the next coming occurrence of a month-day
/// (<see cref="NextOccurrence"/>, always today or after).
/// </summary>
internal static class SmartInputCalendar
{
    /// <summary>Most days a month has in any year, leap years included.</summary>
    private static readonly int[] MostDaysInMonth = [31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];

    /// <summary>
    /// Whether <paramref name="month"/>-<paramref name="day"/> is possible in SOME year: the month
    /// is a month and the day fits that month in its most-days year. February 30 is impossible.
    /// </summary>
    public static bool IsPossible(int month, int day)
        => month is >= 1 and <= 12 && day >= 1 && day <= MostDaysInMonth[month - 1];

    /// <summary>Whether the whole date exists: a year AD in range, and a day its month has.</summary>
    public static bool Exists(int year, int month, int day)
        => year is >= 1 and <= 9999 && IsPossible(month, day) && day <= DateTime.DaysInMonth(year, month);

    /// <summary>
    /// The next occurrence of a month-day on or after <paramref name="today"/>, or null when the
    /// month-day is impossible or no occurrence falls within the next twelve years (or before year 9999 ends).
    /// </summary>
    public static DateOnly? NextOccurrence(DateOnly today, int month, int day)
    {
        if (!IsPossible(month, day)) return null;
        // Twelve years covers the longest wait for February 29, which is eight years across a
        // skipped century leap year such as 1896 to 1904. The 9999 bound stops the loop at the
        // calendar's end.
        for (var year = today.Year; year <= today.Year + 12 && year <= 9999; year++)
        {
            if (!Exists(year, month, day)) continue;     // February 29 each non-leap year
            var candidate = new DateOnly(year, month, day);
            // A candidate can fall before today only in today's own year, when the month-day has
            // already passed.
            if (candidate >= today) return candidate;
        }
        return null;
    }

    /// <summary>1 = Monday .. 7 = Sunday, the ISO weekday of <paramref name="day"/>.</summary>
    public static int IsoWeekday(DateOnly day) => day.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)day.DayOfWeek;

    /// <summary>
    /// The days until the next occurrence of an ISO weekday strictly after <paramref name="today"/>:
    /// naming today's own weekday means next week.
    /// </summary>
    public static int DaysUntilNext(DateOnly today, int isoWeekday)
    {
        // Adding 7 keeps the dividend non-negative, since C# % keeps the dividend's sign. With
        // today a Friday (5) and Monday (1) asked for, (1 - 5 + 7) % 7 = 3.
        var delta = (isoWeekday - IsoWeekday(today) + 7) % 7;
        return delta == 0 ? 7 : delta;
    }

    /// <summary>
    /// <paramref name="day"/> moved that many days, or null when that leaves the representable
    /// calendar (DateOnly.AddDays throws past year 9999 instead).
    /// </summary>
    public static DateOnly? AddDays(DateOnly day, int days)
    {
        // Widening to long stops a huge offset from overflowing int before the range check.
        // FromDayNumber would throw outside that range.
        var number = (long)day.DayNumber + days;
        if (number < DateOnly.MinValue.DayNumber || number > DateOnly.MaxValue.DayNumber) return null;
        return DateOnly.FromDayNumber((int)number);
    }

    /// <summary>
    /// <paramref name="day"/> moved that many months with the day of month clamped into the target
    /// month (January 31 plus one month is the last day of February), or null when the target year
    /// falls outside AD 1..9999 (DateOnly.AddMonths throws there instead).
    /// </summary>
    public static DateOnly? AddMonths(DateOnly day, int months)
    {
        // Months are counted from year 0. For January 31, 2024 plus one, the sum is 2024 * 12 + 0
        // + 1 = 24289, giving year 2024, month 2, and the day clamped to 29.
        var sum = (long)day.Year * 12 + (day.Month - 1) + months;
        var year = (int)(sum / 12);
        var month = (int)(sum % 12) + 1;
        // A sum below 12 truncates to year 0 or less and is rejected here, before its month, which
        // can then be 0 or negative, reaches the constructor.
        if (year is < 1 or > 9999) return null;
        return new DateOnly(year, month, Math.Min(day.Day, DateTime.DaysInMonth(year, month)));
    }

    /// <summary>The last day of today's month ("end of month").</summary>
    public static DateOnly EndOfMonth(DateOnly today)
        => new DateOnly(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));

    /// <summary>
    /// The first date on or after <paramref name="today"/> whose ISO weekday is in
    /// <paramref name="isoWeekdays"/> (today included), or null when the range runs past year 9999.
    /// </summary>
    public static DateOnly? FirstWeekdayOnOrAfter(DateOnly today, System.Collections.Generic.IReadOnlyList<int> isoWeekdays)
    {
        // Seven offsets meet each weekday once. Offsets past the calendar's end are skipped, and
        // an empty list yields null.
        for (var offset = 0; offset < 7; offset++)
        {
            var candidate = AddDays(today, offset);
            if (candidate is { } day && isoWeekdays.Contains(IsoWeekday(day))) return day;
        }
        return null;
    }

    /// <summary>
    /// The first occurrence of <paramref name="dayOfMonth"/> on or after <paramref name="today"/>, or
    /// null when the day is not between 1 and 31 (or the range runs past year 9999). It always lands
    /// within the next twelve months: every twelve-month window contains each possible day once.
    /// </summary>
    public static DateOnly? FirstDayOfMonthOnOrAfter(DateOnly today, int dayOfMonth)
    {
        if (dayOfMonth is < 1 or > 31) return null;
        var year = today.Year;
        var month = today.Month;
        for (var step = 0; step < 24 && year <= 9999; step++)
        {
            // In the first month the day must not have passed yet; every later month lies wholly
            // after today. A month too short for the day is skipped, so 31 asked on April 30 lands
            // on May 31.
            if (dayOfMonth <= DateTime.DaysInMonth(year, month)
                && (step > 0 || dayOfMonth >= today.Day))
                return new DateOnly(year, month, dayOfMonth);
            month++;
            if (month > 12) { month = 1; year++; }
        }
        return null;
    }
}
