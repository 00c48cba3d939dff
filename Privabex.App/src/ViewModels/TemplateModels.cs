using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.ViewModels;

/// <summary>A template being created or edited.</summary>
public sealed class TemplateEditorModel : ViewModelBase
{
    public const string NewHeading = "New Template";
    public const string EditHeading = "Edit Template";
    public const string NameLabel = "Name";
    public const string NamePlaceholder = "Template name";
    public const string IconLabel = "Icon";
    public const string GroupLabel = "Group";
    public const string AddItemPlaceholder = "Add item...";
    public const string DeleteLabel = "Delete Template";
    public const string CancelLabel = "Cancel";
    public const string SaveLabel = "Save";

    private readonly TemplateService _service;
    private readonly Template? _existing;
    private string _name;
    private string _icon;
    private string? _groupId;

    private string _initialFingerprint;

    /// <summary>
    /// The Id is fixed at construction, so a sheet that writes for sharing and then saves again
    /// updates the same template. A new Id at save time would create a second one.
    /// </summary>
    private readonly string _id;             // stable for the whole sheet so a repeat save updates rather than duplicates
    private bool _created;                   // whether anything has been written yet
    private string? _saveError;              // why the last save failed, or null
    private int _createdSortOrder;           // end-of-list position once created
    private bool _leftItsProject;            // shared with others, so it no longer feeds the project

    public TemplateEditorModel(TemplateService service, Template? existing,
        IEnumerable<TemplateGroup> groups)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _existing = existing;
        // A new template gets its Id here and never again, so every write from this sheet refers
        // to one template.
        _id = existing?.Id ?? Guid.NewGuid().ToString();
        Groups = TemplateArrangement.OrderedGroups(groups);
        GroupChoices = new[] { ("Templates", (string?)null) }
            .Concat(Groups.Select(g => (g.Name, (string?)g.Id))).ToList();

        _name = existing?.Name ?? "";
        _icon = string.IsNullOrWhiteSpace(existing?.Icon) ? ProjectAppearance.TemplateIcons[0] : existing!.Icon!;
        // A group Id only counts if it is among the listed groups. An unknown or removed group
        // falls back to null, which means ungrouped ("Templates").
        _groupId = Groups.Any(g => g.Id == existing?.GroupId) ? existing!.GroupId : null;

