/*
 * Builds one pass of the notification schedule: per-task reminders or their matching snoozes,
 * daily summary slots and midnight badge-only updates, together with the badge now and when it
 * next changes. Plan keeps one copy per task across all trees, filters out tasks that may not
 * remind, computes each reminder instant in the input time zone, and then adds carried-over
 * requests that were not planned again. Daily and badge-only requests are built first and are
 * never trimmed. Task requests are sorted by time and cut to whatever the caps leave, and any
 * snooze whose request was cut is dropped. Badge values and daily counts both come from
 * TodayListItems, so they apply the same filter over the same data.
 */
using Privabex.Sync.Models;

namespace Privabex.App.Services.Reminders;

public static class ReminderPlanner
{
    /// <summary>
    /// Timed is false for a date-only due date; in that case DueHour is the untimed hour and
    /// OffsetMinutes is 0.
    /// </summary>
    public readonly record struct ReminderMoment(DateTimeOffset At, bool Timed, int DueHour, int DueMinute, int OffsetMinutes);

    /// <summary>
    /// A past instant can still be planned during this span after it, but only when the limits turn
    /// catch-up on.
    /// </summary>
    public static readonly TimeSpan CatchUpWindow = ReminderFiring.CatchUp;

    public static ReminderPlan Plan(ReminderPlanInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var now = input.Now;
        var zone = input.TimeZone;
        var limits = input.Limits;
        // With the device off, the plan carries only Now and DeviceOff; items, badge and snoozes
        // keep their defaults.
        if (!input.DeviceOn)
        {
            return new ReminderPlan { Now = now, DeviceOff = true };
        }

        // If two projects share an Id, the later one replaces the earlier.
        var projects = new Dictionary<string, ReminderProject>(StringComparer.Ordinal);
        foreach (var p in input.Projects)
        {
            projects[p.Id] = p;
        }

        // Null and empty ids are dropped, so they can never match an assignee.
        var personIds = new HashSet<string>(input.PersonIds.Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
        // Only one snooze is kept per task; a later entry for the same TaskId replaces an earlier
        // one.
        var snoozesByTask = new Dictionary<string, ReminderSnooze>(StringComparer.Ordinal);
        foreach (var s in input.Snoozes)
        {
            snoozesByTask[s.TaskId] = s;
        }

        var tasks = new List<PlannedNotification>();
        var activeSnoozes = new List<ReminderSnooze>();
        // Every task that yields a moment is recorded here, even when its time is past and it gets
        // no request.
        var reminderTimes = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        foreach (var (task, tree) in RemindingCopies(input.Trees))
        {
            if (!MayRemind(task, tree, projects, personIds))
            {
                continue;
            }

            // The settings default applies only when the task has no storable reminder minutes of
            // its own and has a due time.
            var moment = MomentFor(task, input.Settings.DefaultReminderMinutes, zone);
            if (moment is null)
            {
                continue;
            }

            var value = moment.Value;
            reminderTimes[task.Id] = value.At;
            var title = ReminderContent.Title(task.Title);
            var body = ReminderContent.Body(
                value.Timed ? value.DueHour : null,
                value.DueMinute,
                value.OffsetMinutes,
                ProjectNameFor(task, tree, projects),
                input.Use24Hour);
            // A shared reminder is actionable unless its permissions forbid
            // completing the task.
            var due = tree.SharedProjectId == null || tree.Permissions?.CanComplete != false;
            // The original reminder instant goes into both kinds of payload, so a snooze stays
            // tied to the moment it was taken for.
            var fireAt = value.At.ToUnixTimeMilliseconds();

            // A snooze applies only to the same reminder moment, within a minute. If the due time
            // moved, the snooze no longer matches and the plain reminder is planned instead. If a
            // snooze matches but its Until has passed beyond catch-up, neither request is planned.
            if (snoozesByTask.TryGetValue(task.Id, out var snooze) && SameMoment(snooze.FireAtMs, fireAt))
            {
                if (IsAheadOrCatchable(snooze.Until, now, limits))
                {
                    // TreeId is reset to the tree of the chosen copy, because a shared copy can
                    // replace the personal one the snooze was recorded against.
                    activeSnoozes.Add(snooze with { TreeId = tree.TreeId });
                    tasks.Add(new PlannedNotification(
                        PlannedNotification.SnoozeId(task.Id),
                        ReminderKind.Snooze,
                        snooze.Until,
                        title,
                        body,
                        due,
                        true,
                        new ReminderPayload(ReminderKind.Snooze, task.Id, tree.TreeId, fireAt, input.AccountId)));
                }
            }
            else if (IsAheadOrCatchable(value.At, now, limits))
            {
                tasks.Add(new PlannedNotification(
                    PlannedNotification.ReminderId(task.Id),
                    ReminderKind.Reminder,
                    value.At,
                    title,
                    body,
                    due,
                    true,
                    new ReminderPayload(ReminderKind.Reminder, task.Id, tree.TreeId, fireAt, input.AccountId)));
            }
        }

        // Carried-over requests that were not planned again are kept.
        var planned = new HashSet<string>(tasks.Select(i => i.Identifier), StringComparer.Ordinal);
        // A carried-over request whose identifier was produced in this pass is dropped in favour
        // of the fresh one.
        foreach (var carried in input.CarriedOver)
        {
            if (planned.Add(carried.Identifier))
            {
                tasks.Add(carried);
            }
        }

        // Today is fixed once from now, and its counts are reused in every daily body, including
        // the bodies for future days.
        var day = LocalDay(now, zone);
        var counts = TodayCounts(input, day);
        var daily = PlanDaily(input, day, counts);
        var badgeOnly = PlanBadgeOnly(input, day);

        // Task items take what the total cap leaves after the daily and
        // badge-only requests, never more than their own cap.
        tasks.Sort(static (a, b) =>
        {
            // Ties are broken by task id, falling back to the identifier for carried items without
            // one, so the cut below removes the same items on every pass.
            var byTime = a.FireAt.CompareTo(b.FireAt);
            return byTime != 0
                ? byTime
                : string.CompareOrdinal(
                    a.Payload.TaskId ?? a.Identifier,
                    b.Payload.TaskId ?? b.Identifier);
        });
        // For example, MaxTotal 64 with 3 daily and 2 badge-only requests and MaxTaskItems 60
        // gives min(60, 59) = 59. Math.Max keeps the result at 0 or above, because RemoveRange
        // would throw on a negative start.
        var remaining = limits.MaxTotal == int.MaxValue
            ? limits.MaxTaskItems
            : Math.Min(limits.MaxTaskItems, Math.Max(0, limits.MaxTotal - daily.Count - badgeOnly.Count));
        if (tasks.Count > remaining)
        {
            tasks.RemoveRange(remaining, tasks.Count - remaining);
        }

        // Only snoozes whose request survived the cap stay scheduled.
        var kept = new HashSet<string>(tasks.Select(i => i.Identifier), StringComparer.Ordinal);
        // This keeps the returned snooze list in step with the snooze requests that were actually
        // kept.
        activeSnoozes.RemoveAll(s => !kept.Contains(PlannedNotification.SnoozeId(s.TaskId)));

        var merged = new List<PlannedNotification>(daily.Count + badgeOnly.Count + tasks.Count);
        merged.AddRange(daily);
        merged.AddRange(badgeOnly);
        merged.AddRange(tasks);
        // The final order is by fire time, then by identifier, across all three kinds.
        merged.Sort(static (a, b) =>
        {
            var byTime = a.FireAt.CompareTo(b.FireAt);
            return byTime != 0 ? byTime : string.CompareOrdinal(a.Identifier, b.Identifier);
        });

        return new ReminderPlan
        {
            Items = merged,
            Badge = BadgeAt(input, now),
            NextBadgeChangeAt = NextBadgeChange(input, now),
            ReminderTimes = reminderTimes,
            Snoozes = activeSnoozes,
            Now = now,
        };
    }

    /// <summary>
    /// Returns one copy per task id, in first-seen order. Unloaded trees, deleted tasks and tasks
    /// whose title ReminderContent.Title reduces to empty are skipped. A later shared copy replaces
    /// an earlier personal one; otherwise the first copy seen stays, so the first of two shared
    /// copies wins.
    /// </summary>
    private static IEnumerable<(TLTask Task, ReminderTree Tree)> RemindingCopies(
        IReadOnlyList<ReminderTree> trees)
    {
        var chosen = new Dictionary<string, (TLTask Task, ReminderTree Tree)>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var tree in trees)
        {
            if (!tree.IsLoaded)
            {
                continue;
            }

            foreach (var task in tree.Tasks)
            {
                if (task.IsDeleted || ReminderContent.Title(task.Title).Length == 0)
                {
                    continue;
                }

                if (!chosen.TryGetValue(task.Id, out var existing))
                {
                    chosen[task.Id] = (task, tree);
                    order.Add(task.Id);
                }
                else if (existing.Tree.SharedProjectId == null && tree.SharedProjectId != null)
                {
                    // The shared copy takes precedence over a personal one.
                    chosen[task.Id] = (task, tree);
                }
            }
        }

        // Replacing an entry does not move it, so output order follows where each id first
        // appeared.
        foreach (var id in order)
        {
            yield return chosen[id];
        }
    }

