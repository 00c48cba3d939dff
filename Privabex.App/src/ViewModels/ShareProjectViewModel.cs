namespace Privabex.App.ViewModels;

using System.Collections.ObjectModel;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

/// <summary>
/// Backs the "share this project with your friends" card inside the project
/// context menu. Sits on <c>PrivabexDataService</c>'s collaboration layer and
/// turns it into a small, self-explanatory state machine:
///
///   private                   -> a one-click "Share this project" action
///   shared + this account     -> owner management: invite, set permissions,
///                                remove, make someone else the owner, stop
///                                sharing
///   shared + someone else's   -> "Shared with you" plus a leave action
///
/// The service already exposes every mutation. What it does not expose is a
/// value that answers "does THIS account own the project", so that lives here
/// and is resolved from the shared project's owner plus the local project's
/// own fields. A project that is not shared at all counts as this account's own.
///
/// The window hosts this in a panel, but nothing in here knows about windows;
/// it only talks to <c>PrivabexDataService</c> and is driven by bindings, so it
/// stays testable.
///
/// Project-sharing state (owner/member rows, permissions, the owner transfer)
/// is updated when a snapshot arrives, never by whatever the operation returns
/// inline.
/// </summary>
public sealed class ShareProjectViewModel : ViewModelBase, IDisposable
{
    private readonly PrivabexDataService _data;
    private readonly string _projectId;
    private readonly bool _isInbox;

    private bool _busy;
    private string? _statusMessage;
    private bool _isShared;
    private bool _amOwner;
    private bool _isFriendshipInbox;
    private string _projectName;

    /// <summary>
    /// The single dialog-confirm seam. The view wires this to a real message
    /// box; when it is left unwired every confirmation passes.
    /// </summary>
    public Func<ConfirmRequest, Task<bool>>? Confirm { get; set; }

    /// <summary>Raised after leaving the project, so the view can close the panel.</summary>
    public event Action? CloseRequested;

    /// <summary>For a real project: sharing that project. For the Inbox: sharing the personal Inbox.</summary>
    public ShareProjectViewModel(PrivabexDataService data, Project project)
        : this(data, (project ?? throw new ArgumentNullException(nameof(project))).Id, project.Name, project.IsPersonalInbox)
    {
    }

    /// <summary>
    /// The personal Inbox as a shareable "project". Returns null when this
    /// computer has no Inbox yet, so the caller can leave the row off the menu
    /// rather than showing a dead control.
    /// </summary>
    public static ShareProjectViewModel? ForInbox(PrivabexDataService data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return data.OwnInboxProjectId is { } ownInbox
            ? new ShareProjectViewModel(data, ownInbox, "Inbox", isInbox: true)
            : null;
    }

