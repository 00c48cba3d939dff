/*
 * Holds an editable copy of one project's settings and writes it back only when SaveAllAsync runs.
 * The constructor copies the project's fields into local state, and the properties and commands
 * change only that state. The sharing facts (IsShared, CallerOwns, CanEditSharedFields) decide
 * which parts can change. SaveAllAsync checks the name and the column plan first. It always writes
 * the member's own fields; the shared fields are written only when the caller may edit them. It
 * then picks a local update or a server call, and afterwards moves the group and refiles tasks.
 * Server calls for saving, stopping sharing, leaving and deleting all go through Online, which
 * turns any failure into SaveError.
 */
using System.Collections.ObjectModel;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.ViewModels;

/// <summary>The Project Settings sheet.</summary>
///
/// <remarks>
/// Everything is edited in place and written by <see cref="SaveAllAsync"/>. A shared project's
/// name, icon, colour, default view and columns live on the shared record, and only its owner
/// changes them (where the server supports shared settings); group and the hide-from toggles
/// are each member's own. Stop sharing, delete and leave act at once, after a confirmation.
/// </remarks>
public sealed class ProjectSettingsViewModel : ViewModelBase
{
    public const string NoGroupName = "Projects";
    public const string HideFromTodayText = "Hide from Today";
    public const string SharedFieldsOwnerOnly = "Only the owner can change the name, icon, color and view of a shared project.";
    public const string ColumnsOwnerOnly = "Only the owner can change the columns of a shared project.";
    public const string OfflineSave = "You're offline. This needs a connection. Nothing has changed.";

    private readonly ProjectService _projects;
    private readonly Project _project;
    private readonly PrivabexDataService? _data;
    private readonly TaskService? _tasks;
    /// <summary>
    /// The project as it was when the sheet opened. Both update paths receive it along with the
    /// edited project.
    /// </summary>
    private readonly string _opened;
    private readonly IReadOnlyList<ProjectGroup> _groups;
    private readonly SuggestedIconRow _suggested = new();
    private string _name, _icon, _customColorText = "", _newColumnTitle = "";
    private string? _color, _columnError, _saveError;
    private int _groupIndex;
    private bool _hideFromToday, _hideFromInbox, _kanbanDefault;

