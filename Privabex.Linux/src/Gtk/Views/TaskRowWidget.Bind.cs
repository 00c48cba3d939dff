using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// The binding half of the pooled row: every visible part is set from the view model, so a row
/// reused for another task shows nothing of the one before.
internal sealed partial class TaskRowWidget
{
    public void Bind(TaskItemViewModel vm)
    {
        Vm = vm;

        // The group header: on a synthetic header row (a collapsed section) or above the first row
        // of a headed section.
        _group.Visible = vm.IsGroupStart && vm.GroupLabel is not null;
        _groupLabel.SetText(vm.GroupLabel ?? "");
        if (vm.GroupIsDanger) { _groupLabel.AddCssClass("td-header-danger"); } else { _groupLabel.RemoveCssClass("td-header-danger"); }
        _groupCount.Visible = vm.GroupCount is not null;
        _groupCount.SetText(vm.GroupCount?.ToString() ?? "");
        _groupChevron.Visible = vm.GroupIsCollapsible;
        // A header-only row stands for a collapsed section; a section showing its rows is open.
        _groupChevron.SetText(vm.IsHeaderOnly ? "▸" : "▾");
        _card.Visible = !vm.IsHeaderOnly;
        if (vm.IsHeaderOnly) { SyncDragSource(); return; }

        _card.AddCssClass("td-row");
        _suppressToggle = true;
        _check.SetActive(vm.IsCompleted);
        _suppressToggle = false;
        _check.Sensitive = vm.CanCheck;
        GtkA11y.SetLabel(_check, vm.CheckboxAccessibleName);
        GtkA11y.SetDescription(_check, vm.IsCompleted ? "Mark incomplete" : "Mark complete");

        _badge.Visible = vm.PriorityBadge is not null;
        _badge.SetText(vm.PriorityBadge ?? "");
        _badge.RemoveCssClass("td-badge-high");
        _badge.RemoveCssClass("td-badge-medium");
        if (vm.PriorityBadge is not null) { _badge.AddCssClass(vm.IsHighPriorityBadge ? "td-badge-high" : "td-badge-medium"); }
        _badge.TooltipText = vm.PriorityAccessibleName;

        TaskTitleMarkup.Apply(_title, vm.Title);
        if (vm.IsCompleted) { _title.AddCssClass("td-struck"); } else { _title.RemoveCssClass("td-struck"); }

        // Meta chips, each shown only while it has something to say.
        _waiting.Visible = vm.IsWaitingToSync;
        _dueChip.Visible = vm.DueChip is not null;
        _dueLabel.SetText(vm.DueChip ?? "");
        _dueIcon.Visible = !vm.IsOverdue;
        _overdueIcon.Visible = vm.IsOverdue;
        _dueLabel.RemoveCssClass(vm.IsOverdue ? "td-muted" : "td-overdue");
        _dueLabel.AddCssClass(vm.IsOverdue ? "td-overdue" : "td-muted");
        _addedBy.Visible = vm.HasAddedBy;
        _addedBy.SetText(vm.AddedByLabel ?? "");
        BindProjectChip(vm);
        _timeChip.Visible = vm.HasTime;
        _timeLabel.SetText(vm.TimeChip ?? "");
        _repeatIcon.Visible = vm.IsRecurring;
        _checklistChip.Visible = vm.HasSubtasks;
        _checklistLabel.SetText(vm.ChecklistLabel ?? "");
        Accent(_checklistChip, vm.ChecklistAllDone);
        _notesIcon.Visible = vm.HasNotes;
        _meta.Visible = vm.IsWaitingToSync || vm.DueChip is not null || vm.HasAddedBy || _projectChip.Visible
            || vm.HasTime || vm.IsRecurring || vm.HasSubtasks || vm.HasNotes;

        _assignees.Visible = vm.HasAssignees;
        if (vm.HasAssignees) { AssigneeBadgeStrip.Fill(_assignees, vm.AssigneeBadges); }
        _assignees.TooltipText = vm.AssigneeSummary;

        // Inline actions follow the row menu's gates: they show or hide, never grey out.
        var editable = vm.CanEdit && !vm.IsCompleted;
        _removeRepeat.Visible = vm.CanEdit && vm.CanRemoveRepeat;
        _dateButton.Visible = editable;
        Accent(_dateButton, vm.HasDueDate);
        _projectButton.Visible = editable;
        Accent(_projectButton, vm.IsFiled);
        SetIcon(_expandButton, vm.IsExpanded ? "pan-up-symbolic" : "pan-down-symbolic", vm.IsExpanded ? "▴" : "▾");
        _expandButton.TooltipText = vm.IsExpanded ? "Hide details" : "Show details";

        _expanded.Visible = vm.IsExpanded;
        _expandedDate.SetText(vm.ExpandedDateLabel);
        _expandedDateAction.SetLabel(vm.ExpandedDateAction);
        _expandedDateAction.Visible = editable;
        _expandedClearDate.Visible = editable && vm.HasDueDate;
        _expandedProject.SetLabel(vm.ExpandedProjectLabel);
        _expandedProject.Sensitive = editable;
        _priorityPills.Visible = editable;
        foreach (var (value, pill) in _pills)
        {
            if (TaskRowMenu.PriorityFor(value) == vm.Priority) { pill.AddCssClass("td-ppill-active"); }
            else { pill.RemoveCssClass("td-ppill-active"); }
        }

        // The priority tint follows the surface's lightness; the class from the last bind goes first.
        if (_rowClass is not null) { _card.RemoveCssClass(_rowClass); }
        _rowClass = ViewsCss.RowClass(vm, GtkUi.IsLightSurface);
        if (_rowClass is not null) { _card.AddCssClass(_rowClass); }

        SyncDragSource();
        ApplySelection();
    }
}
