using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Services;
using Privabex.Sync;
using Privabex.Sync.Models;
using Privabex.Sync.Parsing;

namespace Privabex.App.ViewModels;

/// <summary>
/// The ViewModel for creating or modifying a single task, including its subtasks.
/// </summary>
public sealed class TaskEditViewModel : ViewModelBase
{
    private readonly TaskService _service;
    private readonly TLTask _task;

    public ObservableCollection<AssigneeChoiceViewModel> AssigneeChoices { get; } = [];
    /// <summary>The title the task had when this editor loaded.</summary>
    private readonly string _openedTitle;
    private string _title, _notes, _dueTime;
    private DateTimeOffset? _dueDate, _recurrenceEndDate;
    private TaskPriority? _priority;
    private string? _projectId;
    private bool _isRecurring;
    private RecurringFrequency _recurrenceFrequency;
    private int _recurrenceInterval;
    private readonly HashSet<int> _recurrenceDays;
    private string? _dueTimeError;

    private SharingPermissions _permissions;
    private bool _resettingSubtasks;
    private string? _kanbanColumn;

    private IReadOnlyList<SharedProjectMember> _members = Array.Empty<SharedProjectMember>();
    private List<string> _assigneeIds = new();
    private Dictionary<string, string> _assigneeNames = new(StringComparer.Ordinal);

    public TaskEditViewModel(
        TaskService service,
        TLTask task,
        bool isNew,
        IReadOnlyList<Project>? projects = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _task = task ?? throw new ArgumentNullException(nameof(task));

        IsNew = isNew;
        AvailableProjects = projects ?? Array.Empty<Project>();

        _title = task.Title;
        // For a new task this is null, so the priority reading on save sees no title to
        // compare against.
        _openedTitle = isNew ? null : task.Title;
        _notes = task.Notes;
        _dueDate = task.DueDate;
        _dueTime = task.DueTime;
        _priority = task.Priority;
        _projectId = task.ProjectId;

        Reminder = new TaskReminderControl(
            task.ReminderMinutes,
            () => SaveCommand.CanExecute(null),
            () => DueTime);
        PropertyChanged += (_, e) =>
        {
            // The reminder depends on the due date and time, so it refreshes whenever either
            // changes.
            if (e.PropertyName is "DueDate" or "DueTime")
                Reminder.Refresh();
        };


        var rule = task.RecurringRule;
        _isRecurring = rule != null;
        _recurrenceFrequency = rule?.Frequency ?? RecurringFrequency.Daily;
        _recurrenceInterval = rule?.Interval ?? 1;
        _recurrenceEndDate = rule?.EndDate;
        // This is a copy of the rule's days, so toggling days never touches the loaded rule.
        _recurrenceDays = new HashSet<int>(rule?.DaysOfWeek ?? []);

        Subtasks = new ObservableCollection<SubtaskEditItem>(
            (task.Subtasks ?? []).Select(s => new SubtaskEditItem(s.Id, s.Title, s.IsCompleted)));


        // Save needs both a non-blank title and edit rights. Its state is re-raised when either
        // changes.
        SaveCommand = new RelayCommand(SaveAsync, () => CanSave && CanEditFields);
        DeleteCommand = new RelayCommand(DeleteAsync, () => !IsNew && CanEditFields);
        // This must run after SaveCommand and DeleteCommand exist and after Subtasks is built,
        // because it hooks the rows and creates the Clear command.
        InitializeSharing();
        CancelCommand = new RelayCommand(() => Cancelled?.Invoke());
        AddSubtaskCommand = new RelayCommand(AddSubtask);
        RemoveSubtaskCommand = new RelayCommand(RemoveSubtask);
        // This runs last because it takes the clean-state fingerprint.
        InitializeViews();
    }

    public bool IsNew { get; }
    public IReadOnlyList<Project> AvailableProjects { get; private set; }
    public ObservableCollection<SubtaskEditItem> Subtasks { get; }

    public RelayCommand SaveCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand AddSubtaskCommand { get; }
    public RelayCommand RemoveSubtaskCommand { get; }

    /// <summary>Raised after a successful save, asking the page to close.</summary>
    public event Action? Saved;

    /// <summary>Raised after a successful delete, asking the page to close.</summary>
    public event Action? Deleted;

    /// <summary>Raised when the user cancels, asking the page to close.</summary>
    public event Action? Cancelled;

    /// <summary>Whether the page's title box fills its words in for it. Read when
    /// the task is saved, so flipping the preference takes effect straight away.</summary>
    public Func<bool>? SmartInputOn { get; set; }

    public string Title
    {
        get => _title;
        set { if (SetField(ref _title, value)) SaveCommand.RaiseCanExecuteChanged(); }
    }

    public string? Notes { get => _notes; set => SetField(ref _notes, value); }
    public DateTimeOffset? DueDate { get => _dueDate; set => SetField(ref _dueDate, value); }