    private ShareProjectViewModel(PrivabexDataService data, string projectId, string projectName, bool isInbox)
    {
        // Only the public constructor and ForInbox reach this constructor, so a null project is
        // already rejected; for the Inbox row the display name is always "Inbox", whatever name
        // was passed in.
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _projectId = projectId;
        _projectName = isInbox ? "Inbox" : projectName;
        _isInbox = isInbox;

        Members = [];
        AddableFriends = [];

        // Every command is also gated on _busy, so only one server action runs at a time; RunAsync
        // drops a second call that arrives while one is still in flight.
        ShareNowCommand = new RelayCommand(_ => RunAsync(ShareNowAsync, "You're offline. This needs a connection. Nothing has changed."), () => !_busy && ShowShareAction);
        AddMemberCommand = new RelayCommand(p => RunAsync(() => AddMemberAsync(p as Friend), "You're offline. This needs a connection. Nothing has changed."), () => !_busy && CanInvite);
        RemoveMemberCommand = new RelayCommand(p => RunAsync(() => RemoveMemberAsync(p as ShareMemberRow), "You're offline. This needs a connection. Nothing has changed."), () => !_busy && CanInvite);
        MakeOwnerCommand = new RelayCommand(p => RunAsync(() => MakeOwnerAsync(p as ShareMemberRow), "You're offline. This needs a connection. Nothing has changed."), () => !_busy && CanInvite);
        StopSharingCommand = new RelayCommand(_ => RunAsync(StopSharingAsync, "You're offline. Stop sharing needs a connection so nothing gets lost. Nothing has changed."), () => !_busy && ShowStopSharing);
        LeaveCommand = new RelayCommand(_ => RunAsync(LeaveAsync, "You're offline. This needs a connection. Nothing has changed."), () => !_busy && ShowLeave);

        // Re-evaluate on every snapshot and whenever the collaboration
        // capabilities change.
        _data.SnapshotUpdated += OnSnapshotUpdated;
        // Capability changes go through the same handler as snapshots, because ShowShareAction and
        // ShowStopSharing depend on SupportsSharedSettings and have to be re-raised when it
        // changes.
        _data.CapabilitiesChanged += OnSnapshotUpdated;
        // Builds the initial state synchronously, so the bindings have values before the first
        // snapshot event arrives.
        RebuildFromSnapshot();

        // Whether the Inbox can be shared depends on the capabilities, so
        // probe them once for the Inbox row.
        if (_isInbox)
            _ = _data.ProbeCapabilitiesAsync();
    }

    // ---- identity ----

    /// <summary>The project's name as shown in the context menu, or "Inbox" for the Inbox row.</summary>
    public string ProjectName => _projectName;

    /// <summary>True for the "Inbox" sharing row, so the copy can say "Inbox" instead of "this project".</summary>
    public bool IsInbox => _isInbox;

    /// <summary>True when this Inbox is a Shared Inbox that belongs to a friendship.</summary>
    public bool IsFriendshipInbox
    {
        get => _isFriendshipInbox;
        private set => SetField(ref _isFriendshipInbox, value);
    }

    // ---- state ----

    /// <summary>The member rows, with the owner first.</summary>
    public ObservableCollection<ShareMemberRow> Members { get; }

    /// <summary>Friends that could still be added, re-filtered on every snapshot.</summary>
    public ObservableCollection<Friend> AddableFriends { get; }

    /// <summary>Shares this project (or, for the Inbox, shares the Inbox).</summary>
    public RelayCommand ShareNowCommand { get; }

    /// <summary>Adds the named friend as a member.</summary>
    public RelayCommand AddMemberCommand { get; }

    /// <summary>Removes the named member.</summary>
    public RelayCommand RemoveMemberCommand { get; }

    /// <summary>Hands ownership to the named member.</summary>
    public RelayCommand MakeOwnerCommand { get; }

    /// <summary>Takes the whole project back to private (owner only).</summary>
    public RelayCommand StopSharingCommand { get; }

    /// <summary>Leaves someone else's shared project (member only).</summary>
    public RelayCommand LeaveCommand { get; }

    /// <summary>The context menu row only appears for someone who can actually collaborate.</summary>
    public bool CanShare => _data.CanCollaborate;

    /// <summary>True while the project is shared.</summary>
    public bool IsShared
    {
        get => _isShared;
        private set
        {
            if (_isShared == value) return;
            _isShared = value;
            OnPropertyChanged();
            RaiseStateChanged();
        }
    }

    /// <summary>The plain "share it" path, for a project that is still private.</summary>
    public bool ShowShareAction => CanShare && !IsShared && (!_isInbox || _data.SupportsSharedSettings);

    /// <summary>Button caption: "Share Project" or "Share Inbox".</summary>
    public string ShareActionLabel => _isInbox ? "Share Inbox" : "Share Project";

    /// <summary>True when this account owns the project.</summary>
    public bool AmOwner
    {
        get => _amOwner;
        private set
        {
            if (_amOwner == value) return;
            _amOwner = value;
            OnPropertyChanged();
            RaiseStateChanged();
        }
    }

