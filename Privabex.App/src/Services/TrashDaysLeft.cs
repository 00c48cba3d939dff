namespace Privabex.App.Services;

using System;

/// <summary>
/// The Trash page's two-zone "<c>N days left</c>" label every Trash row
/// carries, and the Trash top bar's "<c>Empty Trash</c>"/"<c>Confirm Delete All</c>"
/// pair with its click-out cancel affordance.
///
/// Ported faithfully from the mockup
/// (<c>our-notes/design/mockups/designs-desktop-privabex-trash-2026-05-30/project/Privabex
/// Trash.html</c>):
/// <code>
/// function fmtDaysLeft(ms){ const left = 7*24*3600*1000 - ms;
///   if(left &lt; 24*3600*1000) return '<b>Less than a day</b> left';
///   return '<b>' + Math.ceil(left/(24*3600*1000)) + '</b> day left'; }
/// </code>
/// and the top bar's two slot states:
/// <code>
/// &lt;button class="btn" id="trash-restore-all"&gt;&lt;span&gt;Restore All&lt;/span&gt;&lt;/button&gt;
/// &lt;button class="btn" id="trash-empty" ...&gt;
///   &lt;span id="trash-empty-label"&gt;Empty Trash&lt;/span&gt;&lt;/button&gt;   # click → Confirm Empty Trash + (cancel)
/// </code>
/// Column headers render <c>"{NAME} ({count})"</c> (e.g. "PROJECTS (23)"), matching the other
/// list pages' headers.
///
/// Pure, platform-free, and recompute-only: the per-row label is derived per render and never
/// persisted, so it can never go stale under clock edits. The only concurrency-sensitive state
/// (the Empty Trash two-click arming) lives in the page model, which cancels its prompt on a
/// click-out — the same click-outside → cancel pattern the Tags drawer and Ctrl+K dialog use.
/// </summary>
public static class TrashDaysLeft
{
    /// <summary>The 7-day trash-retention window — the mockup's <c>7*24*3600*1000</c> ms.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>The mockup's first render arm: <c>&lt;b&gt;Less than a day&lt;/b&gt; left</c>.</summary>
    public const string LessThanADay = "Less than a day left";

    /// <summary>The Trash page's own title — its menu entry.</summary>
    public const string PageTitle = "Trash";

    /// <summary>The Trash page's column names, the same columns as the projects page.</summary>
    public const string ProjectsHeader = "PROJECTS";
    public const string TemplatesHeader = "TEMPLATES";
    public const string TasksHeader = "TASKS";

    /// <summary>Per-row mockup buttons.</summary>
    public const string Restore = "Restore";
    public const string DeleteForever = "Delete Forever";

    /// <summary>The top bar's slot labels — the mockup ships these exact capitalizations.</summary>
    public const string EmptyTrash = "Empty Trash";
    public const string DeleteAll = "Delete All";
    public const string Cancel = "Cancel";

    /// <summary>The column placeholder when the type has no deleted items.</summary>
    public const string Empty = "No deleted items";

    /// <summary>
    /// The days-left label for a row deleted at <paramref name="deletedAt"/> (null for the Inbox
    /// project — they never expire, so <see langword="null"/> here means "render no label"), as
    /// measured at <paramref name="now"/>: <see cref="LessThanADay"/> under a day remaining,
    /// otherwise <c>"{N} day(s) left"</c> with <c>N = Ceiling(remaining in days)</c> — the
    /// mockup's rule, pluralized because the mockup's literal "<c>1 days left</c>" is its own
    /// formatting bug (its sample data has 3- and 23-day rows only). Semantics otherwise kept
    /// verbatim, <c>Ceiling(remaining/day)</c> included. A <paramref name="now"/> at or past
    /// expiry renders "Less than a day left" — the purge sweep removes such rows almost
    /// immediately, but stale reads of them stay within the mockup's arm for that span.
    /// </summary>
    public static string Label(DateTimeOffset? deletedAt, DateTimeOffset now)
    {
        // A null deletedAt yields a null label, not an empty string, so callers must check for
        // null before rendering.
        if (deletedAt is null)
        {
            return null;
        }
        // The remainder is negative once the retention window has passed. It is above seven days
        // when deletedAt lies ahead of now, for example after the clock was set back. Both cases
        // flow through the checks below.
        var remaining = deletedAt.Value + Retention - now;
        // The test is strictly under 24 hours, and every negative remainder lands here too.
        // Expired rows therefore read "Less than a day left" and never a zero or negative count.
        if (remaining < TimeSpan.FromHours(24))
        {
            return LessThanADay;
        }
        // This rounds up: 3.5 days remaining gives 4, exactly 24 hours gives 1, and 24 hours plus
        // one millisecond gives 2. DateTimeOffset's range keeps the day count well inside int.
        var days = (int)Math.Ceiling(remaining.TotalDays);
        // Only exactly 1 takes the singular. Every larger count, for example 7, reads "7 days
        // left".
        return days == 1 ? "1 day left" : days + " days left";
    }

    /// <summary>The column header per the mockup's <c>"{NAME} ({count})"</c>, e.g. "PROJECTS (23)".</summary>
    public static string Header(string name, int count) => name + " (" + count + ")";

    /// <summary>
    /// The per-row <c>Delete Forever</c> confirmation copy carried unchanged from the retired
    /// drawer (<c>TrashDrawerViewModel.PermanentlyDelete</c>'s body).
    /// </summary>
    public static string DeleteForeverMessage(string title) =>
        "“" + title + "” will be deleted permanently. This cannot be undone.";

    /// <summary>The <c>Empty Trash</c> confirmation copy carried unchanged from the drawer.</summary>
    public static string EmptyTrashMessage(int count) => count == 1
        ? "Permanently delete 1 item? This cannot be undone."
        : "Permanently delete " + count + " items? This cannot be undone.";
}
