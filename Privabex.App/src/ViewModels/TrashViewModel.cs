using System.Collections.ObjectModel;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Task = System.Threading.Tasks.Task;

namespace Privabex.App.ViewModels;

/// <summary>
/// Trash: deleted PROJECTS, TEMPLATES and TASKS, each in its own section,
/// restorable or deletable forever. A deleted task that belongs to a shared
/// project carries that project's name, so its delete-forever message can
/// say so.
/// </summary>
public sealed class TrashViewModel : ViewModelBase, IDisposable
{
    private readonly PrivabexDataService _data;
    private readonly TaskService _tasks;
    private readonly ProjectService _projects;
    private readonly TemplateService _templates;

    public TrashViewModel(PrivabexDataService data, TaskService tasks,
        ProjectService projects, TemplateService templates)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _tasks = tasks ?? throw new ArgumentNullException(nameof(tasks));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _templates = templates ?? throw new ArgumentNullException(nameof(templates));

        Items = new ObservableCollection<TrashItemViewModel>();
        RestoreCommand = new RelayCommand(p => RestoreAsync(p as TrashItemViewModel));
        PermanentDeleteCommand = new RelayCommand(p => PermanentDeleteAsync(p as TrashItemViewModel));
        // Can-execute follows Items.Count, but the collection changing does not re-ask it; Refresh
        // calls RaiseCanExecuteChanged after each rebuild so the button tracks the count.
        EmptyTrashCommand = new RelayCommand(EmptyTrashAsync, () => Items.Count > 0);