        // Items are ordered by SortOrder, and the original list position breaks ties. Two items
        // that both have SortOrder 0 therefore keep the order they were stored in.
        Items = new ObservableCollection<SubtaskEditItem>(
            (existing?.Items ?? new List<TemplateItem>())
            .Select((item, index) => (item, index))
            .OrderBy(x => x.item.SortOrder).ThenBy(x => x.index)
            .Select(x => new SubtaskEditItem(x.item.Id, x.item.Title, false)));
        Checklist = new ChecklistModel(Items);
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ItemsHeader));

        Icons = new ObservableCollection<IconChoiceViewModel>(
            ProjectAppearance.TemplateIcons.Select(s => new IconChoiceViewModel(s)));
        SyncIcons();

        // The baseline is taken only after every field is filled in, so a sheet that was just
        // opened is never dirty.
        _initialFingerprint = Fingerprint();
    }

    /// <summary>Fires once the sheet should close.</summary>
    public event Action? Closed;

    public bool IsNew => _existing is null;
    public string Heading => IsNew ? NewHeading : EditHeading;

    public string Name
    {
        get => _name;
        set { if (SetField(ref _name, value ?? "", NameLabel)) OnPropertyChanged(nameof(CanSave)); }
    }
    public bool CanSave => !string.IsNullOrWhiteSpace(_name);

    public ObservableCollection<IconChoiceViewModel> Icons { get; }
    public string Icon
    {
        get => _icon;
        set { if (SetField(ref _icon, string.IsNullOrWhiteSpace(value) ? _icon : value!, IconLabel)) SyncIcons(); }
    }

    public IReadOnlyList<TemplateGroup> Groups { get; }

    /// <summary>Every group, with "Templates" first to mean ungrouped.</summary>
    public IReadOnlyList<(string Name, string? Id)> GroupChoices { get; }

    public string? GroupId
    {
        get => _groupId;
        // The same rule as the constructor applies: any value that names no listed group, null
        // included, is stored as null.
        set => SetField(ref _groupId, Groups.Any(g => g.Id == value) ? value : null);
    }

    public ObservableCollection<SubtaskEditItem> Items { get; }

    public ChecklistModel Checklist { get; }

    public string ItemsHeader => $"Items ({Items.Count(i => !string.IsNullOrWhiteSpace(i.Title))})";

    /// <summary>Deleting applies to a saved template; a new one has nothing to delete yet.</summary>
    public bool ShowsDelete => !IsNew && Sharing?.IsRecipient != true;

    // --- Sharing ---

    /// <summary>What is known about this template being shared, and the act of sharing it.</summary>
    public TemplateSharingModel? Sharing { get; set; }

    /// <summary>False for a template someone shared with us: it can be applied, but not edited.</summary>
    public bool CanEdit => Sharing?.CanEditTemplate ?? true;

    /// <summary>Group placement belongs to the sharer's own collection, not the recipient's.</summary>
    public bool ShowsGroup => Groups.Count > 0 && Sharing?.IsRecipient != true;

    /// <summary>Why the fields are disabled, or null when they are not.</summary>
    public string? ReadOnlyNotice => CanEdit ? null : TemplateSharingModel.ReadOnlyNotice;

    /// <summary>Why the last save or share failed, or null. Nothing has been lost when set.</summary>
    public string? SaveError
    {
        get => _saveError;
        private set => SetField(ref _saveError, value);
    }

    /// <summary>
    /// Writes the template as the person sees it, so it can then be shared. Unlike SaveAsync
    /// this does not close the sheet.
    /// </summary>
    public async Task<Template?> SaveForSharingAsync(IEnumerable<Template>? existingTemplates = null)
    {
        if (!CanSave) return null;
        // Writes when the server has never held this template, or when the fields differ from what
        // was last written. Otherwise an unchanged, already-saved template is shared as it stands,
        // with no second write.
        if (!IsWritten || IsDirty) await WriteAsync(Draft(), existingTemplates).ConfigureAwait(true);
        // A fresh Draft is returned after writing, so SortOrder carries the end-of-group position
        // that WriteAsync set on its own copy.
        return Draft();
    }

    /// <summary>
    /// Whether the server is already holding this exact template. A template that was never written
    /// must be written before it can be shared, whether or not anything was edited.
    /// </summary>
    public bool IsWritten => _existing != null || _created;

    /// <summary>Whether there is anything that has not been saved yet.</summary>
    public bool IsDirty => !string.Equals(Fingerprint(), _initialFingerprint, StringComparison.Ordinal);

    /// <summary>The template as the fields currently stand, for sharing it before it has been saved.</summary>
    public Template Draft()
    {
        // Blank items are dropped before numbering, so SortOrder stays contiguous. For example,
        // titles "a", " ", "b" become "a"=0 and "b"=1.
        var items = Items.Where(i => !string.IsNullOrWhiteSpace(i.Title))
            .Select((i, index) => new TemplateItem { Id = i.Id, Title = i.Title.Trim(), SortOrder = index })
            .ToList();
        return new Template
        {
            Id = _id,
            Name = _name.Trim(),
            Icon = _icon,
            GroupId = _groupId,
            Items = items,
            SortOrder = _existing?.SortOrder ?? _createdSortOrder,
            ProjectId = _leftItsProject ? null : _existing?.ProjectId,
            SharedTemplateId = _existing?.SharedTemplateId,
            OwnerId = _existing?.OwnerId,
            OwnerName = _existing?.OwnerName,
            CreatedAt = _existing?.CreatedAt ?? default,
        };
    }

    /// <summary>
    /// Saves what was entered. Returns false, with nothing lost, if the server refused: the sheet
    /// stays open and <see cref="SaveError"/> says why, rather than closing as though it had worked.
    /// </summary>
    public async Task<bool> SaveAsync(IEnumerable<Template>? existingTemplates = null)
    {
        // A read-only recipient can't save, and nothing is written in that case.
        if (!CanSave || !CanEdit) return false;
        // The previous error is cleared, so a retry that succeeds doesn't leave an old message
        // showing.
        SaveError = null;

        // The template is shared as it will read, not as it reads on disk: the server copies what
        // it is given rather than rereading this device, so anything held back here never arrives.
        var draft = Draft();

        // Save locally first, so the template is complete however it then goes to other people. A
        // recipient edits the sharer's copy, which their own snapshot does not hold.
        if (Sharing?.IsRecipient != true) await WriteAsync(draft, existingTemplates).ConfigureAwait(true);

        if (Sharing is { } sharing)
        {
            var error = await sharing.SaveForEveryoneAsync(draft).ConfigureAwait(true);
            if (error is not null)
            {
                // The local write has already happened at this point. Only the copy for other
                // people failed, and the sheet stays open so the save can be retried.
                SaveError = error;
                return false;
            }
        }

        Closed?.Invoke();
        return true;
    }

    /// <summary>
    /// Writes the template locally: creates it the first time, updates it afterwards.
    /// </summary>
    private async Task WriteAsync(Template draft, IEnumerable<Template>? existingTemplates)
    {
        if (!IsWritten)
        {
            // A new template goes at the end of its group, not over the top of it. Held at first
            // write and not again, so leaving the sheet open still leaves it where it was put.
            var ids = Groups.Select(g => g.Id).ToList();
            // With no existing templates passed in, the position is taken from an empty sequence,
            // whatever EndOf gives for that.
            draft.SortOrder = ProjectArrangement.EndOf(
                (existingTemplates ?? []).Where(t => TemplateArrangement.ListedGroupId(t, ids) == _groupId)
                .Select(t => t.SortOrder));
            await _service.CreateAsync(draft).ConfigureAwait(true);
            // Marking the template as created switches later writes to UpdateAsync. If CreateAsync
            // throws, this flag stays false and the next attempt creates again with the same Id.
            _created = true;
            _createdSortOrder = draft.SortOrder;
        }
        else await _service.UpdateAsync(draft).ConfigureAwait(true);

        // The baseline moves up to what was just written, so IsDirty turns false and a later
        // SaveForSharingAsync skips the write.
        _initialFingerprint = Fingerprint();
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Records that the template now carries someone else's name rather than its project's.</summary>
    internal void NoteShared() => _leftItsProject = true;

    public async Task DeleteAsync()
    {
        // A template that was never opened from storage has nothing to delete, even if this sheet
        // created it.
        if (_existing is null) return;
        await _service.DeleteAsync(_existing).ConfigureAwait(true);
        Closed?.Invoke();
    }

    public void Cancel() => Closed?.Invoke();

    private void SyncIcons()
    {
        foreach (var icon in Icons)
            icon.IsSelected = string.Equals(icon.Symbol, _icon, StringComparison.Ordinal);
    }

    /// <summary>
    /// The separators are control characters (unit and record separators), so a name or title with
    /// ordinary punctuation can't make two different states produce the same string. The name is
    /// trimmed, so whitespace-only edits to it don't count as changes.
    /// </summary>
    private string Fingerprint() => string.Join("\u001f", [
        _name.Trim(), _icon, _groupId ?? "",
        string.Join("\u001e", Items.Select(i => $"{i.Id}|{i.Title}")),
    ]);
}

