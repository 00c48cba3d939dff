using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.ViewModels;

/// <summary>The Projects list: browse, create, rename, recolour, delete
/// projects, and reorder or regroup them by drag (the same shared arrangement
/// engine the side menu uses, so the orders cannot drift). New-project guard:
/// a blank name cannot be saved.</summary>
public sealed class ProjectsViewModel : ViewModelBase, IDisposable
{
    private readonly PrivabexDataService _data;
    private readonly ProjectService _service;
    private Project? _selectedProject;
    private string? _statusMessage;
    private ProjectArrangementService? _arrange;

    /// <summary>
    /// Created on first use and then reused, so CustomGroups and the reorder calls all read one
    /// arrangement instance over the same data service.
    /// </summary>
    private ProjectArrangementService Arrange => _arrange ??= new(_data);

    public ObservableCollection<Project> Projects { get; }
    public ObservableCollection<ProjectGroup> Groups { get; }

    /// <summary>The sections the Projects page renders: custom groups, then the Default group.</summary>
    public ObservableCollection<ProjectListGroup> Sections { get; } = new();

    /// <summary>Default header reads plain when nothing is custom; False while custom
    /// groups exist, so the shared styles keep the header in its own control row.</summary>
    public bool DefaultHeaderIsPlain { get; private set; } = true;

    /// <summary>Owner-set groups, for the overflow editor's Move-to-group menu, in
    /// service sort order and mutated in place like the sidebar's list.</summary>
    public IReadOnlyList<ProjectGroup> CustomGroups => Arrange.Groups;

    /// <summary>Notes listed against the project, the drag grip's quiet count line.</summary>
    public int NoteCount(string projectId) => _data.NotesForProject(projectId).Count;

    public RelayCommand CreateCommand { get; }
    public RelayCommand DeleteCommand { get; }
    /// <summary>Leave a project shared WITH me: drops my copy, not the owner's
    /// project. The destructive path is unchanged and owner-only.</summary>
    public RelayCommand LeaveCommand { get; }

    /// <summary>Hands <see cref="LeaveCommand"/>'s warning to the shell's sheet
    /// host and reads back the verdict. The host assigns it; the view model never
    /// raises a platform dialog.</summary>
    public Func<ConfirmRequest, Task<bool>>? Confirm { get; set; }

    /// <summary>Select a project (by tapping its row).</summary>
    public RelayCommand SelectCommand { get; }