    /// <summary>
    /// Decides whether a chosen copy may remind. Completed tasks, tasks in deleted trees and tasks
    /// whose known project is deleted are rejected, and every personal copy that passes these
    /// checks reminds.
    /// </summary>
    private static bool MayRemind(
        TLTask task,
        ReminderTree tree,
        Dictionary<string, ReminderProject> projects,
        HashSet<string> personIds)
    {
        if (task.IsCompleted)
        {
            return false;
        }

        if (tree.IsDeleted)
        {
            return false;
        }

        // A project id that has no entry in projects does not block the reminder.
        if (!string.IsNullOrEmpty(task.ProjectId) && projects.TryGetValue(task.ProjectId, out var project) && project.IsDeleted)
        {
            return false;
        }

        if (tree.SharedProjectId == null)
        {
            return true;
        }

        // A shared task with assignees reminds only the people assigned to it.
        // Without assignees it reminds unless its permissions forbid completing.
        if (task.AssigneeIds is { Count: > 0 } assignees)
        {
            foreach (var assignee in assignees)
            {
                // Null assignee entries are skipped; a single match with one of this account's
                // person ids is enough.
                if (assignee != null && personIds.Contains(assignee))
                {
                    return true;
                }
            }

            return false;
        }

        return tree.Permissions?.CanComplete != false;
    }