    /// <summary>The owner's management surface (invite, permissions, remove, transfer, stop sharing).</summary>
    public bool CanInvite => IsShared && AmOwner && !IsFriendshipInbox;

    /// <summary>Owner only, and a Shared Inbox needs shared-settings support first.</summary>
    public bool ShowStopSharing => CanInvite && (!_isInbox || _data.SupportsSharedSettings);

    /// <summary>The "Leave" action, for a member of someone else's project (never for a friendship Inbox).</summary>
    public bool ShowLeave => IsShared && !AmOwner && !IsFriendshipInbox;

    /// <summary>The muted "Shared with you" line for someone else's project.</summary>
    public bool ShowSharedWithYou => IsShared && !AmOwner;

    /// <summary>True when the member list has rows to show.</summary>
    public bool HasMembers => Members.Count > 0;

    /// <summary>True when the owner can still invite at least one friend.</summary>
    public bool HasAddableFriends => AddableFriends.Count > 0;

    /// <summary>
    /// Empty-state copy for the "Invite another user" list: either there are
    /// no friends yet, or every friend is already a member.
    /// </summary>
    public string AddUserEmptyText => _data.Friends.Count == 0
        ? "No friends yet"
        : "All friends are already members";

    /// <summary>The card's status line: a success note or the reason something did not go through.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    /// <summary>True while <see cref="StatusMessage"/> has something to show.</summary>
    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    /// <summary>True while an operation is in flight.</summary>
    public bool IsBusy => _busy;

    /// <summary>Inverse of <see cref="IsBusy"/>, for bindings that cannot negate.</summary>
    public bool NotBusy => !_busy;

    /// <summary>The empty-state sentence, which changes as the project moves through its lifecycle.</summary>
    public string GuidanceText
    {
        get
        {
            if (!CanShare)
                return "Sharing isn't available right now. Please make sure you're signed in.";

            // The friendship inbox gets its own sentence whether or not this
            // account happens to own it.
            if (IsFriendshipInbox)
                return "This Shared Inbox belongs to your friendship. It stays for as long as you are friends.";

            if (IsShared)
            {
                return AmOwner
                    ? "Tap checkboxes to change member permissions."
                    : "This project is shared with you.";
            }

            if (!_isInbox)
                return "Share this project to start collaborating, then add your friends.";

            return ShowShareAction
                ? "Share your Inbox to add tasks together, then add your friends."
                : "Sharing your Inbox isn't available on this computer yet.";
        }
    }

    // ---- refresh ----