    public ProjectSettingsViewModel(ProjectService projects, Project project, IReadOnlyList<ProjectGroup>? groups,
        PrivabexDataService? data, TaskService? tasks)
    {
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _data = data;
        _tasks = tasks;
        _opened = ProjectService.OpenedCopy(project);
        _name = project.Name;
        // An icon that ResolveSymbol cannot resolve falls back to the default icon. The Icon
        // setter uses the same fallback.
        _icon = ProjectAppearance.ResolveSymbol(project.Icon) ?? NewProjectSheetModel.DefaultIcon;
        _color = project.Color;
        _hideFromToday = project.HideFromToday;
        _hideFromInbox = project.HideFromInbox;
        _kanbanDefault = project.DefaultView == ProjectViewMode.Kanban;
        _groups = ProjectArrangement.OrderedGroups(groups ?? []);
        // Index 0 is the "no group" choice, so each group sits one place after its index in
        // _groups. For example, _groups[1] is choice 2. FindIndex returns -1 for a missing group,
        // which becomes 0.
        GroupChoiceNames = [NoGroupName, .. _groups.Select(g => g.Name)];
        // A group that no longer exists reads as no group.
        _groupIndex = _groups.ToList().FindIndex(g => g.Id == project.GroupId) + 1;

        Colors = NewProjectSheetModel.ColorChoices();
        Icons = NewProjectSheetModel.IconChoices();
        // Only a hex colour (one starting with '#') fills the custom field. A named swatch colour
        // leaves the field empty.
        if (IsCustomColor) _customColorText = _color!;

        // Each column counts only incomplete tasks, placed where ShownColumn puts them given the
        // stored columns. A task whose stored column the board would not show is counted under the
        // column it is shown in.
        var tasksHere = _data?.TasksForProject(project.Id) ?? [];
        var stored = KanbanColumns.BoardColumns(project.KanbanColumns);
        var firstWorking = KanbanColumns.FirstWorkingColumn(stored);
        Columns = new ObservableCollection<KanbanColumnEditViewModel>(stored.Select(key =>
            new KanbanColumnEditViewModel(key, KanbanColumns.DisplayTitle(key),
                tasksHere.Count(t => !t.IsCompleted && KanbanColumns.ShownColumn(t.KanbanColumn, stored, firstWorking) == key))));
        // The handler is attached after the initial fill, so that fill raises nothing. The flags
        // are computed once by hand on the next line instead.
        Columns.CollectionChanged += (_, _) => OnColumnsChanged();
        RefreshColumnFlags();

        // The Icon setter is private, so this command is the only way to change the icon. It does
        // nothing when the caller may not edit shared fields.
        SelectIconCommand = new RelayCommand(p => { if (p is IconChoiceViewModel i && CanEditSharedFields) Icon = i.Symbol; });
        SelectColorCommand = new RelayCommand(p =>
        {
            if (p is not ColorSwatchViewModel c || !CanEditSharedFields) return;
            // Picking a swatch clears the typed hex. This way the custom field no longer shows a
            // colour that is not the chosen one.
            _customColorText = "";
            OnPropertyChanged(nameof(CustomColorText));
            OnPropertyChanged(nameof(CustomColorHex));
            Color = c.Name;
        });
        // Its can-execute state depends on the column count. OnColumnsChanged re-raises it after
        // every change to Columns.
        AddColumnCommand = new RelayCommand(AddColumn, () => CanAddColumn);
        MoveColumnUpCommand = new RelayCommand(p => MoveColumn(p, -1));
        MoveColumnDownCommand = new RelayCommand(p => MoveColumn(p, +1));
        RemoveColumnCommand = new RelayCommand(p =>
        {
            // A column is removed only when the column itself allows it and the caller may edit
            // columns.
            if (p is KanbanColumnEditViewModel col && CanEditColumns && col.CanRemove) Columns.Remove(col);
        });
        // Marks the current icon and colour as selected in the choice lists, then builds the
        // suggested icons from the name and icon.
        SyncSelection();
        _suggested.Refresh(_name, _icon);
    }

    /// <summary>Asks the host to confirm a destructive action; none wired means yes.</summary>
    public Func<ConfirmRequest, Task<bool>>? Confirm { get; set; }

    // ---- sharing facts ----

    private string? SharedTreeId => _data?.SharedProjectIdForProject(_project.Id) ?? _project.SharedProjectId;
    /// <summary>
    /// The project counts as shared if its own flag says so or if the data service reports a shared
    /// tree for it.
    /// </summary>
    private bool IsShared => _project.IsShared || SharedTreeId is not null;
    /// <summary>
    /// Without a data service, the caller is treated as the owner.
    /// </summary>
    private bool CallerOwns => _data?.CallerOwns(_project) ?? true;

    /// <summary>The owner edits the shared fields, and only where the server carries them.</summary>
    public bool CanEditSharedFields => !IsShared || (CallerOwns && (_data?.SupportsSharedSettings ?? false));
    public string? SharedFieldsNotice => CanEditSharedFields ? null : SharedFieldsOwnerOnly;

    // ---- name, icon, colour ----

    public string Name
    {
        get => _name;
        set
        {
            // SetField returns false when the limited value equals the current name. In that case
            // the suggestion row is not rebuilt.
            if (!SetField(ref _name, ProjectLimits.LimitName(value, _name))) return;
            _suggested.Refresh(_name, _icon);
        }
    }

    public string Icon
    {
        get => _icon;
        private set
        {
            if (SetField(ref _icon, ProjectAppearance.ResolveSymbol(value) ?? NewProjectSheetModel.DefaultIcon)) SyncSelection();
        }
    }

    public ObservableCollection<IconChoiceViewModel> Suggested => _suggested.Items;
    public ObservableCollection<IconChoiceViewModel> Icons { get; }
    public RelayCommand SelectIconCommand { get; }

    public ObservableCollection<ColorSwatchViewModel> Colors { get; }
    public RelayCommand SelectColorCommand { get; }

    private string? Color
    {
        get => _color;
        // The value is normalised before it is compared. Only a real change re-marks the swatches.
        set { if (SetField(ref _color, NewProjectSheetModel.NormalizeColor(value))) SyncSelection(); }
    }