    /// <summary>
    /// If the task's project is known, its answer is final, even when that answer is null for an
    /// inbox or blank name. The tree's name is used only for shared, non-inbox trees.
    /// </summary>
    private static string? ProjectNameFor(TLTask task, ReminderTree tree, Dictionary<string, ReminderProject> projects)
    {
        if (!string.IsNullOrEmpty(task.ProjectId) && projects.TryGetValue(task.ProjectId, out var project))
        {
            return project.IsInbox || string.IsNullOrWhiteSpace(project.Name) ? null : project.Name;
        }

        if (tree.SharedProjectId != null && !tree.IsInbox && !string.IsNullOrWhiteSpace(tree.Name))
        {
            return tree.Name;
        }

        return null;
    }

    /// <summary>
    /// Example: a task due at 14:30 with 15 reminder minutes gives 14:15 local time on the due day.
    /// Reminder minutes that are not storable are ignored, and a negative offset means no reminder.
    /// For a date-only task, any non-negative minutes give the untimed hour with offset 0, and the
    /// default minutes are never used.
    /// </summary>
    public static ReminderMoment? MomentFor(TLTask task, int defaultReminderMinutes, TimeZoneInfo zone)
    {
        if (task.DueDate is not { } due)
        {
            return null;
        }

        // The due day is the calendar date of DueDate as seen in the planning zone, not in its own
        // offset.
        var day = LocalDay(due, zone);
        var itemMinutes = task.ReminderMinutes is { } m && ReminderSettings.IsStorableMinutes(m) ? m : (int?)null;
        if (TryParseDueTime(task.DueTime, out var hour, out var minute))
        {
            var offset = itemMinutes ?? defaultReminderMinutes;
            if (offset < 0)
            {
                return null;
            }

            return new ReminderMoment(LocalToInstant(day, hour, minute, zone).AddMinutes(-offset), true, hour, minute, offset);
        }

        // A date-only due date fires at 9:00 only when the task sets its own
        // reminder minutes.
        return itemMinutes is { } minutes and >= 0
            ? new ReminderMoment(LocalToInstant(day, ReminderContent.UntimedHour, 0, zone), false, ReminderContent.UntimedHour, 0, 0)
            : null;
    }