/// <summary>
/// How a template is shared, and the controls for doing so.
/// </summary>
public sealed class TemplateSharingModel : ViewModelBase, IDisposable
{
    public const string SectionTitle = "Sharing";
    public const string PrivateTitle = "Private Template";
    public const string PrivateDetail = "Share it directly here so anyone you add can use it anywhere.";
    public const string ShareTemplate = "Share Template";
    public const string SaveAndShareTemplate = "Save & Share Template";
    public const string SharingNow = "Sharing...";
    public const string Working = "Working...";
    public const string SharedTemplateTitle = "Shared Template";
    public const string OwnerDetail = "People you add can use this template in Inbox or any project.";

    /// <summary>Shown while someone is sharing but no one else is added, or has left.</summary>
    public const string NoOneElse = "No one else has access yet.";
    public const string RecipientDetail = "You can apply this template to Inbox or any project.";
    public static string SharedWith(int count) => $"Shared with {count}";
    public const string ReadOnlyNotice = "This shared template is read-only. You can still apply it anywhere.";
    public const string AddUser = "Add User";
    public const string StopSharing = "Stop Sharing";
    public static readonly ConfirmRequest StopSharingConfirm = new("Stop Sharing Template",
        "This template will go back to being private. Everyone else will lose access.",
        StopSharing, true);
    public const string RemoveUser = "Remove User";
    public static ConfirmRequest RemoveUserConfirm(string name)
        => new(RemoveUser, $"{name} will lose access to this template.", "Remove", true);
    public const string PermissionLevel = "Permission Level";
    public const string Friends = "Friends";
    public const string FullAccess = "Full Access";
    public const string FullAccessDetail = "Can edit template items";
    public const string ReadOnly = "Read Only";
    public const string ReadOnlyDetail = "Can apply template only";
    public const string NoFriendsYet = "No friends yet";
    public const string EveryoneAdded = "Everyone is already added";
    public const string Unavailable = "Sharing isn't available right now. Please make sure you're signed in.";
    private const string ShareFailed = "Failed to share template.";
    private const string AddFailed = "Failed to add person";
    private const string RemoveFailed = "Failed to remove person.";
    private const string StopFailed = "Failed to stop sharing template.";
    private const string Offline = "You're offline. This needs a connection. Nothing has changed.";
    private const string LogArea = "collab";