    private bool IsCustomColor => _color is not null && _color.StartsWith('#');

    /// <summary>Typing a full hex chooses it, as on the New Project sheet.</summary>
    public string CustomColorText
    {
        get => _customColorText;
        set
        {
            // Input is ignored when shared fields are locked. A null value is stored as an empty
            // string.
            if (!CanEditSharedFields || !SetField(ref _customColorText, value ?? "")) return;
            OnPropertyChanged(nameof(CustomColorHex));
            // The colour changes only once HexOf yields a complete hex. While a hex is half typed,
            // the earlier colour stays chosen.
            if (CustomColorField.HexOf(_customColorText) is { } committed) Color = committed;
        }
    }
    public string? CustomColorHex => CustomColorField.HexOf(_customColorText);

    // ---- group and visibility (each member's own) ----

    public bool ShowsGroup => _groups.Count > 0;
    public IReadOnlyList<string> GroupChoiceNames { get; }
    public int SelectedGroupIndex
    {
        get => _groupIndex;
        // There are _groups.Count + 1 choices. For example, with 3 groups a value of 7 clamps to 3
        // and a value of -2 clamps to 0.
        set => SetField(ref _groupIndex, Math.Clamp(value, 0, _groups.Count));
    }
    private string? SelectedGroupId => _groupIndex == 0 ? null : _groups[_groupIndex - 1].Id;

    public string HideFromTodayLabel => HideFromTodayText;
    public bool HideFromToday { get => _hideFromToday; set => SetField(ref _hideFromToday, value); }

    /// <summary>An inbox is the Inbox itself, so it has no Inbox to hide from.</summary>
    public bool ShowsHideFromInbox => !_project.IsPersonalInbox && !_project.IsSharedInbox;
    public bool HideFromInbox { get => _hideFromInbox; set => SetField(ref _hideFromInbox, value); }

    public string VisibilityFooter => IsShared
        ? "These choices are yours alone; the other members keep their own."
        : "A hidden project's tasks still show in the project itself.";

    // ---- sharing ----

    public bool ShowsSharing => _data?.CanCollaborate ?? false;

    /// <summary>
    /// The list is rebuilt on every read. The owner comes first, then names are sorted
    /// case-insensitively. A blank display name falls back to the email, then to an empty string.
    /// Null permissions are labelled as all permissions.
    /// </summary>
    public IReadOnlyList<ProjectSettingsMember> SharingMembers =>
        (_data?.MembersForProject(_project.Id) ?? [])
            .OrderByDescending(m => m.IsOwner)
            .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(m => new ProjectSettingsMember(
                string.IsNullOrWhiteSpace(m.DisplayName) ? m.Email ?? "" : m.DisplayName,
                m.IsOwner ? SharingCopy.Owner : ActivityEvents.PermissionLabel(m.Permissions ?? SharingPermissions.All())))
            .ToList();

    /// <summary>Share for a private project, Manage for the owner; nothing for a member.</summary>
    public string? SharingActionLabel => !IsShared ? SharingCopy.ShareProject : CallerOwns ? "Manage Sharing" : null;
    public bool SharingActionShares => !IsShared;
    public string? SharingFooter => IsShared && !CallerOwns ? SharingCopy.SharedWithYou : null;

    // ---- default view and columns ----

    public bool KanbanDefault
    {
        get => _kanbanDefault;
        // A refused change leaves the field as it is and raises no notification.
        set { if (CanEditSharedFields) SetField(ref _kanbanDefault, value); }
    }

    public bool CanEditColumns => CanEditSharedFields;
    public string? ColumnsNotice => CanEditColumns ? null : ColumnsOwnerOnly;
    public ObservableCollection<KanbanColumnEditViewModel> Columns { get; }

    public string NewColumnTitle
    {
        get => _newColumnTitle;
        set => SetField(ref _newColumnTitle, value ?? "");
    }

    public RelayCommand AddColumnCommand { get; }
    public RelayCommand MoveColumnUpCommand { get; }
    public RelayCommand MoveColumnDownCommand { get; }
    public RelayCommand RemoveColumnCommand { get; }