    /// <summary>The due time as the form types it, stored as written. It is checked
    /// when the task is saved, so a date can never be saved with nonsense after it.</summary>
    public string? DueTime
    {
        get => _dueTime;
        set
        {
            if (SetField(ref _dueTime, value))
                DueTimeError = null;
        }
    }

    /// <summary>Why the typed time can't be kept, or null while it's fine.</summary>
    public string? DueTimeError
    {
        get => _dueTimeError;
        private set => SetField(ref _dueTimeError, value);
    }
    public TaskPriority? Priority { get => _priority; set => SetField(ref _priority, value); }
    public string? ProjectId { get => _projectId; set => SetField(ref _projectId, value); }
    public TaskReminderControl Reminder { get; }

    // Recurrence is a handful of independent facts:
    //
    //   Repeat    — to make this repeat at all.
    //   Cadence   — the frequency, and for a weekly repeat the days it falls on.
    //   Interval  — every N days/weeks/months/years.
    //   Ending    — never, or by a date.

    public bool IsRecurring { get => _isRecurring; set => SetField(ref _isRecurring, value); }

    public RecurringFrequency RecurrenceFrequency
    {
        get => _recurrenceFrequency;
        set => SetField(ref _recurrenceFrequency, value);
    }

    public int RecurrenceInterval
    {
        get => _recurrenceInterval;
        set => SetField(ref _recurrenceInterval, EditorFields.ClampInterval(value));
    }

    public DateTimeOffset? RecurrenceEndDate { get => _recurrenceEndDate; set => SetField(ref _recurrenceEndDate, value); }

    /// <summary>The days of the week a Weekly repeat falls on, as ISO weekdays.</summary>
    public IReadOnlyCollection<int> RecurrenceDays => _recurrenceDays;

    /// <summary>Adds or removes one weekday.</summary>
    public void ToggleRecurrenceDay(int isoWeekday)
    {
        if (!_recurrenceDays.Remove(isoWeekday))
            _recurrenceDays.Add(isoWeekday);

        // The set is changed in place, so the change is announced by hand.
        OnPropertyChanged(nameof(RecurrenceDays));
    }

    private bool CanSave => !string.IsNullOrWhiteSpace(_title);

    private void AddSubtask(object _)
    {
        Subtasks.Add(new SubtaskEditItem(Guid.NewGuid().ToString(), "", false));
    }

    private void RemoveSubtask(object param)
    {
        if (param is SubtaskEditItem item)
            Subtasks.Remove(item);
    }

    internal async Task SaveAsync()
    {
        // This re-checks the command's condition for callers that reach it directly.
        if (!CanSave || !CanEditFields) return;

        // A time left exactly as it was stored is kept, even when it doesn't read as one.
        string? dueTime;
        // A time that is byte-for-byte what was loaded and also fails to normalize is written back
        // untouched, so opening and saving a task never rejects or rewrites a stored value the
        // parser doesn't understand. Any other time must normalize, or the save stops here with an
        // error and nothing on the task has been changed yet.
        if (string.Equals(_dueTime, _task.DueTime, StringComparison.Ordinal)
            && !DueTimeInput.TryNormalize(_dueTime, out _))
        {
            dueTime = _task.DueTime;
        }
        else if (DueTimeInput.TryNormalize(_dueTime, out var normalized))
        {
            dueTime = normalized;
        }
        else
        {
            DueTimeError = "Enter a time like 9:05, 2pm or 14:30.";
            return;
        }

        // The reminder is read against what is stored on disk for this task, so a
        // document saved without reminders keeps its key.
        var storedReminder = IsNew ? null : _service.StoredReminderFacts(_task.Id);
        // For an existing task the reminder is resolved against the stored facts the service
        // reports, and a new task uses the control's own value. A null result means no reminder
        // value is written, and ReminderMinutes is then left as it was.
        int? reminderMinutes = storedReminder is { } facts
            ? Reminder.MinutesToWriteOnto(facts.Item1, facts.Item2)
            : Reminder.MinutesToWrite;

        // Take the priority the title has earned before anything below reads it, so
        // the task being saved is the one the field shows afterwards.
        var read = EditorPriority.Apply(
            _openedTitle,
            _title,
            SmartInputOn?.Invoke() ?? true);
        // This runs before the fields are copied onto the task, so a title the priority reading
        // rewrote is the one saved and the one shown afterwards. It also goes through the setter,
        // which re-evaluates Save.
        Title = read.Title;

        if (read.Priority is { } earned)
            Priority = earned;

        // The stored title is trimmed. The blank check in CanSave has already refused a title that
        // is only whitespace.
        _task.Title = _title.Trim();
        _task.Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes;
        _task.DueDate = _dueDate;
        _task.DueTime = dueTime;
        _task.Priority = _priority;
        // An empty project id is stored as null, meaning no project.
        _task.ProjectId = string.IsNullOrEmpty(_projectId) ? null : _projectId;
        if (reminderMinutes is { } preserved)
            _task.ReminderMinutes = preserved;
        _task.RecurringRule = BuildRule();


        var checklist = _task.Subtasks;
        var saved = Checklist.ToSaved(checklist);
        // An empty checklist is stored as null rather than as an empty list.
        _task.Subtasks = saved.Count > 0 ? saved : null;

        // Only when the column is visible in this editor — a task in a project
        // with no columns keeps whatever it already had, ready for the day one
        // is added.
        ApplyKanbanColumn(_task);
        // The counts compare the working list with the task's list before it is overwritten. For
        // example, going from [a, b] to [b, c] gives one added and one removed.
        var assigneeChange = ApplyAssignees();

        // The update is told whether the column control was showing and whether no reminder value
        // was written, so it can leave those stored values alone.
        bool saveOk = IsNew
            ? await _service.CreateAsync(_task).ConfigureAwait(true)
            : await _service.UpdateFromEditorAsync(_task, ShowsKanbanColumn, !reminderMinutes.HasValue).ConfigureAwait(true);
        // On a failed save nothing is reported and Saved is not raised, so the page stays open.
        // The task object already carries the edited fields at this point.
        if (!saveOk)
            return;
        // The assignee counts are reported only after the save succeeded. They were computed by
        // ApplyAssignees, before it replaced the task's list.
        _service.TrackAssigneesChanged(assigneeChange.added, assigneeChange.removed);

        Reminder.NotifySaved();
        Saved?.Invoke();
    }