        // Dispose removes this handler. Without that, the data service's event keeps this view
        // model alive and keeps posting refreshes to it.
        _data.SnapshotUpdated += OnSnapshotUpdated;
        Refresh();
    }

    /// <summary>
    /// Every deleted project, template and task in one list, newest deletion
    /// first. The per-section lists below filter it.
    /// </summary>
    public ObservableCollection<TrashItemViewModel> Items { get; }

    public RelayCommand RestoreCommand { get; }
    public RelayCommand PermanentDeleteCommand { get; }
    public RelayCommand EmptyTrashCommand { get; }

    /// <summary>True when the trash has no items — drives the native empty states.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>Any shared item among the deleted items.</summary>
    public bool HasSharedItems => Items.Any(i => i.IsShared);

    /// <summary>The delete-forever message for an item of a shared project;
    /// otherwise null and the caller keeps its own plain-deletion message.</summary>
    public string? SharedDeleteForeverMessage(TrashItemViewModel item)
        => item.SharedProjectName is { } project
            ? SharedTrash.DeleteForeverMessage(item.Title, project)
            : null;

    /// <summary>The Empty Trash confirmation, with the shared-items sentence
    /// appended when any deleted item was shared.</summary>
    public string EmptyTrashMessage(string message) =>
        HasSharedItems ? SharedTrash.WithSharedItemsSentence(message) : message;

    /// <summary>Rebuilds the items from the current snapshot: deleted tasks,
    /// projects and templates, newest deletion first.</summary>
    public void Refresh()
    {
        // Items is rebuilt from scratch, so every item view model is a new instance after a
        // refresh. Restore and delete look records up again by kind and Id, so an item held from
        // before a refresh still works while its record is in the trash.
        Items.Clear();

        foreach (var task in _data.DeletedTasks)
        {
            Items.Add(new TrashItemViewModel(
                TrashKind.Task,
                task.Id,
                string.IsNullOrWhiteSpace(task.Title) ? "(untitled task)" : task.Title,
                task.DeletedAt,
                _data.DeletedTaskSharedProjectName(task.Id)));
        }

        foreach (var project in _data.DeletedProjects)
        {
            Items.Add(new TrashItemViewModel(
                TrashKind.Project,
                project.Id,
                string.IsNullOrWhiteSpace(project.Name) ? "(untitled project)" : project.Name,
                project.DeletedAt));
        }

        foreach (var template in _data.DeletedTemplates)
        {
            Items.Add(new TrashItemViewModel(
                TrashKind.Template,
                template.Id,
                string.IsNullOrWhiteSpace(template.Name) ? "(untitled template)" : template.Name,
                template.DeletedAt));
        }

        // Items with no DeletedAt sort as MinValue and land last. OrderByDescending is stable, so
        // equal times keep the order they were added in: tasks, then projects, then templates.
        var ordered = Items.OrderByDescending(i => i.DeletedAt ?? DateTimeOffset.MinValue).ToList();
        // The list is cleared and refilled rather than replaced because Items is get-only and
        // bindings hold this instance. Each Add raises its own collection event.
        Items.Clear();
        foreach (var item in ordered)
        {
            Items.Add(item);
        }

        // These are computed properties, so nothing raises their change events except these calls.
        OnPropertyChanged(nameof(IsEmpty));
        EmptyTrashCommand.RaiseCanExecuteChanged();
        OnSectionsChanged();
    }

    private Task RestoreAsync(TrashItemViewModel? item)
    {
        if (item is null)
        {
            return Task.CompletedTask;
        }

        // A record no longer in the deleted set, because it was already restored or purged by
        // another snapshot, gives a completed no-op.
        return item.Kind switch
        {
            TrashKind.Task => _data.DeletedTasks.FirstOrDefault(t => t.Id == item.Id) is { } task
                ? _tasks.RestoreAsync(task)
                : Task.CompletedTask,
            TrashKind.Project => _data.DeletedProjects.FirstOrDefault(p => p.Id == item.Id) is { } project
                ? _projects.RestoreAsync(project)
                : Task.CompletedTask,
            TrashKind.Template => _data.DeletedTemplates.FirstOrDefault(x => x.Id == item.Id) is { } template
                ? _templates.RestoreAsync(template)
                : Task.CompletedTask,
            _ => Task.CompletedTask,
        };
    }

    private Task PermanentDeleteAsync(TrashItemViewModel? item)
    {
        if (item is null)
        {
            return Task.CompletedTask;
        }

        // Tasks need the full record and are skipped when it is gone. Projects and templates go by
        // Id alone.
        return item.Kind switch
        {
            TrashKind.Task => _data.DeletedTasks.FirstOrDefault(t => t.Id == item.Id) is { } task
                ? _tasks.PermanentDeleteAsync(task)
                : Task.CompletedTask,
            TrashKind.Project => _projects.PermanentDeleteAsync(item.Id),
            TrashKind.Template => _templates.PermanentDeleteAsync(item.Id),
            _ => Task.CompletedTask,
        };
    }

    private async Task EmptyTrashAsync()
    {
        // Snapshot first: deleting mutates each collection.
        var tasks = _data.DeletedTasks.ToList();
        var projects = _data.DeletedProjects.Select(p => p.Id).ToList();
        var templates = _data.DeletedTemplates.Select(t => t.Id).ToList();

        // Deletes run one at a time: tasks, then projects, then templates. The first delete that
        // throws stops the rest, and the remaining items stay in the trash.
        foreach (var task in tasks)
        {
            // ConfigureAwait(true) resumes on the captured context, normally the UI thread,
            // between deletes.
            await _tasks.PermanentDeleteAsync(task).ConfigureAwait(true);
        }

        foreach (var id in projects)
        {
            await _projects.PermanentDeleteAsync(id).ConfigureAwait(true);
        }

        foreach (var id in templates)
        {
            await _templates.PermanentDeleteAsync(id).ConfigureAwait(true);
        }
    }

    private void OnSnapshotUpdated()
    {
        // Marshal to the UI thread; Refresh raises property-changed events.
        UiDispatcher.Post(Refresh);
    }

    public void Dispose()
    {
        _data.SnapshotUpdated -= OnSnapshotUpdated;
    }

    /// <summary>Deleted projects only — the Trash Projects section, newest deletion first.</summary>
    public IReadOnlyList<TrashItemViewModel> ProjectItems =>
        Items.Where(i => i.Kind == TrashKind.Project).ToList();

    /// <summary>Deleted templates only — the Trash Templates section, newest deletion first.</summary>
    public IReadOnlyList<TrashItemViewModel> TemplateItems =>
        Items.Where(i => i.Kind == TrashKind.Template).ToList();

    /// <summary>Deleted tasks only — the Trash Tasks section, newest deletion first.</summary>
    public IReadOnlyList<TrashItemViewModel> TaskItems =>
        Items.Where(i => i.Kind == TrashKind.Task).ToList();

    /// <summary>Each section's header, built from its name and item count.</summary>
    public string ProjectsHeader => TrashDaysLeft.Header("PROJECTS", ProjectItems.Count);
    public string TemplatesHeader => TrashDaysLeft.Header("TEMPLATES", TemplateItems.Count);
    public string TasksHeader => TrashDaysLeft.Header("TASKS", TaskItems.Count);

    /// <summary>True when there are deleted projects.</summary>
    public bool HasProjects => Items.Any(i => i.Kind == TrashKind.Project);

    /// <summary>True when there are deleted templates.</summary>
    public bool HasTemplates => Items.Any(i => i.Kind == TrashKind.Template);

    /// <summary>True when there are deleted tasks.</summary>
    public bool HasTasks => Items.Any(i => i.Kind == TrashKind.Task);

    /// <summary>The Trash page's "no deleted items" line.</summary>
    public string EmptyText => "No deleted items";

    /// <summary>The Delete Forever confirmation for one item — see <see cref="TrashDaysLeft"/>.</summary>
    public string DeleteForeverMessageFor(TrashItemViewModel item) =>
        TrashDaysLeft.DeleteForeverMessage(item.Title);

    /// <summary>The Empty Trash confirmation for the current number of items —
    /// see <see cref="TrashDaysLeft"/>.</summary>
    public string EmptyTrashConfirmMessage =>
        TrashDaysLeft.EmptyTrashMessage(Items.Count);

    /// <summary>Restores one trash item (by its view model), recording the
    /// privacy-safe action telemetry (kind only — never names or ids).</summary>
    public void Restore(TrashItemViewModel item)
    {
        // The event is recorded before the command runs, so it is tracked even when the lookup
        // finds nothing to restore.
        Track("restore", Kind(new[] { item }));
        RestoreCommand.Execute(item);
    }

    /// <summary>Permanently deletes one trash item (by its view model) — no recovery.</summary>
    public void DeleteForever(TrashItemViewModel item)
    {
        Track("delete_forever", Kind(new[] { item }));
        PermanentDeleteCommand.Execute(item);
    }

    /// <summary>
    /// Permanently deletes EVERY trashed project, template and task. A no-op when the
    /// trash is empty.
    /// </summary>
    public void EmptyAll()
    {
        // Returning before Track means an empty trash records no "empty" event.
        if (Items.Count == 0)
        {
            return;
        }

        Track("empty", Kind(Items));
        EmptyTrashCommand.Execute(null);
    }

    /// <summary>Privacy-safe kind bucket for one item, or several.</summary>
    private static string Kind(IEnumerable<TrashItemViewModel> items)
    {
        // Two tasks and a project give "mixed". An empty sequence also gives "mixed", since it has
        // zero distinct kinds.
        var kinds = items.Select(i => i.Kind).Distinct().ToList();
        if (kinds.Count != 1)
        {
            return "mixed";
        }

        // Every kind that is not a project or a template reports as "task".
        return kinds[0] switch
        {
            TrashKind.Project => "project",
            TrashKind.Template => "template",
            _ => "task",
        };
    }

    /// <summary>Privacy-safe analytics: the action and the kind only.</summary>
    private static void Track(string action, string kind)
    {
        ViewsTelemetry.Track("trash_action_used", new Dictionary<string, object?>
        {
            ["action"] = action,
            ["kind"] = kind,
        });
    }

    /// <summary>
    /// Section lists, headers and flags are recomputed from Items on every read, so each rebuild
    /// must announce all of them.
    /// </summary>
    private void OnSectionsChanged()
    {
        OnPropertyChanged(nameof(ProjectItems));
        OnPropertyChanged(nameof(TemplateItems));
        OnPropertyChanged(nameof(TaskItems));
        OnPropertyChanged(nameof(ProjectsHeader));
        OnPropertyChanged(nameof(TemplatesHeader));
        OnPropertyChanged(nameof(TasksHeader));
        OnPropertyChanged(nameof(HasProjects));
        OnPropertyChanged(nameof(HasTemplates));
        OnPropertyChanged(nameof(HasTasks));
        OnPropertyChanged(nameof(EmptyTrashConfirmMessage));
    }
}