    public bool CanAddColumn => CanEditColumns && ProjectLimits.CanAddColumn(Columns.Count);
    /// <summary>
    /// This shows the hint only to someone who may edit columns and has reached the limit.
    /// </summary>
    public string? ColumnLimitNotice => CanEditColumns && !ProjectLimits.CanAddColumn(Columns.Count) ? ProjectLimits.MaxColumnsHint : null;
    public string? ColumnError { get => _columnError; private set => SetField(ref _columnError, value); }

    private void AddColumn()
    {
        if (!CanAddColumn) return;
        // The typed title is checked against the keys of the columns as they stand now, including
        // new columns not yet saved.
        var check = KanbanColumns.ValidateName(_newColumnTitle, Columns.Select(c => c.Key));
        if (check != KanbanColumns.NameCheck.Ok)
        {
            // When Message has no text for the failed check, the generic new-column message is
            // used.
            ColumnError = KanbanColumns.Message(check) ?? KanbanColumns.NewColumnMessage;
            return;
        }
        var key = KanbanColumns.KeyForNewColumn(_newColumnTitle);
        ColumnError = null;
        // A new column's key is also its title. InsertIndex chooses its position from the current
        // keys.
        Columns.Insert(KanbanColumns.InsertIndex(Columns.Select(c => c.Key).ToList()), new KanbanColumnEditViewModel(key, key));
        NewColumnTitle = "";
    }

    private void MoveColumn(object? parameter, int delta)
    {
        if (parameter is not KanbanColumnEditViewModel col || !CanEditColumns) return;
        var from = Columns.IndexOf(col);
        var to = from + delta;
        // A column not in the list gives from = -1. Moving the first column up gives to = -1, and
        // moving the last one down gives to = Count. Each of these does nothing.
        if (from < 0 || to < 0 || to >= Columns.Count) return;
        Columns.Move(from, to);
    }

    private void OnColumnsChanged()
    {
        RefreshColumnFlags();
        OnPropertyChanged(nameof(CanAddColumn));
        OnPropertyChanged(nameof(ColumnLimitNotice));
        AddColumnCommand.RaiseCanExecuteChanged();
    }

    private void RefreshColumnFlags()
    {
        // Every column gets the same flag. It is true when at most one column is not done.
        var lastWorking = Columns.Count(c => !c.IsDone) <= 1;
        foreach (var col in Columns) col.SetIsLastWorkingColumn(lastWorking);
    }

    // ---- reorder ----

    private ProjectArrangementService? Arrange => _data is null ? null : new ProjectArrangementService(_data);
    public bool ShowsReorder => Arrange is not null;
    public bool CanMoveUp => Arrange?.CanMove(_project, ProjectMove.Up) ?? false;
    public bool CanMoveDown => Arrange?.CanMove(_project, ProjectMove.Down) ?? false;

    public async Task MoveAsync(ProjectMove move)
    {
        // CanMove is checked again here because a move can be requested without going through the
        // Can* properties.
        if (Arrange is not { } arrange || !arrange.CanMove(_project, move)) return;
        await arrange.MoveAsync(_project, move).ConfigureAwait(true);
        // The project's position has changed, so both move flags are raised again.
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
    }

    // ---- destructive actions ----

    public bool ShowsStopSharing => IsShared && CallerOwns && !_project.IsSharedInbox;
    public bool ShowsDeleteProject => !_project.IsPersonalInbox && !_project.IsSharedInbox && (!IsShared || CallerOwns);
    public bool ShowsLeaveProject => IsShared && !CallerOwns && !_project.IsSharedInbox;

    /// <summary>
    /// The string names the event recorded through TrackSharing after a successful call.
    /// </summary>
    public Task<bool> StopSharingAsync() => RunShared(SharingCopy.StopSharingConfirm(_project.Name, false),
        (data, tree) => data.StopSharingAsync(tree), "sharing_stopped", SharingCopy.OfflineStopSharing);

    public Task<bool> LeaveProjectAsync() => RunShared(SharingCopy.Leave(_project.Name),
        (data, tree) => data.LeaveProjectAsync(tree), "member_left", SharingCopy.OfflineNothingChanged);