    private readonly PrivabexDataService _data;
    private readonly TemplateEditorModel? _editor;
    private Template? _template;
    /// <summary>
    /// Cleared in Rebuild as soon as the snapshot holds an entry for this template, after which
    /// that entry is the source of truth.
    /// </summary>
    private string? _sharedId;          // set the instant sharing succeeds, so the sheet reads shared before the snapshot lands
    private bool _busy;
    private bool _sharing;   // a share is in flight: the sheet is stamped "Sharing..." while it runs
    private bool _pickerOpen;
    private string? _statusMessage;

    public TemplateSharingModel(PrivabexDataService data, Template? template, TemplateEditorModel? editor = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _template = template;
        _editor = editor;
        Members = new ObservableCollection<TemplateMemberRow>();
        AddableFriends = new ObservableCollection<Friend>();
        _data.SnapshotUpdated += OnDataChanged;
        _data.TemplateSharingChanged += OnDataChanged;
        Rebuild();

        // Asked again each time the sheet is opened, so a server that has since been
        // deployed is noticed rather than the sheet concluding "unavailable" from an
        // answer given when an old server was already running.
        _ = _data.ProbeTemplateSharingAsync();
    }

    private SharedTemplateEntry? Entry => _template is null ? null : _data.SharedTemplateFor(_template);

    /// <summary>True when someone shared this template with the signed-in person.</summary>
    public bool IsRecipient
    {
        get
        {
            // A snapshot entry where the signed-in person isn't the owner settles the question.
            // Without an entry, a template that has an owner and a shared Id counts as received
            // unless the caller is that owner.
            if (Entry is { IsOwner: false }) return true;
            if (_template?.OwnerId is { Length: > 0 } ownerId
                && !string.IsNullOrEmpty(_template.SharedTemplateId))
                return !_data.IsCallerUid(ownerId);
            return false;
        }
    }