    /// <summary>
    /// Accepts only "H:MM" or "HH:MM" with ASCII digits, for example "7:05" gives 7 and 5. "07:5"
    /// fails the length check and "24:00" fails the range check. On a range failure the outputs
    /// still hold the parsed values.
    /// </summary>
    public static bool TryParseDueTime(string? text, out int hour, out int minute)
    {
        hour = 0;
        minute = 0;
        if (text is null)
        {
            return false;
        }

        var colon = text.IndexOf(':');
        if (colon is not (1 or 2) || text.Length != colon + 3)
        {
            return false;
        }

        // Index() pairs each character with its position, so the single colon is exempt from the
        // digit check.
        foreach (var (index, ch) in text.Index())
        {
            if (index != colon && ch is < '0' or > '9')
            {
                return false;
            }
        }

        hour = colon == 1 ? text[0] - '0' : (text[0] - '0') * 10 + (text[1] - '0');
        minute = (text[colon + 1] - '0') * 10 + (text[colon + 2] - '0');
        return hour <= 23 && minute <= 59;
    }

    /// <summary>
    /// Returns the local calendar date with an unspecified kind, which is the shape LocalToInstant
    /// expects.
    /// </summary>
    public static DateTime LocalDay(DateTimeOffset instant, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(instant, zone).Date;

    /// <summary>
    /// Wall clock to exact instant. A wall clock that does not exist (a spring
    /// gap) advances minute by minute until it does; an ambiguous one takes
    /// the larger offset, which is the earlier instant.
    /// </summary>
    public static DateTimeOffset LocalToInstant(DateTime localDay, int hour, int minute, TimeZoneInfo zone)
    {
        // The guard stops the loop after one day of steps. For example, 02:30 inside a 02:00–03:00
        // spring gap becomes 03:00.
        var wall = new DateTime(localDay.Year, localDay.Month, localDay.Day, hour, minute, 0, DateTimeKind.Unspecified);
        for (var guard = 0; guard < 1440 && zone.IsInvalidTime(wall); guard++)
        {
            wall = wall.AddMinutes(1);
        }

        TimeSpan offset;
        if (zone.IsAmbiguousTime(wall))
        {
            // Starting from the minimum value ensures any real candidate is larger. For example,
            // in a fall-back hour with offsets −4h and −5h, 01:30 takes −4h.
            offset = TimeSpan.MinValue;
            foreach (var candidate in zone.GetAmbiguousTimeOffsets(wall))
            {
                if (candidate > offset)
                {
                    offset = candidate;
                }
            }
        }
        else
        {
            offset = zone.GetUtcOffset(wall);
        }

        return new DateTimeOffset(wall, offset);
    }

    /// <summary>
    /// An instant equal to now is not ahead; it counts only through catch-up, which needs the
    /// CatchUp flag and an age strictly under the window.
    /// </summary>
    private static bool IsAheadOrCatchable(DateTimeOffset at, DateTimeOffset now, ReminderLimits limits)
        => at > now || (limits.CatchUp && now - at < CatchUpWindow);

    /// <summary>
    /// Two values that differ by 59,999 ms are the same moment; values that differ by 60,000 ms are
    /// not.
    /// </summary>
    public static bool SameMoment(long fireAtMsA, long fireAtMsB)
        => Math.Abs(fireAtMsA - fireAtMsB) < 60_000;

    /// <summary>
    /// The today-list counts in local days: open tasks due today, and open
    /// tasks overdue from an earlier day.
    /// </summary>
    public static (int DueToday, int Overdue) TodayCounts(ReminderPlanInput input, DateTime day)
    {
        // Items due after the given day are counted in neither total.
        var dueToday = 0;
        var overdue = 0;
        foreach (var (_, dueDay) in TodayListItems(input))
        {
            if (dueDay == day)
            {
                dueToday++;
            }
            else if (dueDay < day)
            {
                overdue++;
            }
        }

        return (dueToday, overdue);
    }

    /// <summary>
    /// Produces the open, dated tasks that appear in the today list, each with its local due day.
    /// </summary>
    private static IEnumerable<(TLTask Task, DateTime Day)> TodayListItems(ReminderPlanInput input)
    {
        var projects = new Dictionary<string, ReminderProject>(StringComparer.Ordinal);
        foreach (var p in input.Projects)
        {
            projects[p.Id] = p;
        }

        // A shared copy wins; a personal copy counts only where no shared
        // task has that identity.
        var sharedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tree in input.Trees)
        {
            if (tree.SharedProjectId == null || !tree.IsLoaded)
            {
                continue;
            }

            foreach (var task in tree.Tasks)
            {
                if (!task.IsDeleted)
                {
                    sharedIds.Add(task.Id);
                }
            }
        }

        // The first shared copy of an id is the one counted. seen is checked before completion, so
        // if that first copy is completed, later copies of the same id are skipped too.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tree in input.Trees)
        {
            if (!tree.IsLoaded || tree.IsDeleted)
            {
                continue;
            }

            foreach (var task in tree.Tasks)
            {
                if (task.IsDeleted
                    || (tree.SharedProjectId == null && sharedIds.Contains(task.Id))
                    || !seen.Add(task.Id)
                    || task.IsCompleted
                    || task.DueDate is not { } due)
                {
                    continue;
                }

                // A project that is not found does not hide the task.
                if (!string.IsNullOrEmpty(task.ProjectId)
                    && projects.TryGetValue(task.ProjectId, out var project)
                    && (project.HideFromToday || project.IsDeleted))
                {
                    continue;
                }

                yield return (task, LocalDay(due, input.TimeZone));
            }
        }
    }