    public async Task<bool> DeleteProjectAsync()
    {
        // The visibility rule is checked again before asking. Declining the confirmation returns
        // false and changes nothing.
        if (!ShowsDeleteProject || !await ConfirmAsync(new ConfirmRequest("Delete Project",
                $"\"{_project.Name}\" and its tasks move to Recently Deleted.", "Delete")).ConfigureAwait(true))
            return false;
        // A shared project is deleted through the server only when a data service exists.
        // Otherwise the local project service deletes it.
        if (IsShared && _data is { } data)
            return await Online(async () =>
            {
                await data.DeleteSharedProjectAsync(_project.Id).ConfigureAwait(true);
                data.TrackSharing("shared_project_deleted");
            }, SharingCopy.OfflineNothingChanged).ConfigureAwait(true);
        await _projects.DeleteAsync(_project).ConfigureAwait(true);
        return true;
    }

    private async Task<bool> RunShared(ConfirmRequest confirm, Func<PrivabexDataService, string, Task> action,
        string tracked, string offline)
    {
        // Without a data service or a shared tree id, this returns false before any confirmation.
        if (_data is not { } data || SharedTreeId is not { } tree) return false;
        if (!await ConfirmAsync(confirm).ConfigureAwait(true)) return false;
        return await Online(async () =>
        {
            await action(data, tree).ConfigureAwait(true);
            data.TrackSharing(tracked);
        }, offline).ConfigureAwait(true);
    }

    /// <summary>
    /// When no host confirm is attached, every request counts as confirmed.
    /// </summary>
    private Task<bool> ConfirmAsync(ConfirmRequest request)
        => Confirm is { } confirm ? confirm(request) : Task.FromResult(true);

    // ---- save ----

    public string? SaveError { get => _saveError; private set => SetField(ref _saveError, value); }

    /// <summary>Writes every change; false (with <see cref="SaveError"/>) when any part was refused.</summary>
    public async Task<bool> SaveAllAsync()
    {
        SaveError = null;
        var name = _name.Trim();
        // An empty name blocks the save only for someone who may edit shared fields. A member's
        // name edits are never written.
        if (name.Length == 0 && CanEditSharedFields)
        {
            SaveError = "A project needs a name.";
            return false;
        }
        // When the plan fails, ColumnPlan has already set SaveError, so this returns without
        // touching the project.
        if (ColumnPlan() is not { } columns) return false;
        // This is taken before the project is mutated, so Changed can compare the old shared
        // fields with the new ones.
        var before = SharedSettings.Fields(_project);
        // This maps each renamed column's old key to its new key. It must run before KanbanColumns
        // is replaced.
        var renamed = Columns.Where(IsRenamed).ToDictionary(c => c.Key, c => KanbanColumns.KeyForNewColumn(c.Title));
        // A renamed column keeps its old Key in Columns, so it is not counted as removed here.
        var removed = _project.KanbanColumns.Where(k => !Columns.Any(c => c.Key == k)).ToList();

        // Both hide-from flags are each member's own, so they are written whatever the caller may
        // edit.
        _project.HideFromToday = _hideFromToday;
        _project.HideFromInbox = _hideFromInbox;
        if (CanEditSharedFields)
        {
            _project.Name = name;
            _project.Icon = _icon;
            _project.Color = _color;
            _project.DefaultView = _kanbanDefault ? ProjectViewMode.Kanban : ProjectViewMode.List;
            _project.KanbanColumns = columns;
        }

        if (IsShared)
        {
            // Member fields are stored locally before the server call. A failed shared-settings
            // call therefore returns false with those fields already stored.
            await _projects.UpdateMemberFieldsAsync(_project, _opened).ConfigureAwait(true);
            var changed = SharedSettings.Changed(before, SharedSettings.Fields(_project));
            // The server is called only when the caller may edit, at least one shared field
            // changed, and a tree id is known.
            if (CanEditSharedFields && changed.Count > 0 && _data is { } data && SharedTreeId is { } tree
                && !await Online(() => data.UpdateSharedSettingsAsync(tree, changed), OfflineSave).ConfigureAwait(true))
                return false;
        }
        else
        {
            await _projects.UpdateAsync(_project, _opened).ConfigureAwait(true);
        }

        // The group move runs only when the choice differs from the stored group and a data
        // service exists.
        if (SelectedGroupId != _project.GroupId && Arrange is { } arrange)
            await arrange.MoveToGroupAsync(_project, SelectedGroupId).ConfigureAwait(true);
        // Tasks are refiled after the new column list is stored, so the first working column comes
        // from the saved plan.
        if (CanEditColumns) await RefileTasksAsync(columns, renamed, removed).ConfigureAwait(true);
        return true;
    }

