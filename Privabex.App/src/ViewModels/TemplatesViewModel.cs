using System.Collections.ObjectModel;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// The screen's list is already filtered and grouped by <c>TemplateArrangement</c> —
/// built where it can be tested without a button — so this view model exposes that
/// list as <see cref="Sections"/> next to the flat <see cref="Templates"/>.
/// </summary>
public sealed class TemplatesViewModel : ViewModelBase, IDisposable
{
    private readonly PrivabexDataService _data;
    private readonly TemplateService _service;
    private TemplateArrangementService? _arrange;
    private StarterTemplateStore? _starters;
    private string _newTemplateName = "";
    private string _sectionsSignature = "";

    public TemplatesViewModel(PrivabexDataService data, TemplateService service)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Templates = new ObservableCollection<Template>();
        // Re-raises the collection's own name on every add, remove or move, so bindings that read
        // Templates as a whole (counts, empty state) update too.
        Templates.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Templates));

        CreateCommand = new RelayCommand(CreateAsync, () => !string.IsNullOrWhiteSpace(_newTemplateName));
        DeleteCommand = new RelayCommand(DeleteAsync);

        _data.SnapshotUpdated += OnSnapshotUpdated;
        Refresh();
    }

    public ObservableCollection<Template> Templates { get; }

    public ObservableCollection<TemplateListSection> Sections { get; } = new();
    public RelayCommand CreateCommand { get; }
    public RelayCommand DeleteCommand { get; }

    public string NewTemplateName
    {
        get => _newTemplateName;
        set { if (SetField(ref _newTemplateName, value)) CreateCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// Rebuilds in place — never replaces the collection — and only where an
    /// item's own content changed, keeping each delete's animation. The same
    /// rule as <c>ProjectsViewModel.Refresh()</c>.
    /// </summary>
    public void Refresh()
    {
        // Matches items by Id and keeps an item's existing instance wherever ContentEquals holds,
        // so an unrelated snapshot update leaves unchanged rows alone.
        ObservableListSync.Reconcile(Templates, _data.Templates,
            t => t.Id,
            (a, b) => ContentEquals(a, b));
        // Sections are rebuilt after Templates is reconciled, so both read the same snapshot.
        RefreshSections();
    }

    /// <summary>
    /// Whether two copies of a template look the same on the panel: name, icon, order,
    /// group, project, sharing, and the items' ids, titles and order.
    /// </summary>
    private static bool ContentEquals(Template a, Template b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        if (!string.Equals(a.Name, b.Name, StringComparison.Ordinal)) return false;
        if (!string.Equals(a.Icon, b.Icon, StringComparison.Ordinal)) return false;
        if (a.SortOrder != b.SortOrder) return false;
        if (!string.Equals(a.GroupId, b.GroupId, StringComparison.Ordinal)) return false;
        if (!string.Equals(a.ProjectId, b.ProjectId, StringComparison.Ordinal)) return false;
        if (!string.Equals(a.SharedTemplateId, b.SharedTemplateId, StringComparison.Ordinal)) return false;
        // "Shared with me" splits on the server's fields: a template that
        // STOPS being shared — the stop-sharing or leave cascade clears both — or is
        // shared by someone else must rebuild the panel, never be silently kept mine.
        if (!string.Equals(a.OwnerName, b.OwnerName, StringComparison.Ordinal)) return false;

        // A null item list compares as empty, so null and an empty list are treated as equal
        // content.
        var aItems = a.Items ?? new List<TemplateItem>();
        var bItems = b.Items ?? new List<TemplateItem>();
        if (aItems.Count != bItems.Count) return false;
        for (var i = 0; i < aItems.Count; i++)
        {
            if (!string.Equals(aItems[i].Id, bItems[i].Id, StringComparison.Ordinal)) return false;
            if (!string.Equals(aItems[i].Title, bItems[i].Title, StringComparison.Ordinal)) return false;
            // Items are compared by position, so the same items in a different order count as a
            // change.
            if (aItems[i].SortOrder != bItems[i].SortOrder) return false;
        }
        return true;
    }

    /// <summary>Applies a template, optionally into a given project.</summary>
    public Task ApplyAsync(Template template, string? projectId = null)
        => _service.ApplyAsync(template, projectId);

    /// <summary>
    /// The projects one template screen can put a template's tasks into, from
    /// the destination projects and the shared ones. Built where it can be tested
    /// without a button, per the standing rule.
    /// </summary>
    public IReadOnlyList<TemplateApplyTarget> ApplyTargets()
        => TemplateApplyTargets.Build(
            _data.DestinationProjects(),
            _data.SharedProjects.Select(s => s.Id).ToList());

    /// <summary>Applies a template into one destination — the panel's chooser asks the
    /// question; the answer arrives here.</summary>
    public Task ApplyAsync(Template template, TemplateApplyTarget? target)
        => _service.ApplyAsync(template, target?.ProjectId);

    /// <summary>Persists an edited template — the screen's Save button and Return key.</summary>
    public Task SaveAsync(Template template) => _service.UpdateAsync(template);

    private async Task CreateAsync()
    {
        var name = _newTemplateName.Trim();
        // A name of only spaces is rejected here as well as by the command's CanExecute, since the
        // command can run before CanExecute is re-read.
        if (name.Length == 0) return;
        var template = new Template
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            SortOrder = Templates.Count,
        };
        await _service.CreateAsync(template).ConfigureAwait(true);
        // Cleared only after the create has finished; if it throws, the typed name stays for
        // another try.
        NewTemplateName = "";
    }

    private async Task DeleteAsync(object? param)
    {
        if (param is Template template)
            await _service.DeleteAsync(template).ConfigureAwait(true);
    }

    /// <summary>
    /// Snapshot updates can come from any thread; Refresh touches bound collections, so it is
    /// posted to the UI thread.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Refresh);

    public void Dispose()
    {
        // Unhooks from the longer-lived data service so this view model can be collected once the
        // screen closes.
        _data.SnapshotUpdated -= OnSnapshotUpdated;
        if (_starters is not null) _starters.Changed -= OnStartersChanged;
    }

    // ----- Re-filing templates, mirroring ProjectsViewModel -----------------------------

    private TemplateArrangementService Arrange
        => _arrange ??= new TemplateArrangementService(_data);

    /// <summary>
    /// The screen's starters. The <b>device</b> store by default; a synced
    /// store once sign-in has loaded it — swapping re-subscribes and rebuilds in place.
    /// </summary>
    public StarterTemplateStore Starters
    {
        get
        {
            // Falls back to the device store on first read, which also subscribes and builds the
            // sections.
            if (_starters is null) UseStarterStore(StarterTemplateStore.Device);
            return _starters!;
        }
    }

    /// <summary>Switches to <paramref name="store"/>, re-subscribing and rebuilding the sections.</summary>
    public void UseStarterStore(StarterTemplateStore store)
    {
        // Unsubscribes the old store first, so a swap never leaves two stores raising Changed into
        // this model.
        if (_starters is not null) _starters.Changed -= OnStartersChanged;
        _starters = store;
        _starters.Changed += OnStartersChanged;
        // The catalog can arrive a moment apart from the hidden set, and an editor
        // holds its own copy: an unchanged signature must not hide the update.
        _sectionsSignature = "";
        RefreshSections();
    }

    /// <summary>Rebuilds on the UI thread, whichever thread the change came from.</summary>
    private void OnStartersChanged() => UiDispatcher.Post(() =>
    {
        // Cleared for the same reason as in UseStarterStore: a starter change must always reach
        // the list and any open editor.
        _sectionsSignature = "";
        RefreshSections();
    });

    /// <summary>Whether the screen offers bringing hidden starters back — only when
    /// some are hidden, so it never clutters the empty state.</summary>
    public bool ShowsRestoreStarters => Starters.AnyHidden;

    /// <summary>The starter heading, as the starter store names it.</summary>
    public string StarterGroupName => Starters.GroupName;

    /// <summary>Every real group, for the panel's In and All sections.</summary>
    public IReadOnlyList<TemplateGroup> CustomGroups => Arrange.Groups;

    /// <summary>Every template in the current snapshot.</summary>
    public IEnumerable<Template> AllTemplates => _data.Templates;

    /// <summary>The templates others share with you.</summary>
    public IReadOnlyList<Template> SharedWithMeTemplates => Arrange.SharedWithMe;

    /// <summary>
    /// Rebuilds <see cref="Sections"/> only when what they show changed, so an unrelated
    /// snapshot update leaves the list alone.
    /// </summary>
    private void RefreshSections()
    {
        // Built in full on every call; the signature decides afterwards whether the bound
        // collection is touched.
        var sections = TemplateArrangement.Build(Arrange.SharedWithMe, Starters.Visible, Starters.GroupName,
            Arrange.Mine, _data.TemplateGroups);
        // Record separator between sections, and pipes, commas and colons inside, so a change in
        // any section's kind, title, header flag or any row's id, name, detail or emoji changes
        // the string. Text containing those characters can make two layouts collide.
        var signature = string.Join("\u001E", sections.Select(s =>
            $"{s.Kind}|{s.Title}|{s.ShowsHeader}|" +
            string.Join(",", s.Rows.Select(r => $"{r.Id}:{r.Name}:{r.Detail}:{r.Emoji}"))));
        if (signature == _sectionsSignature) return;
        _sectionsSignature = signature;

        // Clear then re-add rather than reconcile, so any change rebuilds every section row.
        Sections.Clear();
        foreach (var section in sections) Sections.Add(section);
        // These three derive from the starter store and groups, so they are re-raised only when
        // the sections actually changed.
        OnPropertyChanged(nameof(ShowsRestoreStarters));
        OnPropertyChanged(nameof(StarterGroupName));
        OnPropertyChanged(nameof(CustomGroups));
    }

    /// <summary>Whether <paramref name="template"/> is one of the shared starters.</summary>
    public bool IsStarter(Template template) => StarterTemplates.IsStarterId(template.Id);

    /// <summary>Whether a template arrives by a share rather than yours — read-only.
    /// The match is by identity, against the same snapshot the sections read,
    /// so the editor and the context menu can never disagree with the list.</summary>
    public bool IsSharedWithMe(Template template)
        => Arrange.SharedWithMe.Any(t => t.Id == template.Id);

    /// <summary>A fresh editor for a new template. Built here rather than in the
    /// panel so its answers are checkable.</summary>
    public TemplateEditorModel NewEditor()
        => WithSharing(new TemplateEditorModel(_service, null, _data.TemplateGroups), null);

    /// <summary>An editor for an existing template.</summary>
    public TemplateEditorModel EditorFor(Template template)
        => WithSharing(new TemplateEditorModel(_service, template, _data.TemplateGroups), template);

    /// <summary>Attaches the sharing model to <paramref name="editor"/>, disposed when
    /// the editor closes.</summary>
    private TemplateEditorModel WithSharing(TemplateEditorModel editor, Template? template)
    {
        var sharing = new TemplateSharingModel(_data, template, editor);
        editor.Sharing = sharing;
        // The sharing model lives as long as its editor and is disposed when the editor closes.
        editor.Closed += sharing.Dispose;
        return editor;
    }

    /// <summary>
    /// Copies a starter into a template of its own — a plain Save of a
    /// <em>new</em> template, so the copy is ordinary and deletable. Appends at the
    /// end of the ungrouped templates, matching
    /// <c>ProjectTemplatesViewModel</c>.
    /// </summary>
    public async Task<Template> CopyStarterAsync(Template starter)
    {
        var copy = StarterTemplates.Copy(starter);
        // Group ids are passed so a template pointing at a group that no longer exists counts as
        // ungrouped.
        var ids = Arrange.Groups.Select(g => g.Id).ToList();
        // The copy takes the position after the last ungrouped template of mine, so it lands at
        // the end of the ungrouped list.
        copy.SortOrder = ProjectArrangement.EndOf(
            Arrange.Mine.Where(t => TemplateArrangement.ListedGroupId(t, ids) == null)
                .Select(t => t.SortOrder));

        // Telemetry is sent only after the create succeeds; a failed create throws before
        // tracking.
        await _service.CreateAsync(copy).ConfigureAwait(true);
        ViewsTelemetry.Track("starter_template_changed",
            new Dictionary<string, object?> { ["action"] = "copied" });
        return copy;
    }

    /// <summary>Hides one starter.</summary>
    public void HideStarter(Template starter) => Starters.Hide(starter.Id);

    /// <summary>Hides every starter at once.</summary>
    public void HideAllStarters() => Starters.HideAll();

    /// <summary>Lets every hidden starter show again.</summary>
    public void ShowHiddenStarters() => Starters.ShowAll();

    /// <summary>Renames the starter group — <c>null</c> returns it to its default name.</summary>
    public void RenameStarterGroup(string? name) => Starters.Rename(name);

    /// <summary>Whether <paramref name="move"/> is possible for <paramref name="template"/>.</summary>
    public bool CanMove(Template template, ProjectMove move) => Arrange.CanMove(template, move);

    /// <summary>Persists <paramref name="template"/>'s new group or order — only for a
    /// move <c>CanMove</c> reports as possible.</summary>
    public Task MoveAsync(Template template, ProjectMove move) => Arrange.MoveAsync(template, move);

    /// <summary>The real group <c>template</c> is in, or <c>null</c> when it stands
    /// ungrouped — what groups a template's slice of a select-items move by.</summary>
    public string? GroupOf(Template template)
        => TemplateArrangement.ListedGroupId(template, Arrange.Groups.Select(g => g.Id).ToList());

    /// <summary>Files <paramref name="template"/> into group <paramref name="groupId"/>,
    /// at the end of it, or takes it out of every real group for <c>null</c> — the panel's
    /// select-items chooser moves every selected template one at a time.</summary>
    public Task MoveToGroupAsync(Template template, string? groupId) => Arrange.MoveToGroupAsync(template, groupId);

    // ----- Groups, mirroring ProjectsViewModel ------------------------------------------

    /// <summary>Whether the <em>group</em> <paramref name="group"/> itself can move by
    /// <c>delta</c> of its own section.</summary>
    public bool CanMoveGroup(TemplateGroup group, int delta) => Arrange.CanMoveGroup(group, delta);

    /// <summary>Persists the new order of every group in its section — only after
    /// <c>CanMoveGroup</c> has already reported this specific move possible.</summary>
    public Task MoveGroupAsync(TemplateGroup group, int delta) => Arrange.MoveGroupAsync(group, delta);

    /// <summary>Adds a group named <paramref name="name"/>.</summary>
    public Task<TemplateGroup> CreateGroupAsync(string name) => Arrange.CreateGroupAsync(name);

    /// <summary>Gives the group a new name — a blank one changes nothing, since the dialog
    /// opens on the current name.</summary>
    public Task RenameGroupAsync(TemplateGroup group, string name)
        => string.IsNullOrWhiteSpace(name) ? Task.CompletedTask : _service.RenameGroupAsync(group.Id, name.Trim());

    /// <summary>Deletes the group.</summary>
    public Task DeleteGroupAsync(TemplateGroup group) => _service.DeleteGroupAsync(group.Id);

    /// <summary>Deletes the template itself.</summary>
    public Task DeleteTemplateAsync(Template template) => _service.DeleteAsync(template);

    /// <summary>
    /// Applies <paramref name="template"/> into <paramref name="target"/> and names it,
    /// so the panel can say "Applied to 4 tasks in Roadmap 2027" — no guess about
    /// which project the answer came from.
    /// </summary>
    public async Task<string> ApplyToAsync(Template template, TemplateApplyTarget target)
    {
        var tasks = await _service.ApplyAsync(template, target.ProjectId).ConfigureAwait(true);
        // The count is of tasks the apply returned, so the message reflects what was actually
        // created.
        return TemplateArrangement.AppliedTo(tasks.Count, target.Name);
    }
}