    public ProjectsViewModel(PrivabexDataService data, ProjectService service)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Projects = new ObservableCollection<Project>();
        Groups = new ObservableCollection<ProjectGroup>();
        CreateCommand = new RelayCommand(CreateAsync,
            canExecute: () => !string.IsNullOrWhiteSpace(_newProjectName));
        DeleteCommand = new RelayCommand(DeleteAsync);
        LeaveCommand = new RelayCommand(LeaveAsync);
        SelectCommand = new RelayCommand(p => { if (p is Project proj) SelectedProject = proj; });
        // A peer replaced the data: rebuild the filtered list so the page doesn't
        // sit stale until the user re-navigates to it.
        _data.SnapshotUpdated += OnSnapshotUpdated;
        // Fills Projects, Groups and Sections at once, so the page has rows before any snapshot
        // event arrives.
        Refresh();
    }

    private string _newProjectName = "";
    public string NewProjectName
    {
        get => _newProjectName;
        set
        {
            // Only a real change re-checks Create's gate; the button enables once the name holds a
            // non-whitespace character.
            if (SetField(ref _newProjectName, value))
            {
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public Project? SelectedProject
    {
        get => _selectedProject;
        set => SetField(ref _selectedProject, value);
    }

    /// <summary>A surfaced operation failure for the page; null when there is
    /// nothing to say (first load, success).</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        // HasStatusMessage reads the same field, so it is raised only when the message actually
        // changes.
        private set { if (SetField(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    /// <summary>The number of open (not completed) tasks a project holds, for the
    /// list's trailing count.</summary>
    public int OpenTaskCount(string projectId) =>
        _data.TasksForProject(projectId).Count(t => !t.IsCompleted);

    public void Refresh()
    {
        // Keep the highlighted selection across a refresh (don't drop it).
        var selectedId = _selectedProject?.Id;
        // Built-in projects never show in the Projects list.
        Projects.Clear();
        // The list is rebuilt in full each time, so an order or membership change upstream needs
        // no diffing here.
        foreach (var p in ProjectListVisibility.Listable(_data.Projects))
        {
            Projects.Add(p);
        }
        Groups.Clear();
        foreach (var g in _data.ProjectGroups)
        {
            Groups.Add(g);
        }
        // Looked up by id, not by reference, because a new snapshot brings new Project instances;
        // if the project is gone, selection falls to null.
        SelectedProject = Projects.FirstOrDefault(p => p.Id == selectedId);
        // Sections read from Projects, so they are built after the list is refilled.
        RefreshSections();
    }

    private async Task CreateAsync()
    {
        // The command gate rejects only whitespace-only names; trimming here also keeps leading
        // and trailing spaces out of the stored name.
        var name = _newProjectName.Trim();
        if (name.Length == 0)
        {
            // Guards a direct call that skips CanExecute, since Execute and CanExecute run at
            // different moments.
            return;
        }
        // New projects land at the end of the user list.
        var project = new Project
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            SortOrder = Projects.Count
        };
        // Continuations stay on the UI thread, so clearing NewProjectName afterwards raises its
        // change where the bindings live.
        await _service.CreateAsync(project).ConfigureAwait(true);
        // Runs only after the create finishes; if it throws, the typed name is kept so the user
        // can retry.
        NewProjectName = "";
    }

    /// <summary>Deletes the given project, or the selected one when none is given.</summary>
    private async Task DeleteAsync(object? param)
    {
        // A row's overflow passes its project; a command bound without a parameter falls back to
        // the highlighted one.
        var project = param as Project ?? _selectedProject;
        if (project is null)
        {
            return;
        }
        // Clears any earlier failure, so a stale message never outlives a new attempt.
        StatusMessage = null;
        // A project shared WITH me can't be deleted for the owner: leaving the
        // share is the only escape.
        if (IsSharedWithCaller(project))
        {
            // Returns silently: the delete sheet reads IsSharedWithCaller and offers Leave, so
            // this path should not be reached from the UI.
            return;
        }
        if (DeletesForEveryone(project))
        {
            // This takes the whole share with it. Let server-bearing failures be VISIBLE.
            try
            {
                // The project is tracked only after the server call succeeds, so a failed delete
                // leaves no event behind.
                await _data.DeleteSharedProjectAsync(project.Id).ConfigureAwait(true);
                _data.TrackSharing("shared_project_deleted");
            }
            catch (SyncException ex)
            {
                // A server-supplied reason is shown verbatim; a blank one falls back to the
                // generic retry line.
                StatusMessage = !string.IsNullOrWhiteSpace(ex.ServerError)
                    ? ex.ServerError
                    : "Couldn't delete the shared project. Please try again.";
                AppLog.Warn("collab", $"Shared-project delete failed (status={ex.Status}).", ex);
            }
            catch (Exception ex)
            {
                StatusMessage = "Couldn't delete the shared project. Please try again.";
                AppLog.Warn("collab", "Shared-project delete threw.", ex);
            }
            return;
        }
        // Owned, unshared projects, or any project while collaboration is off, go through the
        // local service path.
        await _service.DeleteAsync(project).ConfigureAwait(true);
    }

    /// <summary>True when deleting removes the project for its sharers too.</summary>
    public bool DeletesForEveryone(Project project) => project.IsShared && _data.CanCollaborate && IsOwnedByCaller(project);

    /// <summary>True when the project is shared but not by me: the delete sheet
    /// must explain Leave instead of offering a destructive path that will refuse.</summary>
    public bool IsSharedWithCaller(Project project) => project.IsShared && !IsOwnedByCaller(project);

    private async Task LeaveAsync(object? param)
    {
        var project = param as Project ?? _selectedProject;
        // Only a project shared with the caller can be left; owned projects and unshared ones are
        // ignored.
        if (project is null || !IsSharedWithCaller(project))
        {
            return;
        }
        StatusMessage = null;
        // Host-facing warning first.
        if (Confirm is { } confirm && !await confirm(SharingCopy.Leave(project.Name)).ConfigureAwait(true))
        {
            return;
        }
        try
        {
            await _data.LeaveProjectAsync(project.Id).ConfigureAwait(true);
            _data.TrackSharing("member_left");
        }
        catch (SyncException ex)
        {
            // Server-side failure: show the server's own message when it has one.
            StatusMessage = !string.IsNullOrWhiteSpace(ex.ServerError)
                ? ex.ServerError
                : "Couldn't leave the project. Please try again.";
            AppLog.Warn("collab", $"Leave project failed (status={ex.Status}).", ex);
        }
        catch (Exception ex)
        {
            // Any non-sync failure is treated as no connection, and the message tells the user
            // nothing changed.
            StatusMessage = "You're offline. This needs a connection. Nothing has changed.";
            AppLog.Warn("collab", "Leave project could not reach the server.", ex);
        }
    }

    // True only when the caller owns the project.
    private bool IsOwnedByCaller(Project p) => _data.CallerOwns(p);

    /// <summary>
    /// Snapshot events may fire off the UI thread, so Refresh is posted instead of run inline,
    /// because it mutates bound collections.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Refresh);

    /// <summary>
    /// Unhooks from the longer-lived data service, which would otherwise keep this view model alive
    /// and refreshing.
    /// </summary>
    public void Dispose() => _data.SnapshotUpdated -= OnSnapshotUpdated;

    /// <summary>Builds the sections: custom groups, then the Default group, each project inside carrying its open-task and note counts.</summary>
    private void RefreshSections()
    {
        // Counts are passed as callbacks, so each project's figures are read from current data
        // while the sections are built.
        var sections = ProjectArrangement.Build(
            Projects, _data.ProjectGroups,
            p => OpenTaskCount(p.Id), p => NoteCount(p.Id));
        Sections.Clear();
        foreach (var section in sections)
        {
            Sections.Add(section);
        }
        DefaultHeaderIsPlain = ProjectArrangement.DefaultHeaderIsPlain(sections);
        OnPropertyChanged(nameof(DefaultHeaderIsPlain));
        // CustomGroups returns the same list mutated in place, so it is re-raised explicitly for
        // bindings to re-read it.
        OnPropertyChanged(nameof(CustomGroups));
    }

    /// <summary>The overflow editor's up/down gating, delegated to the shared arrangement decision.</summary>
    public bool CanMove(Project project, ProjectMove move) => Arrange.CanMove(project, move);

    /// <summary>Keyboard/overflow reorder, through the shared arrangement service.</summary>
    public Task MoveAsync(Project project, ProjectMove move) => Arrange.MoveAsync(project, move);

    /// <summary>True when the dragged project may be dropped on the target row.</summary>
    public bool CanDrop(string movedId, string targetId) => Arrange.CanDrop(movedId, targetId);

    /// <summary>Commit a settled drag onto the target row (a project id), before or after it.</summary>
    public Task DropAsync(string movedId, string targetId, bool after) => Arrange.DropAsync(movedId, targetId, after);

    /// <summary>The custom group id a project sits in, or null for Default.</summary>
    public string? GroupOf(Project project) => Arrange.GroupOf(project);

    /// <summary>The overflow editor's Move-to-group target: null sends the project to Default.</summary>
    public Task MoveToGroupAsync(Project project, string? groupId) => Arrange.MoveToGroupAsync(project, groupId);

    /// <summary>Whether a custom group can shift one step; Default is fixed at the bottom and never shifts.</summary>
    public bool CanMoveGroup(ProjectGroup group, int delta) => Arrange.CanMoveGroup(group, delta);

    /// <summary>Reorder a custom group by one step.</summary>
    public Task MoveGroupAsync(ProjectGroup group, int delta) => Arrange.MoveGroupAsync(group, delta);

    /// <summary>Create a custom group, landing above Default; blank names to null.</summary>
    public Task<ProjectGroup?> CreateGroupAsync(string name) => Arrange.CreateGroupAsync(name);

    /// <summary>Rename a group; a blank name leaves it unchanged.</summary>
    public Task RenameGroupAsync(ProjectGroup group, string name)
    {
        // A whitespace-only name is a no-op, and the service receives the trimmed name.
        if (!string.IsNullOrWhiteSpace(name))
        {
            return _service.RenameGroupAsync(group, name.Trim());
        }
        return Task.CompletedTask;
    }

    /// <summary>Delete a group; its projects revert to the Default group.</summary>
    public Task DeleteGroupAsync(ProjectGroup group) => _service.DeleteGroupAsync(group.Id);

    /// <summary>Build the staged New-Project sheet model, optionally landing in a custom group.</summary>
    public NewProjectSheetModel NewProjectSheet(string? groupId = null) => new(_data, _service, groupId);

    /// <summary>Build the share-step model for a just-created project; null when the account cannot collaborate.</summary>
    public NewProjectShareStepModel? ShareStep(Project project) =>
        _data.CanCollaborate ? new NewProjectShareStepModel(_data, project) : null;
}