    private async Task DeleteAsync()
    {
        // Deleting an unsaved task only closes the editor, as a cancel would.
        if (IsNew)
        {
            Cancelled?.Invoke();
            return;
        }

        await _service.DeleteAsync(_task).ConfigureAwait(true);
        Deleted?.Invoke();
    }

    /// <summary>
    /// Assembles the stored recurrence rule from the controls, or null when
    /// none is selected. Days of the week only mean anything for a weekly repeat.
    /// </summary>
    private RecurringRule? BuildRule()
    {
        if (!_isRecurring)
            return null;

        // The days only mean anything to a Weekly repeat; write them out sorted so
        // two edits that toggled the same days in a different order don't read back
        // as different tasks to the dirty check.
        List<int>? days = _recurrenceFrequency == RecurringFrequency.Weekly && _recurrenceDays.Count > 0
            ? _recurrenceDays.OrderBy(d => d).ToList()
            : null;

        // The interval is floored at 1 here as well as in the setter's clamp, so a rule never
        // repeats every 0 periods.
        return new RecurringRule(
            _recurrenceFrequency,
            Math.Max(1, _recurrenceInterval),
            days,
            _recurrenceEndDate);
    }

    // --- Sharing / Permissions ---

    /// <summary>The task on disk — the edited instance for a new task too.</summary>
    internal TLTask Model => _task;

    public RelayCommand ClearAssigneesCommand { get; private set; } = null!;

    /// <summary>Raised when the operator's permission is revoked while this
    /// editor is open, asking the page to close so its actions stop.</summary>
    public event Action? EditRevoked;

    private void InitializeSharing()
    {
        ClearAssigneesCommand = new RelayCommand(
            ClearAssignees,
            () => CanEditFields && _assigneeIds.Count > 0);

        LoadAssigneesFromTask();

        // This runs after Subtasks is built in the constructor, so rows loaded from the task get
        // the tick handler. Rows added later are hooked by the CollectionChanged handler below.
        foreach (var item in Subtasks)
            item.PropertyChanged += OnSubtaskChanged;
        Subtasks.CollectionChanged += (_, e) =>
        {
            if (e.NewItems == null) return;
            foreach (SubtaskEditItem item in e.NewItems)
                item.PropertyChanged += OnSubtaskChanged;
        };
    }

    /// <summary>Configures this editor for the open project's permissions and
    /// members. <paramref name="destinations"/> replaces the projects a task can
    /// be moved to; omit it to keep the current list.</summary>
    public void ConfigureSharing(
        SharingPermissions permissions,
        IReadOnlyList<SharedProjectMember>? members = null,
        IReadOnlyList<Project>? destinations = null)
    {
        _permissions = permissions;
        _members = members ?? Array.Empty<SharedProjectMember>();
        if (destinations != null)
        {
            AvailableProjects = destinations;
            OnPropertyChanged(nameof(AvailableProjects));
        }
        RebuildAssigneeChoices();
        RaiseSharingChanged();
    }

    public SharingPermissions Permissions => _permissions;

    /// <summary>Whether the caller may change the task's fields. A new task is
    /// always editable.</summary>
    public bool CanEditFields => IsNew || SharedPermissionGate.Allows(SharedControl.EditorFields, _permissions, false);

    // --- Permissions ---

    /// <summary>Whether the editor is in its read-only state, so every control
    /// can be disabled and the Save action hidden as one.</summary>
    public bool IsReadOnly => !CanEditFields;

    /// <summary>The reason a read-only user sees, or null for a new task.</summary>
    public string? ReadOnlyNotice => IsNew
        ? null : SharedPermissionGate.TaskEditorNotice(_permissions);

