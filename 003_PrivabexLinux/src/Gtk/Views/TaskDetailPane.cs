using System.Linq;
using BravelyAccountGtk;
using Gio;
using Privabex.App.Logging;
using Privabex.App.Services;
using GDateTime = GLib.DateTime;
using TextBuffer = global::Gtk.TextBuffer;
using Privabex.App.ViewModels;
using Privabex.Sync;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;

namespace Privabex.Linux.Gtk.Views;

using Gtk = global::Gtk;

/// <summary>The full task-add/edit page on the desktop. Title over a large notes
/// area, then date / time / project / priority / recurrence rows and actions, over
/// the TaskEditViewModel. Escape or the toolbar Close asks to discard before closing.</summary>
internal sealed class TaskDetailPane : Gtk.Box
{
    private static readonly string[] PriorityLabels = ["None", "Low", "Medium", "High"];

    private static readonly TaskPriority?[] PriorityValues = [null, TaskPriority.Low, TaskPriority.Medium, TaskPriority.High];

    private static readonly string[] FrequencyLabels = ["Daily", "Weekly", "Monthly", "Yearly"];

    private static readonly RecurringFrequency[] FrequencyValues =
    [
        RecurringFrequency.Daily, RecurringFrequency.Weekly, RecurringFrequency.Monthly, RecurringFrequency.Yearly,
    ];

    private static readonly string[] WeekdayShort = ["M", "T", "W", "T", "F", "S", "S"];

    private readonly TaskEditViewModel _vm;
    private readonly List<string> _projectIds;
    private readonly Gtk.Box _recurrenceDetail;
    private readonly Gtk.Box _weekdayRow;

    // Shows the due date text; refreshed whenever the due date changes.
    private readonly Gtk.Label _dueLabel;

    // Host for the title's link rows, and the section shown only while links exist.
    private Gtk.Box _linkRows;
    private Gtk.Widget _linkSection;

    private readonly List<Gtk.Widget> _editFields = [];

    // Esc / Close: a clean task closes right away; a dirty one asks first.
    private void Leave()
    {
        if (!_vm.IsDirty)
        {
            // Nothing to lose, so cancel at once without a prompt.
            _vm.CancelCommand.Execute(null);
            return;
        }

        // Cancel runs only from the dialog's confirm callback; dismissing the dialog leaves the
        // editor open with its edits.
        DiscardChangesDialog.Show(this, "You have unsaved changes to this task.",
            () => _vm.CancelCommand.Execute(null));
    }

    private static (Gtk.Box Row, Gtk.Switch Switch) SwitchRow(string label, bool on, Action<bool> changed)
    {
        var row = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        var text = Gtk.Label.New(label);
        text.Halign = Gtk.Align.Start;
        text.Hexpand = true;
        row.Append(text);
        var sw = new Gtk.Switch { Valign = Gtk.Align.Center };
        sw.SetActive(on);
        GtkA11y.SetLabel(sw, label);
        sw.OnStateSet += (_, e) =>
        {
            // Returning false lets the switch apply the new state itself; returning true would
            // leave it visually unchanged.
            changed(e.State);
            return false;
        };
        row.Append(sw);
        return (row, sw);
    }