    /// <summary>The badge at an instant, over the same data the queue was built from.</summary>
    public static int BadgeAt(ReminderPlanInput input, DateTimeOffset at)
    {
        if (!input.DeviceOn)
        {
            return 0;
        }

        var zone = input.TimeZone;
        var day = LocalDay(at, zone);
        var count = 0;
        foreach (var (task, dueDay) in TodayListItems(input))
        {
            if (dueDay > day)
            {
                continue;
            }

            if (dueDay == day && DueInstant(task, dueDay, zone) is { } instant && at < instant)
            {
                continue; // its instant has not come yet
            }

            count++;
        }

        return count;
    }

    /// <summary>The next strictly-future instant at which the badge value changes, if any.</summary>
    public static DateTimeOffset? NextBadgeChange(ReminderPlanInput input, DateTimeOffset now)
    {
        if (!input.DeviceOn)
        {
            return null;
        }

        var zone = input.TimeZone;
        var day = LocalDay(now, zone);
        DateTimeOffset? earliest = null;
        foreach (var (task, dueDay) in TodayListItems(input))
        {
            if (dueDay != day)
            {
                continue;
            }

            var due = DueInstant(task, dueDay, zone);
            if (due is { } d && d > now && (earliest is null || d < earliest.Value))
            {
                earliest = d;
            }
        }

        return earliest;
    }