    /// <summary>Whether the read-only notice is showing at all.</summary>
    public bool HasReadOnlyNotice => ReadOnlyNotice != null;

    /// <summary>Whether the Save action is present: the task is new, or the
    /// caller may change its fields.</summary>
    public bool ShowSave => CanEditFields;

    /// <summary>Whether the Delete action is present: never for a new task, and
    /// never for a reader.</summary>
    public bool ShowDelete => !IsNew && CanEditFields;

    /// <summary>Whether the checklist may be ticked at all: editors do, and reader
    /// or commenter completers do as well if and only if the project owner allowed
    /// completers to tick items off.</summary>
    public bool CanTickChecklist =>
        CanEditFields ||
        (SharedPermissionGate.CanComplete(_permissions) && _service.CompletersMayTickChecklists);

    /// <summary>
    /// Applies permissions re-fetched while this editor is open. When the
    /// operator can no longer edit, the editor returns to the open task's last
    /// saved state: any unsaved fields are discarded without asking, since
    /// nothing typed here could be saved anyway. Returns whether that happened.
    /// </summary>
    public bool UpdatePermissions(SharingPermissions permissions)
    {
        // Editability is read before and after the new permissions are applied. Only a change from
        // editable to not editable counts as revoked, so a repeat of the same downgrade does not
        // reset the form again.
        bool wasEditable = CanEditFields;
        _permissions = permissions;
        bool revoked = wasEditable && !CanEditFields;
        if (revoked)
            ResetFromTask();
        RaiseSharingChanged();
        if (revoked)
        {
            // A subscriber here is UI that may already have gone; a failed call to
            // one must never surface as an unhandled exception in an async void
            // handler — that crashes the app instead of answering it.
            try { EditRevoked?.Invoke(); }
            catch { /* the page is no longer listening for this */ }
        }
        return revoked;
    }

    private void RaiseSharingChanged()
    {
        OnPropertyChanged(nameof(Permissions));
        OnPropertyChanged(nameof(CanEditFields));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(ReadOnlyNotice));
        OnPropertyChanged(nameof(HasReadOnlyNotice));
        OnPropertyChanged(nameof(ShowSave));
        OnPropertyChanged(nameof(ShowDelete));
        OnPropertyChanged(nameof(CanTickChecklist));
        OnPropertyChanged(nameof(ShowAssignees));
        OnPropertyChanged(nameof(CanEditAssignees));
        SaveCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        ClearAssigneesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Rebuilds the fields from the task as it was loaded, discarding
    /// any unsaved typed values.</summary>
    private void ResetFromTask()
    {
        Title = _task.Title;
        Notes = _task.Notes;
        DueDate = _task.DueDate;
        DueTime = _task.DueTime;
        Priority = _task.Priority;
        ProjectId = _task.ProjectId;
        Reminder.Reset(_task.ReminderMinutes);

        var rule = _task.RecurringRule;
        IsRecurring = rule != null;
        RecurrenceFrequency = rule?.Frequency ?? RecurringFrequency.Daily;
        RecurrenceInterval = rule?.Interval ?? 1;
        RecurrenceEndDate = rule?.EndDate;
        _recurrenceDays.Clear();
        foreach (var d in rule?.DaysOfWeek ?? [])
            _recurrenceDays.Add(d);
        OnPropertyChanged(nameof(RecurrenceDays));


        // Raise a flag during the reset
        // so the PropertyChanged handler knows NOT to write the ticks back.
        _resettingSubtasks = true;
        
        try
        {
            // Clear raises a Reset with no NewItems, which the CollectionChanged handler skips.
            // The Adds that follow subscribe each new row.
            Subtasks.Clear();
            foreach (var subtask in ChecklistModel.InReadOrder(_task.Subtasks))
            {
                Subtasks.Add(new SubtaskEditItem(subtask.Id, subtask.Title, subtask.IsCompleted));
            }
        }
        finally
        {
            // The flag is cleared in finally, so an exception during the rebuild cannot leave
            // ticks permanently ignored.
            _resettingSubtasks = false; // Always turn it off when done
        }

        LoadAssigneesFromTask();
        RebuildAssigneeChoices();
    }

    /// <summary>
    /// Instantly tick or untick a subtask for a user who can't save the task's
    /// fields, so ticking doesn't wait on a save that will never come.
    /// </summary>
    private void OnSubtaskChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {

        // Only listen for when the checkbox is flipped
        if (e.PropertyName != nameof(SubtaskEditItem.IsCompleted)) return;
        if (sender is not SubtaskEditItem subtaskItem) return;

        // Ignore changes if we are actively synching from disk reset
        if (_resettingSubtasks) return;

        // A brand new task has no file yet, and an editor saves the ticks with
        // everything else, so both let them live in memory until 'Save'.
        if (IsNew || CanEditFields) return;

        // Who else may tick follows the project's own setting.
        if (!CanTickChecklist) return;

        // This call is fire-and-forget. The tick is written straight away for a user without edit
        // rights, and nothing here waits for it or sees whether it failed.
        _ = _service.SetSubtaskCompletedAsync(_task, subtaskItem.Id, subtaskItem.IsCompleted);
    }