    private void RebuildFromSnapshot()
    {
        // The snapshot can key the project either by its own id or by the SharedProjectId stored
        // on the local project, so both ids are matched ordinally.
        var reference = _data.Projects.FirstOrDefault(p => string.Equals(p.Id, _projectId, StringComparison.Ordinal)
                                                            || string.Equals(p.SharedProjectId, _projectId, StringComparison.Ordinal));
        var sharedId = reference?.SharedProjectId;
        var shared = _data.SharedProjects.FirstOrDefault(s => string.Equals(s.Id, _projectId, StringComparison.Ordinal)
                                                              || (!string.IsNullOrEmpty(sharedId) && string.Equals(s.Id, sharedId, StringComparison.Ordinal)));

        // The local project's IsShared flag counts as shared even before the shared-project record
        // shows up in the snapshot.
        IsShared = shared is not null || (reference is { IsShared: true });
        IsFriendshipInbox = shared?.IsSharedInbox == true || reference?.IsSharedInbox == true;
        // AmOwner has to be resolved after IsShared and IsFriendshipInbox, because "editable"
        // below and CanInvite read all three.
        AmOwner = ResolveAmOwner(shared, reference);

        // Rows are rebuilt from scratch on every snapshot, so toggle values that were not saved
        // are replaced by whatever the server state now says.
        Members.Clear();
        if (shared is not null)
        {
            // This account can edit sharing when it owns the project and the
            // Inbox does not belong to a friendship.
            var editable = AmOwner && !IsFriendshipInbox;

            // Owner first, then the rest alphabetically by what the row shows.
            // Both sorts are stable, so the list does not reorder between
            // snapshots for members nobody has changed.
            foreach (var member in shared.Members
                         .OrderByDescending(m => m.IsOwner)
                         .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                Members.Add(new ShareMemberRow(member, editable, ApplyPermissions, RemoveRow, MakeOwnerRow));
            }
        }

        // Do not offer people who are already in: go by the shared-project
        // roster plus any memberIds in its metadata.
        var covered = new HashSet<string>(shared?.Members.Select(m => m.UserId) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        foreach (var id in MetaMemberIds(shared))
            covered.Add(id);

        AddableFriends.Clear();
        foreach (var friend in _data.Friends)
        {
            // Friends that have no UserId are skipped, because AddMemberAsync could not add them
            // anyway.
            if (!string.IsNullOrEmpty(friend.UserId) && !covered.Contains(friend.UserId))
                AddableFriends.Add(friend);
        }

        OnPropertyChanged(nameof(HasMembers));
        OnPropertyChanged(nameof(HasAddableFriends));
        OnPropertyChanged(nameof(AddUserEmptyText));
        RaiseStateChanged();
    }

    /// <summary>
    /// Resolves whether this account owns the project by comparing the
    /// shared project's owner uid with the caller, falling back to the local
    /// project's own fields. A project that is not shared at all is this
    /// account's own.
    /// </summary>
    private bool ResolveAmOwner(SharedProject? shared, Project? reference)
    {
        if (shared is not null)
        {
            // A non-empty owner uid on the shared project always decides; the local fields below
            // are only used when that uid is missing or empty.
            var ownerUid = OwnerUidOf(shared);
            if (!string.IsNullOrEmpty(ownerUid))
                return _data.IsCallerUid(ownerUid);
        }

        // This covers a project that is marked shared locally but has no shared-project record
        // yet.
        if (reference is { IsShared: true })
            // An explicit AmOwner flag or a stored owner uid that names the
            // caller is enough without waiting for the next shared-project read.
            return reference.AmOwner == true || _data.IsCallerUid(reference.OwnerId);

        // No shared project at all: the project is this account's own.
        return shared is null;
    }

    /// <summary>
    /// The uid of the account that owns a shared project.
    /// </summary>
    public static string OwnerUidOf(SharedProject? shared)
        => SharedProjectOwner.UidOf(shared);

    private static IEnumerable<string> MetaMemberIds(SharedProject? shared)
    {
        // memberIds is read defensively: a missing key, a value that is not an array, non-string
        // items and empty strings are all ignored.
        if (shared?.Meta is not null
            && shared.Meta.TryGetValue("memberIds", out var el)
            && el.ValueKind is System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                if (item.ValueKind is System.Text.Json.JsonValueKind.String
                    && item.GetString() is { Length: > 0 } id)
                    yield return id;
            }
        }
    }

    // ---- actions ----

    private async Task ShareNowAsync()
    {
        // Make sure this account's display name is in place before sharing;
        // stop quietly if it cannot be ensured.
        if (!await _data.DisplayNames.EnsureAsync().ConfigureAwait(true))
            return;

        // Whatever the Share call returns is ignored here; IsShared and the member rows only
        // change once the next snapshot has been rebuilt.
        if (_isInbox)
            await _data.ShareInboxAsync().ConfigureAwait(true);
        else
            await _data.ShareProjectAsync(_projectId, ProjectName).ConfigureAwait(true);

        _data.TrackSharing("project_shared", new Dictionary<string, object?> { ["kind"] = Kind });
        StatusMessage = _isInbox ? "Inbox shared. Add a user below." : "Project shared. Add a user below.";
    }

    private string Kind => _isInbox ? "inbox" : "project";