    /// <summary>
    /// Date-only tasks have no due instant, so callers count them from the start of their day.
    /// </summary>
    private static DateTimeOffset? DueInstant(TLTask task, DateTime dueDay, TimeZoneInfo zone)
        => TryParseDueTime(task.DueTime, out var hour, out var minute)
            ? LocalToInstant(dueDay, hour, minute, zone)
            : null;

    /// <summary>The badge value at the start of a local day.</summary>
    public static int BadgeFor(ReminderPlanInput input, DateTime day)
        => BadgeAt(input, LocalToInstant(day, 0, 0, input.TimeZone));

    /// <summary>
    /// For each enabled slot, writes up to `occurrences` fires that are ahead or catchable,
    /// starting today. Example: 2 occurrences, an 08:00 slot and now 10:00 without catch-up: today
    /// is skipped and the next two days are written. The bound day &lt;= occurrences leaves room
    /// for that extra day.
    /// </summary>
    private static List<PlannedNotification> PlanDaily(ReminderPlanInput input, DateTime today, (int DueToday, int Overdue) counts)
    {
        var result = new List<PlannedNotification>();
        var limits = input.Limits;
        // At least one occurrence is written per enabled slot, even when the limit is zero or
        // negative.
        var occurrences = Math.Max(1, limits.DailyOccurrences);
        foreach (var slot in input.Settings.Slots)
        {
            if (!slot.Enabled)
            {
                continue;
            }

            var written = 0;
            for (var day = 0; day <= occurrences && written < occurrences; day++)
            {
                var localDay = today.AddDays(day);
                var fire = LocalToInstant(localDay, slot.Hour, slot.Minute, input.TimeZone);
                // A day's occurrence already in the past is not written.
                if (!IsAheadOrCatchable(fire, input.Now, limits))
                {
                    continue;
                }

                written++;
                // due is true only for a past occurrence kept through catch-up.
                var due = fire <= input.Now;
                var body = "Check your tasks for today";
                var badgeNow = false;
                var silent = false;
                // With counted daily reminders, the body comes from today's counts; when that text
                // is null, the body is empty.
                if (limits.CountedDaily)
                {
                    var counted = DailyReminderText.Counted(counts.DueToday, counts.Overdue);
                    body = counted ?? string.Empty;
                    // A future fire updates the badge; one already past with
                    // nothing to count is delivered silently.
                    badgeNow = !due;
                    silent = due && counted == null;
                }

                result.Add(new PlannedNotification(
                    PlannedNotification.DailyId(slot.Slot, localDay),
                    ReminderKind.Daily,
                    fire,
                    "Todoing.ly",
                    body,
                    false,
                    false,
                    new ReminderPayload(ReminderKind.Daily, null, null, fire.ToUnixTimeMilliseconds(), input.AccountId, slot.Slot),
                    badgeNow) { Silent = silent });
            }
        }

        return result;
    }

    /// <summary>
    /// Writes one request at each of the next BadgeOnlyRequests local midnights, starting tomorrow.
    /// Each carries the badge that BadgeFor computes from the current data; zero or a negative
    /// value yields no requests.
    /// </summary>
    private static List<PlannedNotification> PlanBadgeOnly(ReminderPlanInput input, DateTime today)
    {
        var result = new List<PlannedNotification>();
        for (var day = 1; day <= input.Limits.BadgeOnlyRequests; day++)
        {
            var localDay = today.AddDays(day);
            var fire = LocalToInstant(localDay, 0, 0, input.TimeZone);
            result.Add(new PlannedNotification(
                PlannedNotification.BadgeId(localDay),
                ReminderKind.BadgeOnly,
                fire,
                string.Empty,
                string.Empty,
                false,
                false,
                new ReminderPayload(ReminderKind.BadgeOnly, null, null, fire.ToUnixTimeMilliseconds(), input.AccountId),
                false,
                BadgeFor(input, localDay)));
        }

        return result;
    }
}