    // --- Assignees / Permissions (members only) ---

    /// <summary>Whether the task has more than one project member to choose from —
    /// a single-member project has nothing to assign to, so the control collapses.</summary>
    public bool ShowAssignees => _members.Count > 1;

    /// <summary>Whether the choices are offered at all: whoever may edit the task's
    /// fields may change who it is assigned to.</summary>
    public bool CanEditAssignees => CanEditFields;

    public string AssigneeSummary => _assigneeIds.Count == 0
        ? "No one assigned"
        : string.Join(", ", _assigneeIds.Select(NameOf));

    public string AssigneeStatus
    {
        get
        {
            int count = _assigneeIds.Count;
            return count switch
            {
                0 => "No one assigned — visible to all members",
                1 => "1 member assigned",
                _ => $"{count} members assigned",
            };
        }
    }

    /// <summary>Badges for the first few assignees, plus a count of the rest.</summary>
    public IReadOnlyList<string> AssigneeBadgeLetters
    {
        get
        {
            var letters = _assigneeIds
                .Take(AssigneeBadges.MaxInitials)
                .Select(id => AssigneeBadges.Initial(NameOf(id)))
                .ToList();
            if (_assigneeIds.Count > AssigneeBadges.MaxInitials)
                letters.Add($"+{_assigneeIds.Count - AssigneeBadges.MaxInitials}");
            return letters;
        }
    }