    public bool IsShared => Entry is not null || _sharedId is not null || IsRecipient;

    /// <summary>
    /// False for a template someone shared with the signed-in user, who may apply it but not edit it. A
    /// brand-new template is always editable until it has been saved.
    /// </summary>
    public bool CanEditTemplate => !IsRecipient || (Entry?.Permissions?.CanEdit ?? false);
    /// <summary>False while the signed-in person cannot share templates.</summary>
    public bool IsAvailable => IsRecipient || (_data.SupportsTemplateSharing && _data.CanCollaborate);
    public string Title
    {
        get
        {
            if (IsRecipient) return SharedTemplateView.SharedBy(OwnerName);
            if (!IsShared) return PrivateTitle;
            return Members.Count == 0 ? SharedTemplateTitle : SharedWith(Members.Count);
        }
    }
    public string Detail
    {
        get
        {
            if (IsRecipient) return RecipientDetail;
            if (!IsShared) return PrivateDetail;
            return OwnerDetail;
        }
    }

    private string? OwnerName => Entry?.Meta.OwnerName ?? _template?.OwnerName;

    /// <summary>
    /// Only a template that has no backing template and hasn't been written by the sheet needs
    /// saving first, so only then does the label say "Save &amp; Share".
    /// </summary>
    public string? ShareLabel => IsShared ? null : _sharing ? SharingNow : _template is null && _editor?.IsWritten != true ? SaveAndShareTemplate : ShareTemplate;
    public bool ShowsShare => !IsShared;
    public bool ShowsOwnerControls => IsShared && !IsRecipient;
    public bool ShowsNoOneElse => ShowsOwnerControls && Members.Count == 0;