    /// <summary>The columns to store, renames applied; null (with <see cref="ColumnError"/>) for a bad name.</summary>
    private List<string>? ColumnPlan()
    {
        // The original keys of all columns, used to find clashes with columns that keep their key.
        var keys = Columns.Select(c => c.Key).ToList();
        var result = new List<string>(keys.Count);
        foreach (var col in Columns)
        {
            var key = IsRenamed(col) ? KanbanColumns.KeyForNewColumn(col.Title) : col.Key;
            if (key != col.Key)
            {
                // A new key is checked against keys already planned and the other columns'
                // original keys, with the column's own key passed as the one being replaced. For
                // example, renaming column B to A's title clashes with A.
                var check = KanbanColumns.ValidateName(col.Title, result.Concat(keys.Where(k => k != col.Key)), col.Key);
                if (check != KanbanColumns.NameCheck.Ok)
                {
                    ColumnError = KanbanColumns.Message(check) ?? KanbanColumns.NewColumnMessage;
                    // Copying the error into SaveError lets a failed column plan show as the
                    // save's error as well.
                    SaveError = ColumnError;
                    return null;
                }
            }
            result.Add(key);
        }
        ColumnError = null;
        return result;
    }

    /// <summary>A column whose title was edited; its new key is the typed name.</summary>
    private static bool IsRenamed(KanbanColumnEditViewModel col) =>
        col.CanRename && !string.Equals(col.Title, col.OriginalTitle, StringComparison.Ordinal);

    /// <summary>Tasks follow a renamed column; done tasks of a removed one go to the first working column.</summary>
    private async Task RefileTasksAsync(IReadOnlyList<string> columns, Dictionary<string, string> renamed, List<string> removed)
    {
        // With no rename and no removal there is nothing to move, so the task list is not read.
        if (_tasks is null || _data is null || (renamed.Count == 0 && removed.Count == 0)) return;
        var firstWorking = KanbanColumns.FirstWorkingColumn(columns);
        // The loop runs over a copied list, not the collection returned by TasksForProject.
        foreach (var task in _data.TasksForProject(_project.Id).ToList())
        {
            if (task.KanbanColumn is not { } column) continue;
            // A rename takes precedence. Any task in a removed column goes to the first working
            // column, whether or not it is complete.
            var target = renamed.TryGetValue(column, out var to) ? to
                : removed.Contains(column) ? firstWorking : null;
            if (target is not null) await _tasks.SetKanbanColumnAsync(task, target).ConfigureAwait(true);
        }
    }

    /// <summary>Runs a server call; a refusal or no connection becomes <see cref="SaveError"/>.</summary>
    private async Task<bool> Online(Func<Task> call, string offline)
    {
        try
        {
            await call().ConfigureAwait(true);
            return true;
        }
        catch (SyncException ex) when (ex.Status > 0)
        {
            // The server's own message is preferred. A blank one falls back to a generic retry
            // message.
            SaveError = !string.IsNullOrWhiteSpace(ex.ServerError) ? ex.ServerError : "Couldn't save. Please try again.";
            AppLog.Warn("projects", $"Project settings refused (status={ex.Status}).", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException
                                       or IOException or SyncException)
        {
            // Network, timeout and I/O failures, plus a SyncException with a status of zero or
            // less, all show the caller's offline text.
            SaveError = offline;
            AppLog.Warn("projects", "Project settings could not reach the server.", ex);
        }
        return false;
    }

    /// <summary>
    /// Runs after every icon or colour change, so the selection marks always match _icon and
    /// _color.
    /// </summary>
    private void SyncSelection() => NewProjectSheetModel.MarkSelection(Icons, _suggested, Colors, _icon, _color);
}