    private string NameOf(string userId)
        => _assigneeNames.TryGetValue(userId, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name : "Someone";

    /// <summary>Loads assignees from the task for editing, copying out of the model
    /// so deselecting before Save writes nothing.</summary>
    private void LoadAssigneesFromTask()
    {
        _assigneeIds = new List<string>(_task.AssigneeIds ?? new List<string>());
        _assigneeNames = new Dictionary<string, string>(_task.AssigneeNames ?? new Dictionary<string, string>(),
            StringComparer.Ordinal);
    }

    /// <summary>The assignee candidates: every project member in a stable order with
    /// the owner first, then anyone already assigned who is no longer a member so a
    /// removed person's ticks stay visible instead of silently vanishing.</summary>
    private void RebuildAssigneeChoices()
    {
        AssigneeChoices.Clear();
        var memberIds = new HashSet<string>(StringComparer.Ordinal);
        // The owner comes first, then members by display name ignoring case, so the list order
        // does not depend on the order members arrive in.
        foreach (var member in _members
            .OrderByDescending(m => m.IsOwner)
            .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Members with no user id, and repeats of an id already listed, are skipped. Each user
            // therefore appears once.
            if (string.IsNullOrEmpty(member.UserId) || !memberIds.Add(member.UserId)) continue;
            var name = string.IsNullOrWhiteSpace(member.DisplayName)
                ? DisplayNameRule.LocalPart(member.Email) ?? "Someone"
                : member.DisplayName;
            AssigneeChoices.Add(new AssigneeChoiceViewModel(
                member.UserId, name, member.IsOwner, isMember: true,
                isAssigned: _assigneeIds.Contains(member.UserId), OnAssigneeToggled));
        }

        // Ids still assigned but no longer among the members are appended as non-member rows,
        // already ticked.
        foreach (var id in _assigneeIds)
        {
            if (memberIds.Contains(id)) continue;
            AssigneeChoices.Add(new AssigneeChoiceViewModel(
                id, NameOf(id), isOwner: false, isMember: false, isAssigned: true, OnAssigneeToggled));
        }

        RaiseAssigneesChanged();
    }

    /// <summary>Folds a checkbox toggle into the working assignee list. Runs locally —
    /// nothing is saved or sent until the editor's regular Save. A former member who
    /// is no longer assigned leaves the candidate list rather than lingering unchecked.</summary>
    private void OnAssigneeToggled()
    {
        if (!CanEditAssignees) return;

        var chosen = AssigneeChoices.Where(c => c.IsAssigned).ToList();
        // Existing assignees keep their order and newly ticked ones are appended. For example, [b,
        // a] plus a tick on c gives [b, a, c].
        var next = _assigneeIds.Where(id => chosen.Any(c => c.UserId == id)).ToList();
        foreach (var choice in chosen)
        {
            if (!next.Contains(choice.UserId))
                next.Add(choice.UserId);
            // The name is remembered from the choice, so the summary and the saved names follow
            // the member list.
            _assigneeNames[choice.UserId] = choice.Name;
        }

        _assigneeIds = next;
        // Once unticked, a former member's row is removed. The list is copied first because the
        // loop removes from the collection.
        foreach (var choice in AssigneeChoices.Where(c => !c.IsMember && !c.IsAssigned).ToList())
            AssigneeChoices.Remove(choice);

        RaiseAssigneesChanged();
    }

    /// <summary>Clears the optional assignment locally — no server change until Save.</summary>
    private void ClearAssignees()
    {
        // The collection is copied because a toggle can remove a former member's row while this
        // loop runs.
        foreach (var choice in AssigneeChoices.ToList())
            choice.IsAssigned = false;
    }

    private void RaiseAssigneesChanged()
    {
        OnPropertyChanged(nameof(AssigneeSummary));
        OnPropertyChanged(nameof(AssigneeStatus));
        OnPropertyChanged(nameof(AssigneeBadgeLetters));
        // The null-conditional is needed because the command does not exist until
        // InitializeSharing creates it.
        ClearAssigneesCommand?.RaiseCanExecuteChanged();
    }

    private (int added, int removed) ApplyAssignees()
    {
        var before = _task.AssigneeIds ?? new List<string>();
        int added = _assigneeIds.Count(id => !before.Contains(id));
        int removed = before.Count(id => !_assigneeIds.Contains(id));

        // An empty assignee list is stored as null for both the ids and the names.
        if (_assigneeIds.Count == 0)
        {
            _task.AssigneeIds = null;
            _task.AssigneeNames = null;
        }
        else
        {
            _task.AssigneeIds = new List<string>(_assigneeIds);
            // Only names for current assignees are written. Names kept for people since unticked
            // are dropped.
            _task.AssigneeNames = _assigneeIds.ToDictionary(id => id, NameOf, StringComparer.Ordinal);
        }

        return (added, removed);
    }


    public event Action? Duplicated;
    public ChecklistModel Checklist { get; private set; } = null!;


    private void InitializeViews()
    {
        // The field was set directly in the constructor, bypassing the setter's clamp, so it is
        // clamped here.
        _recurrenceInterval = EditorFields.ClampInterval(_recurrenceInterval);

        _kanbanColumn = _task.KanbanColumn;

        ApplyReadOrder(Subtasks, _task.Subtasks);
        Checklist = new ChecklistModel(Subtasks);

        PropertyChanged += OnViewsPropertyChanged;
        // The baseline is taken last, after the rows are reordered and the column loaded, so an
        // untouched form compares equal and IsDirty starts false.
        _initialFingerprint = Fingerprint();
    }

    /// <summary>Puts the rows into the checklist's reading order, moving each one
    /// only when it isn't already in its place.</summary>
    private static void ApplyReadOrder(System.Collections.ObjectModel.ObservableCollection<SubtaskEditItem> items, IReadOnlyList<SubTask>? stored)
    {
        var order = ChecklistModel.InReadOrder(stored).Select(s => s.Id).ToList();

        // Each stored id is pulled forward into position i. Rows whose id isn't among the stored
        // ones end up after the ordered ones. For example, rows [c, a, b] with read order [a, b]
        // become [a, b, c].
        for (int i = 0; i < order.Count; i++)
        {
            int at = -1;
            for (int j = i; j < items.Count; j++)
                if (string.Equals(items[j].Id, order[i], StringComparison.Ordinal)) { at = j; break; }
            // When a row is already in place, or its id isn't found, the collection is left alone
            // and no Move is raised.
            if (at > i)
                items.Move(at, i);
        }
    }

    private void OnViewsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DueTime):
                OnPropertyChanged(nameof(HasDueTime)); OnPropertyChanged(nameof(TimeHour)); OnPropertyChanged(nameof(TimeMinute)); OnPropertyChanged(nameof(TimeDisplay)); break;
            case nameof(DueDate): OnPropertyChanged(nameof(HasDueDate)); break;
            case nameof(ProjectId): OnPropertyChanged(nameof(ShowsKanbanColumn)); OnPropertyChanged(nameof(KanbanColumnChoices)); OnPropertyChanged(nameof(KanbanColumn)); break;
            case nameof(RecurrenceInterval): case nameof(RecurrenceFrequency): OnPropertyChanged(nameof(RecurrenceIntervalLabel)); OnPropertyChanged(nameof(CanDecrementInterval)); OnPropertyChanged(nameof(CanIncrementInterval)); break;
            case nameof(RecurrenceEndDate): OnPropertyChanged(nameof(HasRecurrenceEndDate)); break;
        }
    }

    /// <summary>The page's heading, which depends on whether the task is new.</summary>
    public string Heading => EditorFields.Heading(IsNew);

    /// <summary>The task's identifier as the editor should show it.</summary>
    public string TaskId => _task.Id;

    // Each switch below asks what is already there and answers with a whole-field
    // assignment, so none of them needs the other fields present.

    public bool HasDueDate
    {
        get => DueDate.HasValue;
        set
        {
            // Setting the current value again does nothing, so it never overwrites an existing
            // date with today.
            if (value == HasDueDate) return;

            if (value)
            {
                // Today, as a calendar day.
                var today = DateTime.Now.Date;
                DueDate = DueDates.ForCalendarDay(today.Year, today.Month, today.Day);
            }
            else
            {
                // The time is cleared before the date, so no moment exists with a time and no
                // date.
                DueTime = null;
                DueDate = null;
            }
        }
    }

    public bool HasDueTime
    {
        get => !string.IsNullOrEmpty(DueTime);
        set
        {
            if (value == HasDueTime) return;

            if (value)
            {
                // The context says "due time" and offers nothing else, so choosing it
                // must set a time. Give it one, and make the date it inherits be real.
                if (!HasDueDate) HasDueDate = true;
                DueTime = TimeFormat.Canonical(TimeFormat.DefaultHour, TimeFormat.DefaultMinute);
            }
            else
            {
                DueTime = null;
            }
        }
    }

    public int TimeHour
    {
        // With no stored time, or one that can't be parsed, the hour reads as 9 and the minute as
        // 0. These match the default time HasDueTime sets.
        get => TimeFormat.ParseStored(DueTime) is { } p ? p.Item1 : TimeFormat.DefaultHour;
        // The minute is read from the current time, so changing the hour keeps the minute.
        set => DueTime = TimeFormat.Canonical(Math.Clamp(value, 0, 23), TimeMinute);
    }

    public int TimeMinute
    {
        get => TimeFormat.ParseStored(DueTime) is { } p ? p.Item2 : TimeFormat.DefaultMinute;
        set => DueTime = TimeFormat.Canonical(TimeHour, Math.Clamp(value, 0, 59));
    }

    /// <summary>Sets the time from an hour and a minute, as the stepper spinboxes give them.</summary>
    public void SetTime(int hour, int minute) =>
        DueTime = TimeFormat.Canonical(
            Math.Clamp(hour, 0, 23),
            Math.Clamp(minute, 0, 59));

    /// <summary>The stored time as the page's user shows it: 24-hour time on a 24-hour
    /// clock. Only what is shown changes.</summary>
    public string? TimeDisplay =>
        TimeFormat.Display(DueTime, TimeFormatting.Use24Hour);

    public bool Use24HourTime => TimeFormatting.Use24Hour;

    public string RecurrenceIntervalLabel => EditorFields.IntervalLabel(RecurrenceFrequency, RecurrenceInterval);
    public bool CanDecrementInterval => RecurrenceInterval > EditorFields.MinInterval;
    /// <summary>
    /// The stepper stops at 99 going up and at 1 going down.
    /// </summary>
    public bool CanIncrementInterval => RecurrenceInterval < EditorFields.MaxInterval;

    public void IncrementInterval() => RecurrenceInterval += 1;
    public void DecrementInterval() => RecurrenceInterval -= 1;

    /// <summary>Whether the weekly day-of-week picker should show this day as selected.</summary>
    public bool IsRecurrenceDaySelected(int isoDay) => RecurrenceDays.Contains(isoDay);

    public bool HasRecurrenceEndDate
    {
        get => RecurrenceEndDate.HasValue;
        set
        {
            if (value == HasRecurrenceEndDate) return;
            // Turning Ending on picks a default date from the due date and today. Turning it off
            // clears it.
            RecurrenceEndDate = value
                ? EditorFields.DefaultEndDate(DueDate, DateTime.Now.Date)
                : null;
        }
    }

    /// <summary>The earliest day the "Ending" date can be set to.</summary>
    public DateTime EndDateMinimum => EditorFields.EndDateMinimum(DateTime.Now);

    /// <summary>Sets "Ending" from a picked day, refusing it when it is too soon.
    /// Returns <c>false</c> when the day was out of range, so the caller's picker
    /// can hold its previous value instead of keeping one the rule no longer has.</summary>
    public bool TrySetRecurrenceEndDay(DateTime day)
    {
        // A day before EndDateMinimum is refused and nothing changes.
        if (day.Date < EndDateMinimum) return false;

        RecurrenceEndDate = DueDates.ForCalendarDay(day.Year, day.Month, day.Day);
        return true;
    }

    // --- Project , Kanban ---

    private Project? SelectedProject =>
        AvailableProjects.FirstOrDefault(p => p.Id == ProjectId);

    /// <summary>Whether the Kanban column control belongs in this editor at all.</summary>
    public bool ShowsKanbanColumn => EditorFields.ShowsKanbanColumn(SelectedProject);

    /// <summary>The columns the current Project offers.</summary>
    public IReadOnlyList<ColumnTarget> KanbanColumnChoices => EditorFields.KanbanColumnChoices(SelectedProject);

    /// <summary>
    /// The column &quot;Move to&quot; names, as resolved for the current Project.
    /// </summary>
    public string? KanbanColumn
    {
        get => EditorFields.KanbanColumnFor(SelectedProject, _kanbanColumn);
        set
        {
            // The raw stored column is compared and kept. The getter resolves it against the
            // selected project each time it is read.
            if (string.Equals(_kanbanColumn, value, StringComparison.Ordinal)) return;
            _kanbanColumn = value;
            OnPropertyChanged(nameof(KanbanColumn));
        }
    }

    /// <summary>
    /// Writes the chosen column onto the model being saved. Only ever called from
    /// the save path, and only when the column is actually shown — see
    /// <see cref="ShowsKanbanColumn"/> for why that matters.
    /// </summary>
    private void ApplyKanbanColumn(TLTask target)
    {
        // A hidden column is never written, so a task in a project without columns keeps the
        // column it had.
        if (!ShowsKanbanColumn) return;
        var column = KanbanColumn;
        if (column != null) target.KanbanColumn = column;
    }

    // --- Unsaved changes ---

    private string _initialFingerprint = "";

    /// <summary>
    /// Whether leaving this form can lose something. A reader's form is
    /// read-only and saves nothing, so leaving it loses nothing.
    /// </summary>
    public bool IsDirty =>
        CanEditFields && !string.Equals(Fingerprint(), _initialFingerprint, StringComparison.Ordinal);

    /// <summary>Everything the editor lets be changed, joined into one comparable
    /// string. ASCII unit/record separators keep it readable in a debugger.</summary>
    private string Fingerprint()
    {
        // The unit and record separators keep neighbouring fields from running together, so
        // "ab"+"c" and "a"+"bc" fingerprint differently.
        const string f = "\u001F", r = "\u001E";
        string[] parts =
        {
            Title?.Trim() ?? "",
            Notes ?? "",
            DueDate?.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            DueTime ?? "",
            Priority?.ToString() ?? "",
            ProjectId ?? "",
            // The reminder counts only once it has been changed: the value a save
            // would carry, or "changed" when there is none.
            !Reminder.Changed
                ? ""
                : Reminder.MinutesToWrite is { } chosen
                    ? chosen.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "changed",
            IsRecurring
                ? $"{RecurrenceFrequency}:{RecurrenceInterval}:{string.Join(",", RecurrenceDays.OrderBy(d => d))}:{RecurrenceEndDate?.ToUnixTimeSeconds()}"
                : "",
            string.Join(r, Subtasks.Select(s => $"{s.Id}|{s.Title}|{s.IsCompleted}")),
            _kanbanColumn ?? "",
            string.Join(",", _assigneeIds.OrderBy(id => id, StringComparer.Ordinal)),
        };
        return string.Join(f, parts);
    }

    /// <summary>
    /// How deleting this task is offered, as the service works it out for the task.
    /// </summary>
    public TaskDeletePrompt DeletePrompt => _service.DeletePromptFor(_task);

    // --- Duplicating a Task ---

    /// <summary>The person this task says created it, as the editor footer reads it.
    /// Null for a new task.</summary>
    public string? AddedByLine => IsNew ? null : _service.AddedByLineFor(_task);

    /// <summary>Whether the Added-by line is showing, so the footer can draw the
    /// hairline above it only while there is something to put below it.</summary>
    public bool HasAddedBy => AddedByLine != null;

    /// <summary>The editor's Duplicate action. An existing task can be
    /// copied into a sibling of itself; a task being created has nothing to copy.</summary>
    public bool ShowsDuplicate => !IsNew;

    /// <summary>
    /// Copies the task now open in the editor, with its fields as typed, into a
    /// new sibling, then raises <see cref="Duplicated"/>.
    /// </summary>
    public async Task DuplicateAsync()
    {
        if (!ShowsDuplicate) return;

        // A time left as it was saved is copied as saved; a changed one is
        // copied normalized.
        string? formTime = string.Equals(DueTime, _task.DueTime, StringComparison.Ordinal)
            ? _task.DueTime
            : TimeFormat.Normalize(DueTime);

        // The service copies the source file and overlays only what this editor
        // changed.
        var draft = new TLTask { Id = _task.Id };
        draft.Title = string.IsNullOrWhiteSpace(Title)
            ? _task.Title : Title.Trim();
        draft.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes;
        draft.DueDate = DueDate;
        // A time without a date is dropped.
        draft.DueTime = DueDate != null ? formTime : null;
        draft.Priority = Priority;
        draft.ProjectId = string.IsNullOrEmpty(ProjectId) ? null : ProjectId;
        // With no new reminder value, the stored one is kept.
        draft.ReminderMinutes = Reminder.MinutesToWrite ?? _task.ReminderMinutes;
        // A hidden column falls back to the stored column, as the save path does.
        draft.KanbanColumn = ShowsKanbanColumn ? KanbanColumn : _task.KanbanColumn;
        draft.AssigneeIds = _assigneeIds.Count > 0 ? new List<string>(_assigneeIds) : null;
        draft.AssigneeNames = _assigneeNames.Count > 0 ? new Dictionary<string, string>(_assigneeNames) : null;
        draft.Subtasks = Checklist.ToSaved(null);

        await _service.DuplicateAsync(draft, "editor").ConfigureAwait(true);
        Duplicated?.Invoke();
    }

}