    public ObservableCollection<TemplateMemberRow> Members { get; }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set { if (SetField(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);
    public bool IsBusy => _busy;
    public Func<ConfirmRequest, Task<bool>>? Confirm { get; set; }

    public bool IsPickerOpen
    {
        get => _pickerOpen;
        private set => SetField(ref _pickerOpen, value);
    }

    private bool _fullAccess = true;

    /// <summary>Whether a person chosen next is to get full access. On by default, as with projects.</summary>
    public bool GrantsFullAccess
    {
        get => _fullAccess;
        set => SetField(ref _fullAccess, value);
    }

    public ObservableCollection<Friend> AddableFriends { get; }
    public string AddUserEmptyText => _data.Friends.Count == 0 ? NoFriendsYet : EveryoneAdded;

    public void OpenPicker()
    {
        if (!ShowsOwnerControls) return;
        StatusMessage = null;
        IsPickerOpen = true;
    }

    public void ClosePicker() => IsPickerOpen = false;

    /// <summary>
    /// Shares the template, saving it first (through the sheet that holds it) when it has not
    /// been made yet rather than refusing because it was still a draft.
    /// </summary>
    public async Task ShareAsync(IEnumerable<Template>? existingTemplates = null)
    {
        if (IsShared || _busy) return;
        // This is checked before RunAsync, so an unavailable account gets a message without the
        // busy state or a network call.
        if (!_data.SupportsTemplateSharing || !_data.CanCollaborate) { StatusMessage = Unavailable; return; }

        var done = await RunAsync(async () =>
        {
            // Sharing goes through the editor when there is one, so the server copies the fields
            // as they currently stand. A null result means the name is blank, and nothing is
            // shared.
            var template = _editor is null ? _template : await _editor.SaveForSharingAsync(existingTemplates).ConfigureAwait(true);
            if (template is null) return false;
            _template = template;
            _sharing = true;
            OnPropertyChanged(nameof(ShareLabel));
            var newId = await _data.ShareTemplateAsync(template.Id).ConfigureAwait(true);
            // When the server returns no new Id, the template's own Id is used. Either way,
            // IsShared turns true before the snapshot arrives.
            _sharedId = string.IsNullOrWhiteSpace(newId) ? template.Id : newId;
            _editor?.NoteShared();   // shared with others, so it stays the recipient's collection, not the project's
            _data.TrackSharing("template_shared");
            return true;
        }, ShareFailed).ConfigureAwait(true);
        // This is reset after RunAsync whether it succeeded or failed, so the label never stays on
        // "Sharing...".
        _sharing = false;

        Rebuild();
        // On success, the picker opens straight away so people can be added.
        if (done) OpenPicker();
    }

    public async Task AddAsync(Friend friend)
    {
        // Adding needs a shared Id. Before the template is shared, or after sharing stops, this
        // does nothing.
        if (friend is null || string.IsNullOrEmpty(friend.UserId) || !ShowsOwnerControls || SharedId is not { } id) return;

        // Read-only access grants only CanView, and every other permission is left at its default.
        var permissions = _fullAccess
            ? SharingPermissions.All()
            : new SharingPermissions { CanView = true };

        // Awaited rather than fire-and-forget, so a failure surfaces here instead of
        // leaving the person missing from the list with no explanation.
        await RunAsync(async () =>
        {
            await _data.AddTemplateMemberAsync(id, friend.UserId!, permissions,
                string.IsNullOrWhiteSpace(friend.DisplayName) ? null : friend.DisplayName,
                friend.Email).ConfigureAwait(true);
            return true;
        }, AddFailed).ConfigureAwait(true);
        Rebuild();
    }

    public async Task RemoveAsync(TemplateMemberRow member)
    {
        if (member is null || !ShowsOwnerControls || SharedId is not { } id) return;
        if (!await ConfirmAsync(RemoveUserConfirm(member.Name)).ConfigureAwait(true)) return;

        await RunAsync(async () =>
        {
            await _data.RemoveTemplateMemberAsync(id, member.UserId).ConfigureAwait(true);
            return true;
        }, RemoveFailed).ConfigureAwait(true);
        Rebuild();
    }

    public async Task StopSharingAsync()
    {
        if (!ShowsOwnerControls || SharedId is not { } id) return;
        if (!await ConfirmAsync(StopSharingConfirm).ConfigureAwait(true)) return;

        if (await RunAsync(async () =>
        {
            await _data.UnshareTemplateAsync(id).ConfigureAwait(true);
            _data.TrackSharing("template_sharing_stopped");
            return true;
        }, StopFailed).ConfigureAwait(true))
        {
            // The local shared markers are cleared only once the server has accepted, so a failed
            // stop leaves the template still shown as shared.
            _sharedId = null;
            if (_template is { } t) t.SharedTemplateId = null;
            IsPickerOpen = false;
        }
        Rebuild();
    }

    /// <summary>
    /// Replaces the template everyone else is using, after it has been saved locally. Returns
    /// null on success, or the message to show.
    /// </summary>
    public async Task<string?> SaveForEveryoneAsync(Template draft)
    {
        // A private template has nothing to update for anyone else, so this counts as success.
        if (!IsShared || SharedId is not { } id) return null;

        // A recipient saves the sharer's copy through the server instead. Nothing is sent for
        // someone who was only given read access.
        if (IsRecipient && !CanEditTemplate) return null;

        try
        {
            if (IsRecipient) await _data.UpdateSharedTemplateAsync(id, draft.Name, draft.Icon, draft.Items).ConfigureAwait(true);
            else await _data.SaveSharedTemplateAsOwnerAsync(id, draft.Name, draft.Icon, draft.Items).ConfigureAwait(true);
            return null;
        }
        catch (SyncException e) when (e.Status > 0 || !string.IsNullOrWhiteSpace(e.ServerError))
        {
            AppLog.Warn(LogArea, $"Shared template save failed (status={e.Status}).", e);
            return !string.IsNullOrWhiteSpace(e.ServerError) ? e.ServerError : ShareProjectViewModel.FallbackFor(e.Status);
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or TimeoutException or SyncException or System.IO.IOException)
        {
            AppLog.Warn(LogArea, "Shared template save could not reach the server.", e);
            return Offline;
        }
    }

    /// <summary>
    /// The snapshot entry is checked first, then the Id from a share that just succeeded, then the
    /// Id stored on the template. A blank stored Id counts as none.
    /// </summary>
    private string? SharedId => Entry?.Id ?? _sharedId ?? (string.IsNullOrWhiteSpace(_template?.SharedTemplateId) ? null : _template!.SharedTemplateId);

    private Task<bool> ConfirmAsync(ConfirmRequest request)
        => Confirm is null ? Task.FromResult(true) : Confirm(request);

    private async Task<bool> RunAsync(Func<Task<bool>> action, string fallback)
    {
        // Only one action runs at a time. A second one returns false without running, and it
        // leaves StatusMessage as it was.
        if (_busy) return false;
        _busy = true;
        StatusMessage = null;
        OnPropertyChanged(nameof(IsBusy));
        try
        {
            return await action().ConfigureAwait(true);
        }
        catch (SyncException e) when (e.Status > 0 || !string.IsNullOrWhiteSpace(e.ServerError))
        {
            StatusMessage = !string.IsNullOrWhiteSpace(e.ServerError) ? e.ServerError : fallback;
            AppLog.Warn(LogArea, $"Template sharing action failed (status={e.Status}).", e);
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or TimeoutException or SyncException or System.IO.IOException)
        {
            StatusMessage = Offline;
            AppLog.Warn(LogArea, "Template sharing action could not reach the server.", e);
        }
        catch (Exception e)
        {
            StatusMessage = fallback;
            AppLog.Warn(LogArea, "Template sharing action threw.", e);
        }
        finally
        {
            _busy = false;
            OnPropertyChanged(nameof(IsBusy));
        }
        return false;
    }

    /// <summary>
    /// Data events can arrive off the UI thread, so Rebuild is posted to it because Rebuild changes
    /// bound collections.
    /// </summary>
    private void OnDataChanged() => UiDispatcher.Post(Rebuild);

    private void Rebuild()
    {
        var entry = Entry;
        if (entry is not null) _sharedId = null;     // the snapshot has caught up, so it answers from here on

        Members.Clear();
        if (entry is { IsOwner: true })
        {
            // Only the owner sees a member list. It leaves out owners, the signed-in person and
            // the entry's owner Id, so none of them can be removed.
            foreach (var member in entry.Meta.Members
                .Where(m => !m.IsOwner && !_data.IsCallerUid(m.UserId) && entry.Meta.OwnerId != m.UserId))
                Members.Add(new TemplateMemberRow(member));
        }

        // Both the member-Id list and the member records are merged, so a friend who appears in
        // either one isn't offered again.
        var alreadyHere = new HashSet<string>(entry?.Meta.MemberIds ?? [], StringComparer.Ordinal);
        foreach (var member in entry?.Meta.Members ?? [])
            alreadyHere.Add(member.UserId);

        AddableFriends.Clear();
        foreach (var friend in _data.Friends)
            if (!string.IsNullOrEmpty(friend.UserId) && !alreadyHere.Contains(friend.UserId!))
                AddableFriends.Add(friend);

        // Everything here is computed, so refreshing it just means naming each one.
        foreach (var name in new[] { nameof(IsRecipient), nameof(IsShared), nameof(CanEditTemplate), nameof(IsAvailable), nameof(Title),
                     nameof(Detail), nameof(ShareLabel), nameof(ShowsShare), nameof(ShowsOwnerControls),
                     nameof(ShowsNoOneElse), nameof(AddUserEmptyText) })
            OnPropertyChanged(name);
    }

    public void Dispose()
    {
        // The handlers are removed so the data service stops holding this model and calling
        // Rebuild after the sheet has closed.
        _data.SnapshotUpdated -= OnDataChanged;
        _data.TemplateSharingChanged -= OnDataChanged;
    }
}
