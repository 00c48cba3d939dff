/*
 * Builds the task editor pane as one vertical column of GTK widgets over a TaskEditViewModel, and
 * keeps the two in step in both directions. Widget signals write each edit into the view model.
 * The view model's PropertyChanged and CanExecuteChanged events are posted to the UI dispatcher,
 * where a switch on the property name refreshes only the widgets that depend on it. Local syncing
 * flags, and comparisons against the current value, stop those refreshes from echoing back as new
 * edits. The assignee list and the reminder picker are built by their own helpers, each with its
 * own rebuild routine. Close and Escape both go through Leave, which confirms before throwing away
 * unsaved changes.
 */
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
    /// <summary>
    /// Parallel to PriorityValues: the label at an index names the value at the same index, and
    /// index 0 ("None") stands for a null priority.
    /// </summary>
    private static readonly string[] PriorityLabels = ["None", "Low", "Medium", "High"];

    private static readonly TaskPriority?[] PriorityValues = [null, TaskPriority.Low, TaskPriority.Medium, TaskPriority.High];

    private static readonly string[] FrequencyLabels = ["Daily", "Weekly", "Monthly", "Yearly"];

    /// <summary>
    /// Parallel to FrequencyLabels by index; Choice and the RecurrenceFrequency refresh both map a
    /// value back to its row through Array.IndexOf on this array.
    /// </summary>
    private static readonly RecurringFrequency[] FrequencyValues =
    [
        RecurringFrequency.Daily, RecurringFrequency.Weekly, RecurringFrequency.Monthly, RecurringFrequency.Yearly,
    ];

    /// <summary>
    /// Labels run Monday first, so position i stands for day number i + 1: "M" is 1 and the last
    /// "S" is 7.
    /// </summary>
    private static readonly string[] WeekdayShort = ["M", "T", "W", "T", "F", "S", "S"];

    private readonly TaskEditViewModel _vm;
    /// <summary>
    /// Parallel to the project dropdown's rows: row 0 is the Inbox (empty id), and row i holds the
    /// id of the project shown at row i.
    /// </summary>
    private readonly List<string> _projectIds;
    /// <summary>
    /// Holds the frequency, interval, weekday and end-date controls; it is shown only while the
    /// task repeats.
    /// </summary>
    private readonly Gtk.Box _recurrenceDetail;
    private readonly Gtk.Box _weekdayRow;

    // Shows the due date text; refreshed whenever the due date changes.
    private readonly Gtk.Label _dueLabel;

    // Host for the title's link rows, and the section shown only while links exist.
    private Gtk.Box _linkRows;
    private Gtk.Widget _linkSection;

    /// <summary>
    /// Every control that follows CanEditFields; SyncActions sets each one's Sensitive from that
    /// flag.
    /// </summary>
    private readonly List<Gtk.Widget> _editFields = [];

    /// <summary>
    /// Builds every control from the view model's current values before any handler can fire, then
    /// subscribes to view-model changes near the end, so the initial fill is never read back as an
    /// edit.
    /// </summary>
    public TaskDetailPane(TaskEditViewModel vm) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        GtkUi.ConfigureBox(this, Gtk.Orientation.Vertical, 0);
        ViewsCss.Ensure();
        AddCssClass("td-surface");
        WidthRequest = 380;
        Vexpand = true;

        // Toolbar: the heading and Close, which asks before dropping unsaved edits.
        var toolbar = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        toolbar.MarginStart = 16; toolbar.MarginEnd = 10; toolbar.MarginTop = 12; toolbar.MarginBottom = 6;
        var heading = Gtk.Label.New(vm.Heading);
        heading.AddCssClass("td-h2");
        heading.Halign = Gtk.Align.Start;
        heading.Hexpand = true;
        toolbar.Append(heading);
        var close = ViewsCss.IconButton("✕", "Close", "window-close-symbolic");
        close.OnClicked += (_, _) => Leave();
        toolbar.Append(close);
        Append(toolbar);

        // Scrolls vertically only, so long notes or lists grow the page downward instead of
        // widening the pane.
        var scroller = new Gtk.ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        var body = GtkUi.Box(Gtk.Orientation.Vertical, 14);
        body.MarginStart = 16; body.MarginEnd = 16; body.MarginBottom = 16;
        scroller.SetChild(body);
        Append(scroller);

        var notice = Gtk.Label.New(vm.ReadOnlyNotice ?? "");
        notice.AddCssClass("td-muted");
        notice.Wrap = true;
        notice.Xalign = 0;
        notice.Visible = vm.HasReadOnlyNotice;
        body.Append(notice);

        // Title, with its links listed under it while it carries any.
        var title = new Gtk.Entry { Hexpand = true };
        title.AddCssClass("td-input");
        title.SetPlaceholderText(EditorFields.TitlePlaceholder);
        title.SetText(vm.Title ?? "");
        // GObject's notify fires for every property, so the handler filters on "text"; the link
        // rows are rebuilt on each keystroke so they track the title as it is typed.
        title.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "text") return;
            _vm.Title = title.GetText();
            RebuildLinkRows(_vm.Title);
        };
        // Enter in the title saves, the same as the Save button.
        title.OnActivate += (_, _) => _vm.SaveCommand.Execute(null);
        body.Append(title);
        _editFields.Add(title);
        // _linkSection must exist before RebuildLinkRows runs, because that method sets its
        // visibility.
        _linkRows = GtkUi.Box(Gtk.Orientation.Vertical, 4);
        _linkSection = Labeled(EditorFields.Link, _linkRows);
        body.Append(_linkSection);
        RebuildLinkRows(vm.Title ?? "");

        // With AcceptsTab off, Tab moves focus out of the notes instead of inserting a tab
        // character.
        var notes = new Gtk.TextView { WrapMode = Gtk.WrapMode.WordChar, AcceptsTab = false };
        notes.AddCssClass("td-input");
        notes.SetSizeRequest(-1, 140);
        var buffer = notes.GetBuffer();
        buffer.SetText(vm.Notes ?? "", -1);
        // Each buffer change copies the whole text into the view model; the Notes refresh below
        // compares before writing back, so this does not loop.
        buffer.OnChanged += (_, _) => _vm.Notes = GetAllText(buffer);
        body.Append(Labeled(EditorFields.Notes, notes));
        _editFields.Add(notes);

        // Due date: a switch, the date text and a calendar captioned with the picked day.
        var dueBox = GtkUi.Box(Gtk.Orientation.Vertical, 6);
        var (dueRow, dueSwitch) = SwitchRow(EditorFields.HasDueDate, vm.HasDueDate, on => _vm.HasDueDate = on);
        dueBox.Append(dueRow);
        _dueLabel = Gtk.Label.New(DueText(vm.DueDate));
        _dueLabel.AddCssClass("td-muted");
        _dueLabel.Halign = Gtk.Align.Start;
        dueBox.Append(_dueLabel);
        var calendar = Gtk.Calendar.New();
        var picked = Gtk.Label.New("");
        picked.AddCssClass("td-muted");
        picked.Halign = Gtk.Align.Start;
        // Set while SelectCalendar pushes the view model's date into the calendar, so the
        // day-selected handler can tell that move apart from a user pick.
        var syncingCalendar = false;
        // Hides the calendar and its caption when there is no due date; otherwise it captions and
        // selects the local calendar day of that due date.
        void SyncCalendar()
        {
            calendar.Visible = picked.Visible = _vm.DueDate.HasValue;
            if (_vm.DueDate is not { } due) return;
            var day = due.LocalDateTime.Date;
            picked.SetText(SelectedText(day));
            syncingCalendar = true;
            // SelectDay raises OnDaySelected; the flag set just above makes that handler return
            // without writing a date back.
            calendar.SelectDay(GDateTime.NewLocal(day.Year, day.Month, day.Day, 0, 0, 0));
            syncingCalendar = false;
        }
        calendar.OnDaySelected += (_, _) =>
        {
            if (syncingCalendar) return;
            var date = calendar.GetDate();
            // GLib months run 1 to 12, the same numbering as System.DateTime, so the three parts
            // pass through unchanged.
            _vm.DueDate = DueDates.ForCalendarDay(date.GetYear(), date.GetMonth(), date.GetDayOfMonth());
        };
        dueBox.Append(calendar);
        dueBox.Append(picked);
        SyncCalendar();
        body.Append(Labeled(EditorFields.DueDate, dueBox));
        _editFields.Add(dueSwitch);
        _editFields.Add(calendar);

        var timeBox = GtkUi.Box(Gtk.Orientation.Vertical, 6);
        var (timeRow, timeSwitch) = SwitchRow(EditorFields.HasDueTime, vm.HasDueTime, on => _vm.HasDueTime = on);
        timeBox.Append(timeRow);
        // The picker starts hidden unless the task has a due time; the DueTime refresh shows or
        // hides it later.
        var time = new TimePickerBox(vm.TimeHour, vm.TimeMinute, vm.Use24HourTime) { Visible = vm.HasDueTime };
        time.Changed += (hour, minute) => _vm.SetTime(hour, minute);
        timeBox.Append(time);
        var timeError = Gtk.Label.New(vm.DueTimeError ?? "");
        timeError.AddCssClass("td-danger");
        timeError.Halign = Gtk.Align.Start;
        timeError.Visible = vm.DueTimeError != null;
        timeBox.Append(timeError);
        body.Append(Labeled(EditorFields.Time, timeBox));
        _editFields.Add(timeSwitch);
        _editFields.Add(time);

        // Project: the Inbox first (an empty id), then every project the task may move to.
        _projectIds = [];
        var project = Gtk.DropDown.NewFromStrings([]);
        // Guards the dropdown's "selected" notifications while SyncProjects replaces the model and
        // selection, so a rebuild never rewrites ProjectId.
        var syncingProjects = false;
        void SyncProjects()
        {
            syncingProjects = true;
            _projectIds.Clear();
            // The Inbox is stored as an empty string here and turned back into a null ProjectId
            // when it is picked.
            _projectIds.Add("");
            var labels = new List<string> { "Inbox" };
            foreach (var p in _vm.AvailableProjects)
            {
                _projectIds.Add(p.Id);
                // A project with an icon is shown as its emoji, two spaces, then its name; without
                // one, only the name is shown.
                labels.Add(string.IsNullOrEmpty(p.Icon) ? p.Name : ProjectAppearance.EmojiForIcon(p.Icon) + "  " + p.Name);
            }
            project.SetModel(Gtk.StringList.New([.. labels]));
            // IndexOf gives -1 for an id that is not in the list, and Math.Max turns that into 0,
            // so the dropdown falls back to the Inbox row.
            project.SetSelected((uint)Math.Max(0, _projectIds.IndexOf(_vm.ProjectId ?? "")));
            syncingProjects = false;
        }
        project.OnNotify += (_, e) =>
        {
            if (syncingProjects || e.Pspec.GetName() != "selected") return;
            // When nothing is selected, GetSelected returns GTK's invalid position, the largest
            // uint, which casts to -1; the range check below then skips it.
            var i = (int)project.GetSelected();
            if (i >= 0 && i < _projectIds.Count)
                _vm.ProjectId = _projectIds[i].Length == 0 ? null : _projectIds[i];
        };
        SyncProjects();
        body.Append(Labeled(EditorFields.Project, project));
        _editFields.Add(project);

        // Choice selects the current priority before it attaches its notify handler, so building
        // the dropdown does not write the value back.
        var priority = Choice(PriorityLabels, PriorityValues, vm.Priority, picked => _vm.Priority = picked);
        body.Append(Labeled(EditorFields.Priority, priority));
        _editFields.Add(priority);

        // Recurrence: the switch, then frequency, interval stepper, weekdays (weekly only) and the
        // optional end date.
        var repeatBox = GtkUi.Box(Gtk.Orientation.Vertical, 8);
        _recurrenceDetail = GtkUi.Box(Gtk.Orientation.Vertical, 8);
        // The detail box starts hidden or shown from IsRecurring and is toggled directly by the
        // switch below, without waiting for a view-model event.
        _recurrenceDetail.Visible = vm.IsRecurring;
        var (repeatRow, repeatSwitch) = SwitchRow(EditorFields.Repeats, vm.IsRecurring, on =>
        {
            _vm.IsRecurring = on;
            _recurrenceDetail.Visible = on;
        });
        repeatBox.Append(repeatRow);
        repeatBox.Append(_recurrenceDetail);
        _editFields.Add(repeatSwitch);

        // This lambda refers to _weekdayRow, which is assigned further down; that works because
        // Choice attaches the handler only after its initial SetSelected, so the lambda first runs
        // on a later user pick.
        var frequency = Choice(FrequencyLabels, FrequencyValues, vm.RecurrenceFrequency, picked =>
        {
            _vm.RecurrenceFrequency = picked;
            _weekdayRow.Visible = picked == RecurringFrequency.Weekly;
        });
        _recurrenceDetail.Append(Labeled(EditorFields.Frequency, frequency));
        _editFields.Add(frequency);

        var stepper = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        var fewer = Gtk.Button.NewWithLabel("−");
        var more = Gtk.Button.NewWithLabel("+");
        var interval = Gtk.Label.New(vm.RecurrenceIntervalLabel);
        fewer.OnClicked += (_, _) => _vm.DecrementInterval();
        more.OnClicked += (_, _) => _vm.IncrementInterval();
        stepper.Append(fewer);
        stepper.Append(interval);
        stepper.Append(more);
        _recurrenceDetail.Append(stepper);
        _editFields.Add(stepper);

        // Visible only for weekly recurrence; the frequency dropdown's callback toggles it
        // whenever a new frequency is picked.
        _weekdayRow = GtkUi.Box(Gtk.Orientation.Horizontal, 4);
        _weekdayRow.Visible = vm.RecurrenceFrequency == RecurringFrequency.Weekly;
        var dayButtons = new List<Gtk.ToggleButton>();
        for (var i = 0; i < WeekdayShort.Length; i++)
        {
            // Copied into a fresh local on each pass so every button's handler keeps its own day
            // number rather than the loop variable.
            var isoDay = i + 1;
            var day = Gtk.ToggleButton.NewWithLabel(WeekdayShort[i]);
            day.SetActive(vm.IsRecurrenceDaySelected(isoDay));
            // Only a change the view model doesn't hold yet toggles the day, so a resync is no edit.
            day.OnToggled += (_, _) =>
            {
                if (day.GetActive() != _vm.IsRecurrenceDaySelected(isoDay)) _vm.ToggleRecurrenceDay(isoDay);
            };
            dayButtons.Add(day);
            _weekdayRow.Append(day);
        }
        _recurrenceDetail.Append(Labeled(EditorFields.DaysOfWeek, _weekdayRow));
        _editFields.Add(_weekdayRow);

        var (endRow, endSwitch) = SwitchRow(EditorFields.EndDate, vm.HasRecurrenceEndDate, on => _vm.HasRecurrenceEndDate = on);
        _recurrenceDetail.Append(endRow);
        var endDate = Gtk.MenuButton.New();
        endDate.Halign = Gtk.Align.Start;
        var endCalendar = Gtk.Calendar.New();
        // Picks from the popover calendar are checked by the view model; the popover closes only
        // when TrySetRecurrenceEndDay accepts the day, so a refused pick leaves it open for
        // another try.
        endCalendar.OnDaySelected += (_, _) =>
        {
            var date = endCalendar.GetDate();
            // A refused day (before the earliest allowed) leaves the rule's end date as it was.
            if (_vm.TrySetRecurrenceEndDay(new DateTime(date.GetYear(), date.GetMonth(), date.GetDayOfMonth())))
                endDate.Popdown();
        };
        var endPopover = Gtk.Popover.New();
        endPopover.SetChild(endCalendar);
        endDate.SetPopover(endPopover);
        _recurrenceDetail.Append(endDate);
        _editFields.Add(endSwitch);
        _editFields.Add(endDate);
        body.Append(Labeled(EditorFields.Recurring, repeatBox));

        // The checklist editor gets its tick and edit permissions once, here, from the view model.
        var checklist = new ChecklistEditorBox(vm.Checklist, true, EditorFields.AddItemPlaceholder,
            vm.CanTickChecklist, vm.CanEditFields);
        body.Append(Labeled(EditorFields.Checklist, checklist));

        // The assignee section is built once and only its visibility follows ShowAssignees
        // afterward.
        var assignees = BuildAssignees();
        assignees.Visible = vm.ShowAssignees;
        body.Append(assignees);
        body.Append(BuildReminderSection());

        var addedBy = Gtk.Label.New(vm.AddedByLine ?? "");
        addedBy.AddCssClass("td-muted");
        addedBy.Halign = Gtk.Align.Start;
        addedBy.Visible = vm.HasAddedBy;
        body.Append(addedBy);

        // Actions: Save, Duplicate and Delete, each shown only where the task allows it.
        var actions = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        actions.MarginStart = 16; actions.MarginEnd = 16; actions.MarginTop = 8; actions.MarginBottom = 14;
        var delete = Gtk.Button.NewWithLabel(EditorFields.DeleteTask);
        delete.AddCssClass("td-flat");
        delete.AddCssClass("td-danger");
        // Delete always asks for confirmation first; the command runs only from the dialog's
        // confirm callback.
        delete.OnClicked += (_, _) => TaskDeleteConfirm.Show(this, _vm.DeletePrompt, () => _vm.DeleteCommand.Execute(null));
        actions.Append(delete);
        var duplicate = Gtk.Button.NewWithLabel(EditorFields.DuplicateTask);
        duplicate.AddCssClass("td-flat");
        duplicate.Visible = vm.ShowsDuplicate;
        // The handler is async void, so an exception thrown by DuplicateAsync would not reach any
        // caller; it is caught and logged here instead.
        duplicate.OnClicked += async (_, _) =>
        {
            try { await _vm.DuplicateAsync(); }
            catch (Exception ex) { AppLog.Warn("editor", "Duplicating the task failed.", ex); }
        };
        actions.Append(duplicate);
        var spacer = GtkUi.Box(Gtk.Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        actions.Append(spacer);
        var save = Gtk.Button.NewWithLabel(EditorFields.Save);
        save.AddCssClass("td-cta");
        save.OnClicked += (_, _) => _vm.SaveCommand.Execute(null);
        actions.Append(save);
        Append(actions);

        // Save is both shown and enabled from the view model, and CanEditFields is applied to
        // every control in _editFields in one pass.
        void SyncActions()
        {
            save.Visible = _vm.ShowSave;
            save.Sensitive = _vm.SaveCommand.CanExecute(null);
            delete.Visible = _vm.ShowDelete;
            foreach (var field in _editFields) field.Sensitive = _vm.CanEditFields;
        }
        // Redraws all recurrence controls from the view model; it is called after interval,
        // weekday, end-date and frequency changes.
        void SyncRecurrence()
        {
            interval.SetText(_vm.RecurrenceIntervalLabel);
            fewer.Sensitive = _vm.CanDecrementInterval;
            more.Sensitive = _vm.CanIncrementInterval;
            endSwitch.SetActive(_vm.HasRecurrenceEndDate);
            endDate.Visible = _vm.HasRecurrenceEndDate;
            // The label is cleared when there is no end date, and the button is hidden at the same
            // time.
            endDate.SetLabel(_vm.HasRecurrenceEndDate ? EditorFields.EndsOn + " " + DueText(_vm.RecurrenceEndDate) : "");
            // SetActive fires each button's OnToggled, but the handler toggles a day only when the
            // button disagrees with the view model, so this resync changes nothing.
            for (var i = 0; i < dayButtons.Count; i++) dayButtons[i].SetActive(_vm.IsRecurrenceDaySelected(i + 1));
        }
        // Both sync routines run once here so the first paint matches the view model, before the
        // subscriptions below take over.
        SyncActions();
        SyncRecurrence();
        // Post runs SyncActions later on the UI thread, whichever thread raised the event.
        _vm.SaveCommand.CanExecuteChanged += (_, _) => BravelyAccountGtk.UiDispatcher.Post(SyncActions);
        // Each case refreshes only the widgets that depend on the named property; property names
        // without a case are ignored.
        _vm.PropertyChanged += (_, e) => BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(TaskEditViewModel.Title):
                    // The text is replaced only when it differs, so an edit the user just typed
                    // does not come back as SetText and move the cursor.
                    if (title.GetText() != (_vm.Title ?? "")) title.SetText(_vm.Title ?? "");
                    break;
                case nameof(TaskEditViewModel.Notes):
                    // Same comparison as the title: the buffer is reset only when the view model
                    // holds text the buffer does not already show.
                    if (GetAllText(buffer) != (_vm.Notes ?? "")) buffer.SetText(_vm.Notes ?? "", -1);
                    break;
                case nameof(TaskEditViewModel.DueDate):
                    _dueLabel.SetText(DueText(_vm.DueDate));
                    dueSwitch.SetActive(_vm.HasDueDate);
                    SyncCalendar();
                    break;
                case nameof(TaskEditViewModel.DueTime):
                    timeSwitch.SetActive(_vm.HasDueTime);
                    time.Visible = _vm.HasDueTime;
                    time.Set(_vm.TimeHour, _vm.TimeMinute);
                    break;
                case nameof(TaskEditViewModel.DueTimeError):
                    timeError.SetText(_vm.DueTimeError ?? "");
                    timeError.Visible = _vm.DueTimeError != null;
                    break;
                case nameof(TaskEditViewModel.ProjectId):
                case nameof(TaskEditViewModel.AvailableProjects):
                    SyncProjects();
                    break;
                case nameof(TaskEditViewModel.Priority):
                    // An unknown priority value maps through Math.Max to row 0, "None".
                    priority.SetSelected((uint)Math.Max(0, Array.IndexOf(PriorityValues, _vm.Priority)));
                    break;
                case nameof(TaskEditViewModel.IsRecurring):
                    repeatSwitch.SetActive(_vm.IsRecurring);
                    break;
                case nameof(TaskEditViewModel.RecurrenceFrequency):
                    // SyncRecurrence runs after a frequency change as well, so the interval label
                    // is read again.
                    frequency.SetSelected((uint)Math.Max(0, Array.IndexOf(FrequencyValues, _vm.RecurrenceFrequency)));
                    SyncRecurrence();
                    break;
                case nameof(TaskEditViewModel.RecurrenceInterval):
                case nameof(TaskEditViewModel.RecurrenceDays):
                case nameof(TaskEditViewModel.RecurrenceEndDate):
                    SyncRecurrence();
                    break;
                case nameof(TaskEditViewModel.ShowAssignees):
                    assignees.Visible = _vm.ShowAssignees;
                    break;
                case nameof(TaskEditViewModel.ReadOnlyNotice):
                    notice.SetText(_vm.ReadOnlyNotice ?? "");
                    notice.Visible = _vm.HasReadOnlyNotice;
                    break;
                case nameof(TaskEditViewModel.CanEditFields):
                case nameof(TaskEditViewModel.ShowSave):
                case nameof(TaskEditViewModel.ShowDelete):
                    SyncActions();
                    break;
            }
        });

        // Escape anywhere in the editor leaves it the way Close does.
        var keys = Gtk.EventControllerKey.New();
        // Returning true marks Escape as handled so it does not propagate further; every other key
        // returns false and passes through.
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            Leave();
            return true;
        };
        AddController(keys);
    }

    // Esc / Close: a clean task closes right away; a dirty one asks first.
    private void Leave()
    {
        // With nothing changed, Cancel runs at once and no dialog is shown.
        if (!_vm.IsDirty)
        {
            _vm.CancelCommand.Execute(null);
            return;
        }

        // The cancel command runs only from the dialog's discard callback, so dismissing the
        // dialog keeps the editor open with its edits.
        DiscardChangesDialog.Show(this, "You have unsaved changes to this task.",
            () => _vm.CancelCommand.Execute(null));
    }

    // A dropdown over fixed choices, starting on the current value; a pick reports its value.
    private static Gtk.DropDown Choice<T>(string[] labels, T[] values, T current, Action<T> picked)
    {
        // The selection is set before the notify handler is attached, so the starting value is
        // never reported through picked.
        var drop = Gtk.DropDown.NewFromStrings(labels);
        // A current value not found in values yields -1 from IndexOf and becomes row 0; for
        // example, a null priority finds index 0 directly because PriorityValues holds null there.
        drop.SetSelected((uint)Math.Max(0, Array.IndexOf(values, current)));
        drop.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected") return;
            var i = (int)drop.GetSelected();
            // The invalid position from an empty selection casts to -1 and fails this check, so
            // picked is called only with a real value.
            if (i >= 0 && i < values.Length) picked(values[i]);
        };
        return drop;
    }

    /// <summary>
    /// Returns the row for layout together with the switch itself, so callers can add the switch to
    /// _editFields and set it again from refreshes.
    /// </summary>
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
        // The changed callback receives the requested state; returning false lets GTK's default
        // handler go on and move the switch to that state.
        sw.OnStateSet += (_, e) =>
        {
            changed(e.State);
            return false;
        };
        row.Append(sw);
        return (row, sw);
    }

    /// <summary>
    /// Builds the summary head, the "Assign to" list and the Clear All button, wrapped under an
    /// "Assigned to" heading; Rebuild re-creates the list rows from AssigneeChoices and refreshes
    /// the summary parts.
    /// </summary>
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
            // Each child's next sibling is read before the child is removed, because a removed
            // child is no longer in the list and its sibling link cannot be followed.
            for (var child = list.GetFirstChild(); child != null;)
            {
                var next = child.GetNextSibling();
                list.Remove(child);
                child = next;
            }

            foreach (var choice in _vm.AssigneeChoices)
            {
                // Each checkbox writes IsAssigned straight onto its own choice object; the view
                // model reports the resulting summary and status through the events below.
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
                check.OnToggled += (_, _) => captured.IsAssigned = check.GetActive();
                row.Append(check);
                list.Append(row);
            }

            summary.SetText(_vm.AssigneeSummary);
            status.SetText(_vm.AssigneeStatus);
            AssigneeBadgeStrip.Fill(badges, _vm.AssigneeBadgeLetters);
            clear.SetSensitive(_vm.ClearAssigneesCommand.CanExecute(null));
        }

        // Route hops onto the UI thread: ObservableCollection + GTK widgets must never
        // be touched from worker threads on this backend (see the BravelyAccountGtk
        // UiDispatcher wiring).
        _vm.AssigneeChoices.CollectionChanged += (_, _) => BravelyAccountGtk.UiDispatcher.Post(Rebuild);
        // Summary or status changes refresh the head, status and Clear All state without
        // rebuilding the rows, so the checkboxes are not re-created while the user is ticking
        // them.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TaskEditViewModel.AssigneeSummary) or nameof(TaskEditViewModel.AssigneeStatus))
                BravelyAccountGtk.UiDispatcher.Post(() => { summary.SetText(_vm.AssigneeSummary); status.SetText(_vm.AssigneeStatus); AssigneeBadgeStrip.Fill(badges, _vm.AssigneeBadgeLetters); clear.SetSensitive(_vm.ClearAssigneesCommand.CanExecute(null)); });
        };
        // The first Rebuild fills the list from the current choices before any change event
        // arrives.
        Rebuild();
        return Labeled("Assigned to", box);
    }

    // The title's link rows: each link's label and middle-truncated address open on
    // click; edits to the title rebuild them.
    private void RebuildLinkRows(string titleText)
    {
        // The existing rows are removed first, so the rows always reflect only the links in the
        // current title text.
        var links = TaskTitleLinks.Links(titleText);
        for (var child = _linkRows.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            _linkRows.Remove(child);
            child = next;
        }

        // With no links, the section, heading included, is hidden.
        _linkSection.Visible = links.Count > 0;
        foreach (var segment in links)
        {
            var row = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
            // The address is escaped before it goes into the Pango markup, both as the link target
            // and as its tooltip title.
            var url = TaskTitleMarkup.Escape(segment.Url);
            var label = Gtk.Label.New("");
            label.SetMarkup($"<a href=\"{url}\" title=\"{url}\">{TaskTitleMarkup.Escape(segment.Label)}</a>");
            TaskTitleMarkup.WireOpen(label);
            label.Halign = Gtk.Align.Start;
            label.Xalign = 0;
            row.Append(label);

            var domain = Gtk.Label.New("");
            // The visible text is cut to 48 characters in the middle before escaping, and the
            // label also ellipsizes in the middle when space is short.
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
        // The reminder control is read once here; its PropertyChanged handler below schedules
        // redraws.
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
        // The labels the current dropdown was built from; Rebuild compares against them to choose
        // between updating the selection and replacing the dropdown.
        var shownLabels = Array.Empty<string>();
        // True while an idle rebuild is pending, so a burst of property changes costs a single
        // rebuild.
        var syncQueued = false;
        box.Append(offRow);
        void Rebuild()
        {
            // Cleared first so that any change arriving after this point queues a fresh rebuild.
            syncQueued = false;
            section.Visible = reminder.IsVisible;
            offRow.Visible = reminder.ShowDeviceOff;

            var choices = reminder.Choices;
            var labels = new string[choices.Count];
            for (var i = 0; i < choices.Count; i++)
                labels[i] = choices[i].Label;
            // A SelectedIndex of -1 (no match) falls back to the first choice.
            var selected = (uint)Math.Max(0, reminder.SelectedIndex);

            // The first call always takes the replacement branch, since drop is still null.
            if (drop != null && labels.SequenceEqual(shownLabels))
            {
                // Same choice set: update the selection in place, keeping the open
                // popover and focus stable.
                if (drop.GetSelected() != selected) drop.SetSelected(selected);
                return;
            }

            // The old dropdown is removed before the new one goes in; its handler was bound to the
            // old choices list and the two are dropped together.
            if (drop != null) box.Remove(drop);
            var fresh = Gtk.DropDown.NewFromStrings(labels);
            fresh.SetSelected(selected);
            fresh.SetSensitive(_vm.CanEditFields);
            fresh.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "selected") return;
                // The handler indexes the choices list captured in the rebuild that built this
                // dropdown, so a pick maps to the minutes shown on that same row.
                var picked = (int)fresh.GetSelected();
                if (picked >= 0 && picked < choices.Count)
                    _vm.Reminder.Pick(choices[picked].Minutes);
            };
            // Prepend keeps the dropdown above the device-notifications row appended earlier.
            box.Prepend(fresh);
            drop = fresh;
            shownLabels = labels;
        }

        void Refresh()
        {
            // Returns early while a rebuild is already queued; that queued rebuild reads the
            // latest state anyway.
            if (syncQueued) return;
            syncQueued = true;
            // G_PRIORITY_DEFAULT_IDLE
            GLib.Functions.IdleAdd(200, () =>
            {
                try { Rebuild(); }
                catch (Exception ex) { AppLog.Warn("editor", "Reminder control refresh failed.", ex); }
                // Returning false removes the idle source, so each queued callback runs once.
                return false;
            });
        }
        Rebuild();
        // Only changes to Choices, ShowDeviceOff and IsVisible schedule a rebuild; other
        // properties of the reminder control are ignored here.
        reminder.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TaskReminderControl.Choices)
                or nameof(TaskReminderControl.ShowDeviceOff)
                or nameof(TaskReminderControl.IsVisible))
                Refresh();
        };
        return section;
    }

    /// <summary>
    /// Stacks a small section heading over any field; used for most rows in the editor.
    /// </summary>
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

    /// <summary>
    /// Formats the due date in local time with the current culture's month and day names, as the
    /// short weekday, short month, day and four-digit year; a null due date reads "No due date".
    /// </summary>
    private static string DueText(DateTimeOffset? due) =>
        due is { } d ? d.LocalDateTime.ToString("ddd, MMM d, yyyy", global::System.Globalization.CultureInfo.CurrentCulture)
        : "No due date";

    // The calendar's selected-date caption: Today/Tomorrow/Yesterday lead when they
    // apply, with the full date after.
    private static string SelectedText(DateTime day)
    {
        // The full date always follows; when the day equals DateTime.Today plus or minus one day,
        // or Today itself, a relative word goes in front of it.
        var dateText = day.ToString("MMMM d, yyyy", global::System.Globalization.CultureInfo.CurrentCulture);
        var today = DateTime.Today;
        if (day == today) return "Today · " + dateText;
        if (day == today.AddDays(1)) return "Tomorrow · " + dateText;
        if (day == today.AddDays(-1)) return "Yesterday · " + dateText;
        return dateText;
    }

    /// <summary>
    /// A null Text reads as an empty string, so the Notes comparison above never sees null from the
    /// buffer side.
    /// </summary>
    private static string GetAllText(TextBuffer buf) => buf.Text ?? string.Empty;
}
