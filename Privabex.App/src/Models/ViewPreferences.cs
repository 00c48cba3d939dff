using System.Collections.Generic;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.Models;

/// <summary>
/// The saved display state for the two filterable task lists — which
/// project, search text, sort, priority, group, and status each was last
/// left on — plus the saved state for the other non-table views (whether
/// the Calendar's completed-task week chips are shown). Members that need
/// one carry a default, so an older preferences file missing any of them
/// deserializes cleanly to that default.
/// </summary>
public sealed class ViewPreferences
{
    /// <summary>
    /// The Today fields have no initializer, so a preferences file missing them reads back as the
    /// TodaySort zero value, no priority and no project.
    /// </summary>
    public TodaySort TodaySort { get; set; }
    public TaskPriority? TodayPriority { get; set; }
    public string? TodayProjectId { get; set; }

    /// <summary>
    /// This and Store(TodayFilter) map the same three fields one to one. A new Today filter member
    /// needs a property here and a line in both methods.
    /// </summary>
    public TodayFilter ToTodayFilter() =>
        new() { Sort = TodaySort, Priority = TodayPriority, ProjectId = TodayProjectId };

    public void Store(TodayFilter filter)
    {
        TodaySort = filter.Sort;
        TodayPriority = filter.Priority;
        TodayProjectId = filter.ProjectId;
    }

    /// <summary>
    /// This starts as "" but stays nullable because a file can hold an explicit null.
    /// ToAllTasksFilter and Store both turn null into "", so the filter never sees null.
    /// </summary>
    public string? AllTasksSearch { get; set; } = "";
    public AllTasksSort AllTasksSort { get; set; }
    public TaskPriority? AllTasksPriority { get; set; }
    public string? AllTasksProjectId { get; set; }
    public AllTasksStatus AllTasksStatus { get; set; }
    public AllTasksGroup AllTasksGroup { get; set; }
    /// <summary>
    /// Whether the Completed Tasks section — the done-task list at the
    /// bottom of All Tasks — was last left expanded or collapsed.
    /// </summary>
    public bool AllTasksCompletedExpanded { get; set; }
    /// <summary>
    /// Whether the Calendar's completed-task week chips are shown.
    /// Defaults to shown, so an older preferences file missing this
    /// field likewise defaults to shown rather than hiding existing chips.
    /// </summary>
    public bool CalendarShowCompleted { get; set; } = true;

    /// <summary>
    /// Whether the user has seen the one-time Inbox triage explainer.
    /// </summary>
    public bool HasSeenInboxExplainer { get; set; }

    /// <summary>
    /// Starter template bundles hidden by "Remove from picker", keyed by
    /// each bundle's stable id. Defaults to an empty list, so an existing
    /// preferences file missing this field deserializes to an empty list
    /// rather than failing.
    /// </summary>
    public List<string> HiddenStarterTemplateIds { get; set; } = new();

    /// <summary>
    /// The template the New-task dialog's Template dropdown last used,
    /// keyed by the bundle's seeded group name.
    /// </summary>
    public string? StarterTemplateGroupName { get; set; }

    /// <summary>Builds the All Tasks filter; a missing search text becomes empty.</summary>
    public AllTasksFilter ToAllTasksFilter() =>
        new()
        {
            Search = AllTasksSearch ?? "",
            Sort = AllTasksSort,
            Priority = AllTasksPriority,
            ProjectId = AllTasksProjectId,
            Status = AllTasksStatus,
            Group = AllTasksGroup,
        };

    /// <summary>
    /// A null search is saved as "". A round trip through Store and ToAllTasksFilter therefore
    /// always yields a non-null Search.
    /// </summary>
    public void Store(AllTasksFilter filter)
    {
        AllTasksSearch = filter.Search ?? "";
        AllTasksSort = filter.Sort;
        AllTasksPriority = filter.Priority;
        AllTasksProjectId = filter.ProjectId;
        AllTasksStatus = filter.Status;
        AllTasksGroup = filter.Group;
    }
}