    private async Task AddMemberAsync(Friend? friend)
    {
        if (friend is null || string.IsNullOrEmpty(friend.UserId))
            return;

        await _data.AddMemberAsync(
            _projectId,
            friend.UserId,
            string.IsNullOrWhiteSpace(friend.DisplayName) ? null : friend.DisplayName,
            friend.Email,
            SharingPermissions.All()).ConfigureAwait(true);

        _data.TrackSharing("member_added");
        StatusMessage = $"Added {DisplayLabel(friend)}.";
    }

    private async Task RemoveMemberAsync(ShareMemberRow? row)
    {
        if (row is null || string.IsNullOrEmpty(row.UserId) || row.IsOwner)
            return;

        // Removing the last non-owner member is the same thing as stopping
        // sharing, and the dialog has to say so.
        var isLast = Members.Count(m => !m.IsOwner) <= 1;

        if (!await ConfirmAsync(SharingCopy.RemoveMember(isLast)).ConfigureAwait(true))
            return;

        await _data.RemoveMemberAsync(_projectId, row.UserId).ConfigureAwait(true);
        _data.TrackSharing("member_removed", new Dictionary<string, object?> { ["last_member"] = isLast });
        StatusMessage = $"Removed {row.DisplayName}.";

        // With the last member gone, stop sharing here rather than leaving an
        // owner-only surface with nothing left to do.
        if (isLast && (!_isInbox || _data.SupportsSharedSettings))
        {
            // Runs only after the member removal has succeeded; if it throws, RunAsync reports
            // that error, but the member is already gone.
            await _data.StopSharingAsync(_projectId).ConfigureAwait(true);
            _data.TrackSharing("sharing_stopped", new Dictionary<string, object?> { ["kind"] = Kind, ["automatic"] = true });
            StatusMessage = _isInbox ? "Your Inbox is personal again." : "This project is personal again.";
        }
    }

    private async Task MakeOwnerAsync(ShareMemberRow? row)
    {
        if (row is null || string.IsNullOrEmpty(row.UserId) || row.IsOwner)
            return;

        if (!await ConfirmAsync(SharingCopy.MakeOwnerConfirm(row.DisplayName)).ConfigureAwait(true))
            return;

        await _data.TransferOwnershipAsync(_projectId, row.UserId).ConfigureAwait(true);
        _data.TrackSharing("ownership_transferred");
        StatusMessage = $"{row.DisplayName} is now the owner.";
    }
    private async Task StopSharingAsync()
    {
        if (!await ConfirmAsync(SharingCopy.StopSharingConfirm(ProjectName, _isInbox)).ConfigureAwait(true))
            return;

        await _data.StopSharingAsync(_projectId).ConfigureAwait(true);
        _data.TrackSharing("sharing_stopped", new Dictionary<string, object?> { ["kind"] = Kind, ["automatic"] = false });
        StatusMessage = _isInbox ? "Your Inbox is personal again." : "This project is personal again.";
    }

    private async Task LeaveAsync()
    {
        if (!await ConfirmAsync(SharingCopy.Leave(ProjectName)).ConfigureAwait(true))
            return;

        await _data.LeaveProjectAsync(_projectId).ConfigureAwait(true);
        _data.TrackSharing("member_left");

        // Nothing left to show for this project, so close the panel rather
        // than leaving an empty card behind.
        try { CloseRequested?.Invoke(); }
        catch { /* best effort: do not let a close failure mask the action */ }
    }

    /// <summary>
    /// When Confirm is not wired, every confirmation passes, so tests run straight through without
    /// any dialog.
    /// </summary>
    private Task<bool> ConfirmAsync(ConfirmRequest request)
        => Confirm is { } c ? c(request) : Task.FromResult(true);

    // ---- row callbacks ----

