namespace Privabex.App.Services.Reminders;

/// <summary>
/// Examples: (3, 2) gives "3 tasks due today, 2 overdue". (1, 0) gives "1 task due today". (0, 1)
/// gives "1 overdue task".
/// </summary>
public static class DailyReminderText
{
    /// <summary>
    /// The reminder text for the given counts, or <c>null</c> when nothing is due or overdue.
    /// A negative count is treated as zero.
    /// </summary>
    public static string? Counted(int dueToday, int overdue)
    {
        if (dueToday < 0)
        {
            dueToday = 0;
        }

        if (overdue < 0)
        {
            overdue = 0;
        }

        if (dueToday > 0 && overdue > 0)
        {
            // Overdue is a bare count here. Only the due-today part is pluralized.
            return $"{Tasks(dueToday)} due today, {overdue.ToString(System.Globalization.CultureInfo.InvariantCulture)} overdue";
        }

        if (dueToday > 0)
        {
            return $"{Tasks(dueToday)} due today";
        }

        return overdue > 0
            ? overdue == 1
                ? "1 overdue task"
                : $"{overdue.ToString(System.Globalization.CultureInfo.InvariantCulture)} overdue tasks"
            : null;
    }

    private static string Tasks(int count) =>
        $"{count.ToString(System.Globalization.CultureInfo.InvariantCulture)} task{(count == 1 ? "" : "s")}";
}