    private Gtk.Widget BuildAssignees()
    {
        var box = GtkUi.Box(Gtk.Orientation.Vertical, 6);

        // Summary face: avatar badges + the summary text, so the editor reads
        // "who's on this" at a glance.
        var head = GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        var badges = AssigneeBadgeStrip.Create(_vm.AssigneeBadgeLetters);
        head.Append(badges);
        var summary = Gtk.Label.New(_vm.AssigneeSummary);
        summary.Wrap = true;
        summary.Xalign = 0;
        summary.Halign = Gtk.Align.Start;
        head.Append(summary);
        box.Append(head);

        var heading = Gtk.Label.New("Assign to");
        heading.AddCssClass("td-h3");
        heading.Halign = Gtk.Align.Start;
        box.Append(heading);

        var list = GtkUi.Box(Gtk.Orientation.Vertical, 4);
        box.Append(list);
        var status = Gtk.Label.New(_vm.AssigneeStatus);
        status.AddCssClass("td-muted");
        status.Halign = Gtk.Align.Start;
        status.Xalign = 0;
        status.Wrap = true;
        box.Append(status);
        var clear = Gtk.Button.NewWithLabel("Clear All");
        clear.AddCssClass("td-flat");
        clear.Halign = Gtk.Align.Start;
        clear.OnClicked += (_, _) => _vm.ClearAssigneesCommand.Execute(null);
        box.Append(clear);

        void Rebuild()
        {
            // The next sibling is read before Remove, since a removed child no longer links to its
            // siblings.
            for (var child = list.GetFirstChild(); child != null;)
            {
                var next = child.GetNextSibling();
                list.Remove(child);
                child = next;
            }

            foreach (var choice in _vm.AssigneeChoices)
            {
                // The toggle handler writes back to the choice object itself rather than through
                // the view model.
                var captured = choice;
                var row = GtkUi.Box(Gtk.Orientation.Horizontal, 8);

                var initial = Gtk.Label.New(choice.Initial);
                initial.AddCssClass("td-pill");
                initial.Valign = Gtk.Align.Center;
                row.Append(initial);

                var labels = GtkUi.Box(Gtk.Orientation.Vertical, 0);
                labels.Hexpand = true;
                var name = Gtk.Label.New(choice.Name);
                name.Halign = Gtk.Align.Start;
                name.Xalign = 0;
                labels.Append(name);
                if (!string.IsNullOrEmpty(choice.RoleLabel))
                {
                    var role = Gtk.Label.New(choice.RoleLabel);
                    role.AddCssClass("td-muted");
                    role.Halign = Gtk.Align.Start;
                    role.Xalign = 0;
                    labels.Append(role);
                }

                row.Append(labels);

                var check = new Gtk.CheckButton
                {
                    Active = choice.IsAssigned,
                    Sensitive = _vm.CanEditAssignees,
                    TooltipText = choice.Name,
                    Valign = Gtk.Align.Center,
                };
                // Checking or unchecking a row changes that choice's IsAssigned; summary and
                // status refresh through the PropertyChanged handler below, not here.
                check.OnToggled += (_, _) => captured.IsAssigned = check.GetActive();
                row.Append(check);
                list.Append(row);
            }

            summary.SetText(_vm.AssigneeSummary);
            status.SetText(_vm.AssigneeStatus);
            AssigneeBadgeStrip.Fill(badges, _vm.AssigneeBadgeLetters);
            // Clear All is enabled only while the clear command can run, re-evaluated after each
            // rebuild.
            clear.SetSensitive(_vm.ClearAssigneesCommand.CanExecute(null));
        }

        // Route hops onto the UI thread: ObservableCollection + GTK widgets must never
        // be touched from worker threads on this backend (see the BravelyAccountGtk
        // UiDispatcher wiring).
        _vm.AssigneeChoices.CollectionChanged += (_, _) => BravelyAccountGtk.UiDispatcher.Post(Rebuild);
        _vm.PropertyChanged += (_, e) =>
        {
            // Only these two properties refresh the header in place; a membership change instead
            // rebuilds every row through CollectionChanged.
            if (e.PropertyName is nameof(TaskEditViewModel.AssigneeSummary) or nameof(TaskEditViewModel.AssigneeStatus))
                BravelyAccountGtk.UiDispatcher.Post(() => { summary.SetText(_vm.AssigneeSummary); status.SetText(_vm.AssigneeStatus); AssigneeBadgeStrip.Fill(badges, _vm.AssigneeBadgeLetters); clear.SetSensitive(_vm.ClearAssigneesCommand.CanExecute(null)); });
        };
        // Built once now so the list is filled before any collection change arrives.
        Rebuild();
        return Labeled("Assigned to", box);
    }

    // The title's link rows: each link's label and middle-truncated address open on
    // click; edits to the title rebuild them.
    private void RebuildLinkRows(string titleText)
    {
        var links = TaskTitleLinks.Links(titleText);
        for (var child = _linkRows.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            _linkRows.Remove(child);
            child = next;
        }

        // The section is hidden when the title holds no links, and its rows are cleared either
        // way.
        _linkSection.Visible = links.Count > 0;
        foreach (var segment in links)
        {
            var row = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
            // URL and label are markup-escaped before they go into the anchor, so quotes,
            // ampersands or angle brackets in them cannot break the Pango markup.
            var url = TaskTitleMarkup.Escape(segment.Url);
            var label = Gtk.Label.New("");
            label.SetMarkup($"<a href=\"{url}\" title=\"{url}\">{TaskTitleMarkup.Escape(segment.Label)}</a>");
            TaskTitleMarkup.WireOpen(label);
            label.Halign = Gtk.Align.Start;
            label.Xalign = 0;
            row.Append(label);

            var domain = Gtk.Label.New("");
            // The address is shortened to 48 characters before escaping so the cut never splits an
            // entity; Pango middle ellipsizing trims it further when space is short.
            var shown = TaskTitleMarkup.Escape(TaskTitleLinks.MiddleTruncate(segment.Url, 48));
            domain.SetMarkup($"<a href=\"{url}\" title=\"{url}\">{shown}</a>");
            TaskTitleMarkup.WireOpen(domain);
            domain.AddCssClass("td-muted");
            domain.Halign = Gtk.Align.Start;
            domain.Xalign = 0;
            domain.Ellipsize = Pango.EllipsizeMode.Middle;
            domain.Hexpand = true;
            row.Append(domain);
            _linkRows.Append(row);
        }
    }