    private void ApplyPermissions(ShareMemberRow row)
    {
        // Row toggles can fire during a rebuild or after this account is no longer the owner, so
        // ownership is checked again here and not only when the row is built.
        if (!CanInvite || row.IsOwner) return;

        // Goes through RunAsync, so a toggle change made while another action is busy is silently
        // dropped and never sent.
        RunAsync(async () =>
        {
            var permissions = row.ToPermissions();
            await _data.SetMemberPermissionsAsync(_projectId, row.UserId, permissions).ConfigureAwait(true);
            _data.TrackSharing("member_permissions_changed", new Dictionary<string, object?> { ["preset"] = ActivityEvents.PermissionPreset(permissions) });
            StatusMessage = $"Updated {row.DisplayName}'s access.";
        }, "You're offline. This needs a connection. Nothing has changed.");
    }

    private void RemoveRow(ShareMemberRow row) => RemoveMemberCommand.Execute(row);

    private void MakeOwnerRow(ShareMemberRow row) => MakeOwnerCommand.Execute(row);

    private static string DisplayLabel(Friend f)
    {
        if (!string.IsNullOrWhiteSpace(f.DisplayName)) return f.DisplayName;
        return string.IsNullOrWhiteSpace(f.Email) ? "your friend" : f.Email;
    }

    // ---- plumbing ----

    /// <summary>
    /// Runs a server-backed action with the busy flag set and any failure
    /// turned back into copy the card can show, instead of letting an exception
    /// disappear into the void.
    /// </summary>
    private async void RunAsync(Func<Task> action, string offlineMessage = "You're offline. This needs a connection. Nothing has changed.")
    {
        if (_busy) return;
        _busy = true;
        // Clears any earlier message first, so a stale error never sits next to the result of a
        // new attempt.
        StatusMessage = null;
        RaiseCommandStates();
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (SyncException ex) when (ex.Status > 0 || !string.IsNullOrWhiteSpace(ex.ServerError))
        {
            StatusMessage = !string.IsNullOrWhiteSpace(ex.ServerError) ? ex.ServerError : FallbackFor(ex.Status);
            AppLog.Warn("collab", $"Share action failed (status={ex.Status}).", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException or SyncException or IOException)
        {
            StatusMessage = offlineMessage;
            AppLog.Warn("collab", "Share action could not reach the server.", ex);
        }
        catch (Exception ex)
        {
            StatusMessage = "Something went wrong. Please try again.";
            AppLog.Warn("collab", "Share action threw.", ex);
        }
        finally
        {
            // The finally block always runs, so the busy flag is released even after a failure and
            // the commands become usable again.
            _busy = false;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Status codes not listed here, including 0 and 5xx, fall back to the generic retry text.
    /// </summary>
    internal static string FallbackFor(int status)
        => status switch
        {
            402 => "This needs an active plan.",
            403 => "Please verify your email, then try again.",
            404 => "We couldn't find that project or member.",
            409 => "That's already done.",
            429 => "Too many requests. Please wait a moment.",
            _ => "Something went wrong. Please try again.",
        };

    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(NotBusy));
        ShareNowCommand.RaiseCanExecuteChanged();
        AddMemberCommand.RaiseCanExecuteChanged();
        RemoveMemberCommand.RaiseCanExecuteChanged();
        MakeOwnerCommand.RaiseCanExecuteChanged();
        StopSharingCommand.RaiseCanExecuteChanged();
        LeaveCommand.RaiseCanExecuteChanged();
    }

    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(CanInvite));
        OnPropertyChanged(nameof(ShowShareAction));
        OnPropertyChanged(nameof(ShowStopSharing));
        OnPropertyChanged(nameof(ShowLeave));
        OnPropertyChanged(nameof(ShowSharedWithYou));
        OnPropertyChanged(nameof(GuidanceText));
        RaiseCommandStates();
    }

    /// <summary>
    /// Snapshot events can be raised off the UI thread, so the rebuild is posted to the dispatcher
    /// before it touches the ObservableCollections.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(RebuildFromSnapshot);

    /// <summary>Detaches the service subscription; the panel is disposed when it closes.</summary>
    public void Dispose()
    {
        _data.SnapshotUpdated -= OnSnapshotUpdated;
        _data.CapabilitiesChanged -= OnSnapshotUpdated;
    }
}
