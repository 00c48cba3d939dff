/*
 * Presents one task row, or a synthetic section header, for a list view by wrapping a TLTask and
 * deriving display text, flags and tint values from it. Derived properties read the wrapped task
 * each time they are read, so nothing is cached; when something they depend on changes, the owner
 * must raise change notifications, as RefreshTimeLabel does for the time format. Row actions are
 * RelayCommands that call back into the owner with this row, and visibility of editing controls
 * combines RowRights with the shared-list gate. Only selection, selecting mode and expansion store
 * state that raises notifications when set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// One task row in an HomeView. Wraps a TLTask and surfaces the completion + navigation actions as commands.
/// </summary>
public sealed partial class TaskItemViewModel : ViewModelBase
{
    /// <summary>
    /// Assigned once in the constructor and never replaced, so every derived property reflects the
    /// current contents of this same task object.
    /// </summary>
    private readonly TLTask _task;
    private bool _isSelected;
    private bool _isSelecting;
    private bool _isExpanded;

    /// <summary>
    /// Defaults to full rights, so CanEdit and CanComplete stay true unless the owner narrows them.
    /// </summary>
    public RowPermissions RowRights { get; set; } = RowPermissions.All;

    public TaskItemViewModel(
        TLTask task,
        Action<TaskItemViewModel>? onToggleComplete = null,
        Action<TaskItemViewModel>? onOpen = null,
        Action<TaskItemViewModel>? onDelete = null)
    {
        _task = task ?? throw new ArgumentNullException(nameof(task));

        // CanExecute is fixed at construction by whether a callback was supplied, so a row built
        // without onToggleComplete keeps that command disabled; each callback receives this row so
        // one handler can serve the whole list.
        ToggleCompleteCommand = new RelayCommand(() => onToggleComplete?.Invoke(this), () => onToggleComplete != null);
        OpenCommand = new RelayCommand(() => onOpen?.Invoke(this), () => onOpen != null);
        DeleteCommand = new RelayCommand(() => onDelete?.Invoke(this), () => onDelete != null);
    }

    // region: data

    public TLTask Model => _task;

    public string Id => _task.Id;

    public string Title => _task.Title;

    public bool IsCompleted => _task.IsCompleted;

    /// <summary>Date/project header text, shown above the row when non-null.</summary>
    public string? GroupLabel { get; set; }

    public bool IsGroupStart { get; set; }

    public string? ProjectLabel { get; set; }

    public bool ShowProject { get; set; }

    public string? ProjectColorHex { get; set; }

    /// <summary>"Added by {you|name}" — leftmost (ghost) when the task is someone else's.</summary>
    public string? AddedByLabel { get; set; }

    public bool HasAddedBy => !string.IsNullOrEmpty(AddedByLabel);

    public bool IsWaitingToSync { get; set; }

    public string WaitingToSyncLabel => "Waiting to sync";

    // endregion

    // region: actions

    public RelayCommand ToggleCompleteCommand { get; }

    public RelayCommand OpenCommand { get; }

    public RelayCommand DeleteCommand { get; }

    /// <summary>My access on this task's shared list (null = personal/owner). Gated on this.</summary>
    public SharingPermissions? Permissions { get; set; }

    /// <summary>
    /// Header rows always get false here; for real tasks the shared-list gate decides per control,
    /// using Permissions as set by the owner.
    /// </summary>
    public bool CanToggle => !IsHeaderOnly && SharedPermissionGate.Allows(SharedControl.Checkbox, Permissions);
    public bool ShowCompleteAction => !IsHeaderOnly && SharedPermissionGate.Allows(SharedControl.CompleteMenu, Permissions);
    public bool CanEditTask => !IsHeaderOnly && SharedPermissionGate.Allows(SharedControl.Reschedule, Permissions);
    public bool CanDuplicate => !IsHeaderOnly && SharedPermissionGate.Allows(SharedControl.Duplicate, Permissions);

    // endregion

    // region: detail badges (stacked under the title)

    public IReadOnlyList<string> AssigneeBadges => Services.AssigneeBadges.For(_task);
    /// <summary>
    /// True only when the list exists and has at least one entry; a null list counts as no
    /// assignees.
    /// </summary>
    public bool HasAssignees => _task.AssigneeIds is { Count: > 0 };
    public string? AssigneeSummary => Services.AssigneeBadges.Summary(_task);

    public string? Notes => _task.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(_task.Notes);

    public string? ProjectId => _task.ProjectId;

    public bool IsRecurring => _task.RecurringRule != null;
    /// <summary>
    /// A null or negative value means no reminder, while zero minutes still counts as a reminder.
    /// </summary>
    public bool HasReminder => _task.ReminderMinutes is >= 0;

    public bool HasSubtasks => _task.Subtasks is { Count: > 0 };
    public string? SubtaskSummary
    {
        get
        {
            // Returns null for a missing or empty list; with three subtasks of which two are done,
            // the result is "2/3".
            var all = _task.Subtasks;
            if (all is not { Count: > 0 }) return null;
            var done = all.Count(s => s.IsCompleted);
            return $"{done}/{all.Count}";
        }
    }

    /// <summary>
    /// Unlike PriorityBadge, this label ignores completion and includes Low as a single mark.
    /// </summary>
    public string? PriorityLabel => _task.Priority switch
    {
        TaskPriority.High => "!!!",
        TaskPriority.Medium => "!!",
        TaskPriority.Low => "!",
        _ => null,
    };

    public bool HasDueDate => _task.DueDate.HasValue;

    /// <summary>A priority is set and the task is not done.</summary>
    private bool HasPriorityStyle => _task.Priority is not null && !_task.IsCompleted;

    /// <summary>
    /// Zero when there is no priority or the task is done; otherwise an active High task gets 0.14,
    /// Medium 0.08, and any other set priority falls to 0.04.
    /// </summary>
    public double PriorityTint => !HasPriorityStyle ? 0 : _task.Priority switch
    {
        TaskPriority.High => 0.14,
        TaskPriority.Medium => 0.08,
        _ => 0.04,
    };

    /// <summary>
    /// Same rules as PriorityTint with halved strengths, e.g. High gives 0.08 instead of 0.14.
    /// </summary>
    public double PriorityTintLight => !HasPriorityStyle ? 0 : _task.Priority switch
    {
        TaskPriority.High => 0.08,
        TaskPriority.Medium => 0.04,
        _ => 0.02,
    };

    /// <summary>"high" | "medium" | "low" only when priority set and not done; otherwise empty.</summary>
    public string PriorityStyleName => !HasPriorityStyle ? "" : _task.Priority switch
    {
        TaskPriority.High => "high",
        TaskPriority.Medium => "medium",
        _ => "low",
    };

    public TaskPriority? Priority => _task.Priority;

    public string? DueChip
    {
        get
        {
            if (_task.DueDate is not { } due)
                return null;

            // The due value is shifted to local time before taking the date, so the day shown
            // matches the user's clock rather than the stored offset.
            var local = due.LocalDateTime;
            var localDate = local.Date;
            // Both sides are whole dates, so a task due late tonight gives 0 and shows "Today"; a
            // difference of 2 or -2 falls through to the month-and-day format.
            var diff = (localDate - DateTime.Now.Date).Days;

            return diff switch
            {
                0 => "Today",
                1 => "Tomorrow",
                -1 => "Yesterday",
                _ => localDate.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture),
            };
        }
    }

    /// <summary>The due time, when set.</summary>
    public string? TimeChip => Services.TimeFormatting.Display(_task.DueTime);

    /// <summary>
    /// Follows whatever TimeChip returns, so it is true only when the display helper yields a
    /// non-null string.
    /// </summary>
    public bool HasTime => TimeChip != null;

    /// <summary>Re-formats the due date + time when the user switches clock format.</summary>
    public void RefreshTimeLabel()
    {
        // Only these two names are raised; other properties that use the time formatter are not
        // notified here.
        OnPropertyChanged(nameof(DueLabel));
        OnPropertyChanged(nameof(TimeChip));
    }

    public bool IsOverdue
    {
        get
        {
            // Completed tasks and undated tasks are never overdue.
            if (_task.IsCompleted || _task.DueDate is not { } due)
                return false;

            var day = due.LocalDateTime.Date;
            var today = DateTime.Now.Date;
            // Strictly before today, so a task due today is not overdue even if its time has
            // passed.
            return day < today;
        }
    }

    public string? DueLabel
    {
        get
        {
            if (_task.DueDate is not { } due)
                return null;

            var date = due.LocalDateTime.ToString("MMM d");
            var time = Services.TimeFormatting.Format(_task.DueTime);
            // The time part and the middle-dot separator are added only when the formatter returns
            // a non-empty string.
            return string.IsNullOrEmpty(time) ? date : $"{date} · {time}";
        }
    }

    /// <summary>
    /// Hidden for completed tasks and for Low, so only High and Medium produce a badge.
    /// </summary>
    public string? PriorityBadge => _task.IsCompleted ? null : _task.Priority switch
    {
        TaskPriority.High => "!!!",
        TaskPriority.Medium => "!!",
        _ => null,
    };

    public bool IsHighPriorityBadge => !_task.IsCompleted && _task.Priority == TaskPriority.High;
    public bool IsMediumPriorityBadge => !_task.IsCompleted && _task.Priority == TaskPriority.Medium;
    /// <summary>
    /// Null exactly when PriorityBadge is null, so screen readers get a name only when a badge is
    /// visible.
    /// </summary>
    public string? PriorityAccessibleName => PriorityBadge == null ? null
        : _task.Priority == TaskPriority.High ? "High priority" : "Medium priority";

    /// <summary>
    /// Reuses DueChip's relative wording such as "Today", with "No date" when none is set.
    /// </summary>
    public string ExpandedDateLabel => DueChip ?? "No date";
    public string ExpandedDateAction => _task.DueDate.HasValue ? "Change" : "Set date";

    /// <summary>Display name of the task's project (nav reads items before they hydrate).</summary>
    public string? ProjectName { get; set; }
    /// <summary>
    /// An empty or null project name is shown as "Inbox".
    /// </summary>
    public string ExpandedProjectLabel => string.IsNullOrEmpty(ProjectName) ? "Inbox" : ProjectName;

    public string? ChecklistLabel => SubtaskSummary;

    /// <summary>
    /// False when there are no subtasks, so an empty checklist never reads as finished.
    /// </summary>
    public bool ChecklistAllDone => _task.Subtasks is { Count: > 0 } list && list.All(s => s.IsCompleted);

    /// <summary>
    /// Only an unfinished recurring task offers removal of its repeat rule.
    /// </summary>
    public bool CanRemoveRepeat => !_task.IsCompleted && _task.RecurringRule != null;

    public bool IsFiled => !string.IsNullOrEmpty(_task.ProjectId);

    public bool CanEdit => RowRights.CanEdit;

    public bool CanComplete => RowRights.CanComplete;

    /// <summary>
    /// Both the row rights and the shared-list checkbox gate must allow completion.
    /// </summary>
    public bool CanCheck => CanComplete && CanToggle;

    public int? GroupCount { get; set; }

    public TaskSectionKind GroupKind { get; set; }

    public bool GroupIsDanger => GroupKind == TaskSectionKind.Overdue;

    /// <summary>Collapse action for a section header; null = not collapsible (Done).</summary>
    public Action? GroupToggle { get; set; }

    /// <summary>
    /// Headers built without a toggle action, such as Done, report false here.
    /// </summary>
    public bool GroupIsCollapsible => GroupToggle != null;

    public string CheckboxAccessibleName => _task.Title;

    public bool IsSelecting
    {
        get => _isSelecting;
        // Unlike the auto-properties above, these three setters go through SetField.
        set => SetField(ref _isSelecting, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>Whether this row shows its actions inline (Structured keyboard focus).</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    /// <summary>True for synthetic section-header rows (Sectioned layout).</summary>
    public bool IsHeaderOnly { get; private init; }

    /// <summary>
    /// Synthetic section-header row for HomeLayout.Sectioned.
    /// </summary>
    public static TaskItemViewModel HeaderRow(string label, TaskSectionKind kind,
        int? count, Action toggle) =>
        new(new TLTask { Id = "header:" + label, Title = label })
        {
            // The header's placeholder task id is built from the label, so two headers with the
            // same label share an id; no callbacks are passed, so all three commands stay
            // disabled, and IsHeaderOnly turns off the permission-gated actions.
            GroupLabel = label, IsGroupStart = true,
            GroupKind = kind, GroupCount = count, GroupToggle = toggle,
            IsHeaderOnly = true,
        };

    // endregion
}