    // The reminder picker, shown per the reminder control's IsVisible; a row explains
    // when device notifications are off and offers to turn them on. Property changes
    // rebuild the picker once per idle pass.
    private Gtk.Widget BuildReminderSection()
    {
        var reminder = _vm.Reminder;
        var box = GtkUi.Box(Gtk.Orientation.Vertical, 4);
        var section = Labeled(reminder.Label, box);

        // Device-notifications-off row with a turn-on button.
        var offRow = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        var offText = Gtk.Label.New(reminder.DeviceOffText);
        offText.AddCssClass("td-muted");
        offText.Halign = Gtk.Align.Start;
        offText.Xalign = 0;
        offText.Wrap = true;
        offText.Hexpand = true;
        offRow.Append(offText);
        var turnOn = Gtk.Button.NewWithLabel(reminder.TurnOnLabel);
        turnOn.AddCssClass("td-flat");
        turnOn.Valign = Gtk.Align.Center;
        turnOn.OnClicked += (_, _) => _vm.Reminder.TurnOn();
        offRow.Append(turnOn);

        Gtk.DropDown? drop = null;
        var shownLabels = Array.Empty<string>();
        var syncQueued = false;
        box.Append(offRow);
        void Rebuild()
        {
            syncQueued = false;
            // Visibility and the notifications-off row are re-read on every pass, even when the
            // choice list is unchanged and the method returns early below.
            section.Visible = reminder.IsVisible;
            offRow.Visible = reminder.ShowDeviceOff;

            var choices = reminder.Choices;
            var labels = new string[choices.Count];
            for (var i = 0; i < choices.Count; i++)
                labels[i] = choices[i].Label;
            // A negative SelectedIndex, meaning nothing matches, is clamped to 0 so the unsigned
            // cast cannot wrap to a huge index; the first choice is shown selected in that case.
            var selected = (uint)Math.Max(0, reminder.SelectedIndex);

            // Compared by label text, not by reference, so a fresh list with the same labels keeps
            // the existing dropdown.
            if (drop != null && labels.SequenceEqual(shownLabels))
            {
                // Same choice set: update the selection in place, keeping the open
                // popover and focus stable.
                if (drop.GetSelected() != selected) drop.SetSelected(selected);
                return;
            }

            // The old dropdown is dropped before the new one goes in; its handler still holds its
            // own captured choices, so it never reads the replacement list.
            if (drop != null) box.Remove(drop);
            var fresh = Gtk.DropDown.NewFromStrings(labels);
            fresh.SetSelected(selected);
            fresh.SetSensitive(_vm.CanEditFields);
            fresh.OnNotify += (_, e) =>
            {
                // OnNotify fires for every property; only a change of the selected index may reach
                // the view model.
                if (e.Pspec.GetName() != "selected") return;
                var picked = (int)fresh.GetSelected();
                // GetSelected returns an invalid-position sentinel when nothing is selected, which
                // casts to -1; the range check keeps that and any stale index from indexing
                // choices.
                if (picked >= 0 && picked < choices.Count)
                    _vm.Reminder.Pick(choices[picked].Minutes);
            };
            // Prepended so the dropdown stays above the notifications-off row, which was appended
            // first.
            box.Prepend(fresh);
            drop = fresh;
            shownLabels = labels;
        }

        void Refresh()
        {
            // Several property changes in one burst share a single queued rebuild; the flag is
            // cleared at the start of Rebuild so a later change queues again.
            if (syncQueued) return;
            syncQueued = true;
            // G_PRIORITY_DEFAULT_IDLE
            GLib.Functions.IdleAdd(200, () =>
            {
                // An exception from a GLib idle callback cannot be allowed to escape into the main
                // loop, so it is logged and the idle source still ends.
                try { Rebuild(); }
                catch (Exception ex) { AppLog.Warn("editor", "Reminder control refresh failed.", ex); }
                // Returning false removes the idle source, so each queued refresh runs exactly
                // once.
                return false;
            });
        }
        // The first build runs synchronously so the section has its dropdown and visibility before
        // the page is shown.
        Rebuild();
        reminder.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TaskReminderControl.Choices)
                or nameof(TaskReminderControl.ShowDeviceOff)
                or nameof(TaskReminderControl.IsVisible))
                Refresh();
        };
        return section;
    }

    private static Gtk.Widget Labeled(string label, Gtk.Widget field)
    {
        var box = GtkUi.Box(Gtk.Orientation.Vertical, 3);
        var heading = Gtk.Label.New(label);
        heading.AddCssClass("td-section");
        heading.Halign = Gtk.Align.Start;
        box.Append(heading);
        box.Append(field);
        return box;
    }

    private static string DueText(DateTimeOffset? due) =>
        due is { } d ? d.LocalDateTime.ToString("ddd, MMM d, yyyy", global::System.Globalization.CultureInfo.CurrentCulture)
        : "No due date";

    // The calendar's selected-date caption: Today/Tomorrow/Yesterday lead when they
    // apply, with the full date after.
    private static string SelectedText(DateTime day)
    {
        var dateText = day.ToString("MMMM d, yyyy", global::System.Globalization.CultureInfo.CurrentCulture);
        var today = DateTime.Today;
        // Equality compares the full DateTime, so day must be at midnight like DateTime.Today for
        // these labels to match.
        if (day == today) return "Today · " + dateText;
        if (day == today.AddDays(1)) return "Tomorrow · " + dateText;
        if (day == today.AddDays(-1)) return "Yesterday · " + dateText;
        return dateText;
    }

    /// <summary>
    /// A null buffer text is treated as empty so callers never see null.
    /// </summary>
    private static string GetAllText(TextBuffer buf) => buf.Text ?? string.Empty;
}
