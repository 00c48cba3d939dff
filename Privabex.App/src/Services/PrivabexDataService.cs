using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privabex.App.Logging;
using Privabex.App.Utilities;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// The account's data on this computer: the last snapshot the sync server confirmed plus an
/// outbox of ops not yet confirmed, both kept as JSON in the account's folder under
/// <see cref="AppPaths.ConfigDir"/>. What the app shows is the confirmed snapshot with the
/// outbox applied over it, through the op engine the server uses (<see cref="DocumentStore"/>).
/// Every write comes through <see cref="MutateAsync"/>: applied at once, saved, announced by
/// <see cref="SnapshotUpdated"/>.
/// </summary>
/// <remarks>
/// Talking to the sync server (sending the outbox, fetching snapshots, sharing, friends, template
/// sharing) goes through <see cref="ServerAsync"/>, with a fresh app-data token per request. Once
/// started, the sync loop sends the outbox and fetches the snapshot after every write, every
/// <see cref="Constants.Sync.StreamPollInterval"/>, on a network change and on retry. Unreachable,
/// the status says Offline and the changes wait in the outbox; an op the server refuses is parked
/// until it is sent again or discarded. The online calls throw <see cref="SyncException"/> with
/// the server's status and text, or <see cref="HttpRequestException"/> when it can't be reached.
/// </remarks>
public sealed class PrivabexDataService
{
    private const string Tasks = "tasks";
    private const string SharedTasks = "sharedTasks";
    private const string PersonalNotes = "notes";
    private const string SharedNotes = "sharedNotes";
    private const string SharedActivity = "sharedActivity";
    private const string SettingsCollection = "userSettings";
    private const string SettingsDocId = "settings";

    /// <summary>Points the sync server at another host (this machine's stand-in); unset, the app's own host.</summary>
    public const string SyncUrlEnvVar = "PRIVABEX_SYNC_URL";

    /// <summary>How long a write waits for its send before it returns; the send goes on after.</summary>
    private static readonly TimeSpan SendWait = TimeSpan.FromSeconds(5);

    /// <summary>One unsent op, with the id the server dedupes a resend by; parked = the server
    /// refused it, for the reason it gave.</summary>
    private sealed record OutboxEntry(string OpId, SyncOp Op, bool Parked, string? Reason = null);

    /// <summary>The saved form of the confirmed side.</summary>
    private sealed class SavedState
    {
        public bool HasEverSynced { get; set; }
        public JsonObject? Store { get; set; }
    }

    private readonly object _gate = new();
    private readonly string _accountId;
    private readonly string _folder;
    private readonly Func<CancellationToken, Task<string?>> _dataToken;
    private readonly HttpClient _http;
    private readonly ISystemNetwork _network = new SystemNetworkSource();
    /// <summary>One sync pass at a time: send the outbox, then fetch the snapshot.</summary>
    private readonly SemaphoreSlim _pass = new(1, 1);

    private DocumentStore _confirmed = new();
    private List<OutboxEntry> _outbox = new();
    private DocumentStore _visible = new();
    private View? _view;
    private bool _hasEverSynced;
    private bool _hasSavedContent;
    private SyncConnection _connection = SyncConnection.Unknown;
    private NotSyncingReason _reason;
    private string? _cursor;
    /// <summary>Set while the service syncs (between start and stop).</summary>
    private CancellationTokenSource? _running;
    private bool _collaboration, _sharedSettings, _templateSharing;

    /// <param name="configDir">The app's data folder, <see cref="AppPaths.ConfigDir"/>.</param>
    /// <param name="accountId">The signed-in account; its data lives in its own folder there.</param>
    /// <param name="dataToken">A fresh app-data token for the server, asked per request.</param>
    public PrivabexDataService(string configDir, string accountId, string? accountEmail,
        Func<CancellationToken, Task<string?>> dataToken)
    {
        _accountId = accountId ?? throw new ArgumentNullException(nameof(accountId));
        AccountEmail = accountEmail;
        _dataToken = dataToken ?? throw new ArgumentNullException(nameof(dataToken));
        _folder = Path.Combine(configDir, "data", accountId);
        _http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable(SyncUrlEnvVar) is { Length: > 0 } url
                ? url : Constants.Sync.SyncBaseUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
        DisplayNames = new DisplayNameGate(this);
        Load();
    }

    // ---- events ----

    /// <summary>Anything the app shows changed: a local write or (later) a server snapshot.</summary>
    public event Action? SnapshotUpdated;
    public event Action<SyncStatus>? SyncStatusChanged;
    public event Action? CapabilitiesChanged;
    public event Action? FriendRequestsChanged;
    public event Action? TemplateSharingChanged;

    // Raised when the server refuses an op of the outbox.
    public event Action<IncompleteMove>? MoveNotCompleted;
    public event Action<RefusedWriteMessage.Refusal>? SharedWriteRefused;
    public event Action<IReadOnlyList<SyncOp>>? ChangesRefused;

    public Action<string, IDictionary<string, object?>?>? AnalyticsSink { get; set; }

    public void TrackSharing(string name, Dictionary<string, object?>? properties = null)
        => AnalyticsSink?.Invoke(name, properties);

    // ---- lifecycle ----

    /// <summary>Shows the local copy, asks the server what it offers and starts the sync loop.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        SnapshotUpdated?.Invoke();
        var running = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _running, running, null) is not null) return;
        _network.Changed += OnNetworkChanged;
        await ProbeCapabilitiesAsync(ct).ConfigureAwait(false);
        _ = SyncLoopAsync(running.Token);
    }

    /// <summary>Stops syncing; the local copy stays for the next sign-in.</summary>
    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _running, null) is { } running)
        {
            _network.Changed -= OnNetworkChanged;
            running.Cancel();
            // A pass still running ends before the local copy is saved (or deleted).
            await _pass.WaitAsync().ConfigureAwait(false);
            _pass.Release();
        }
        lock (_gate) Save();
        SetConnection(SyncConnection.SignedOut);
    }

    /// <summary>Stops and removes this account's local copy.</summary>
    public async Task StopAndDeleteLocalCopyAsync()
    {
        await StopAsync().ConfigureAwait(false);
        lock (_gate)
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
            _confirmed = new();
            _outbox = new();
            Rebuild();
        }
        SnapshotUpdated?.Invoke();
    }

    // ---- identity ----

    /// <summary>The caller's id as the sync server knows it; known once a session is seated.</summary>
    public string? DataUid { get; private set; }

    public string? CallerUid => DataUid ?? _accountId;

    public IReadOnlyCollection<string> CallerUids
        => new[] { DataUid, _accountId }.OfType<string>().Where(id => id.Length > 0).Distinct().ToList();

    public bool IsCallerUid(string? uid) => !string.IsNullOrEmpty(uid) && CallerUids.Contains(uid);

    public string? AccountEmail { get; }

    /// <summary>True while the service runs for an account, online or not.</summary>
    public bool IsConfigured => true;

    public DisplayNameGate DisplayNames { get; }

    /// <summary>The one undo stack of this account's session.</summary>
    public UndoService Undo { get; } = new();

    public Task<string?> TakeDataTokenAsync(CancellationToken ct = default) => _dataToken(ct);

    /// <summary>Seats this computer's session with the server; false while it can't be reached.</summary>
    public async Task<bool> RefreshEntitlementSessionAsync(CancellationToken ct = default)
    {
        var session = await TryServerAsync(HttpMethod.Get, "v1/session", null, ct).ConfigureAwait(false);
        if (session is not { } s) return false;
        var could = CanCollaborate;
        DataUid = s.TryGetProperty("uid", out var uid) ? uid.GetString() : DataUid;
        if (could != CanCollaborate) CapabilitiesChanged?.Invoke();
        await SyncNowAsync().ConfigureAwait(false);
        return true;
    }

    // ---- reads: tasks ----

    public IReadOnlyList<TLTask> VisibleTasks => V.VisibleTasks;

    public IReadOnlyList<TLTask> AllTasksIncludingShared => V.VisibleTasks;

    public IReadOnlyList<TLTask> DeletedTasks => V.DeletedTasks;

    /// <summary>The live tasks of a project, wherever they are kept; null = the Inbox.</summary>
    public IReadOnlyList<TLTask> TasksForProject(string? projectId)
    {
        var tree = SharedProjectIdForProject(projectId);
        return V.OwnTasks.Where(t => !t.IsDeleted && t.ProjectId == projectId)
            .Concat(tree is null ? [] : TasksInTree(tree))
            .ToList();
    }

    /// <summary>The live tasks of one shared tree; null = the caller's own tasks.</summary>
    public IReadOnlyList<TLTask> TasksInTree(string? sharedProjectId)
        => (sharedProjectId is null ? V.OwnTasks : V.TreeTasks(sharedProjectId)).Where(t => !t.IsDeleted).ToList();

    /// <summary>The stored task (deleted or not) and the tree it lives in.</summary>
    public TaskLocation? LocateTask(string? taskId) => Locate(taskId, deleted: null);

    public TaskLocation? LocateDeletedTask(string? taskId) => Locate(taskId, deleted: true);

    private TaskLocation? Locate(string? taskId, bool? deleted)
    {
        if (taskId is null) return null;
        var view = V;
        bool Match(TLTask t) => t.Id == taskId && (deleted is null || t.IsDeleted == deleted);
        if (view.OwnTasks.FirstOrDefault(Match) is { } own) return new(own, null);
        foreach (var tree in view.Trees)
            if (view.TreeTasks(tree).FirstOrDefault(Match) is { } shared) return new(shared, tree);
        return null;
    }

    public string? DeletedTaskSharedProjectName(string taskId)
        => LocateDeletedTask(taskId)?.SharedProjectId is { } tree ? SharedTreeName(tree) : null;

    /// <summary>A copy of the stored task document, unknown fields included.</summary>
    public JsonObject? StoredTaskDocument(string taskId, string? sharedProjectId)
        => Document(sharedProjectId is null ? Tasks : SharedTasks, taskId, sharedProjectId);

    /// <summary>Tasks with changes not yet confirmed by the server.</summary>
    public IReadOnlySet<string> WaitingToSyncTaskIds
    {
        get
        {
            lock (_gate)
                return _outbox.SelectMany(e => Chain(e.Op))
                    .Where(op => op.Collection is Tasks or SharedTasks)
                    .Select(op => op.DocId).ToHashSet();
        }
    }

    // ---- reads: projects ----

    public IReadOnlyList<Project> Projects => V.Projects.Where(p => !p.IsDeleted).ToList();

    public IReadOnlyList<Project> DeletedProjects => V.Projects.Where(p => p.IsDeleted).ToList();

    public IReadOnlyList<ProjectGroup> ProjectGroups => V.ProjectGroups;

    public string? ProjectName(string? projectId)
        => projectId is null ? null : V.Projects.FirstOrDefault(p => p.Id == projectId)?.Name;

    /// <summary>Where a task or note may go: the listed projects the caller may add to, and the current one.</summary>
    public IReadOnlyList<Project> DestinationProjects(string? currentProjectId = null)
        => ProjectListVisibility.ForPicker(Projects, currentProjectId)
            .Where(p => p.Id == currentProjectId || PermissionsForProject(p.Id)?.CanAdd != false)
            .ToList();

    public string? OwnInboxProjectId => Projects.FirstOrDefault(p => p.IsPersonalInbox)?.Id;

    public bool CallerOwns(Project project)
        => !project.IsShared || project.AmOwner == true || IsCallerUid(project.OwnerId);

    /// <summary>The stored JSON of one of the caller's own documents; null when there is none.</summary>
    public string? CachedDocJson(string collection, string docId)
        => Document(collection, docId, null)?.ToJsonString();

    // ---- reads: notes ----

    public IReadOnlyList<TLNote> Notes => V.OwnNotes;

    public IReadOnlyList<TLNote> NotesForProject(string? projectId)
    {
        var tree = SharedProjectIdForProject(projectId);
        return V.OwnNotes.Where(n => n.ProjectId == projectId)
            .Concat(tree is null ? [] : V.TreeNotes(tree))
            .ToList();
    }

    public string? SharedProjectIdForNote(string? noteId)
        => noteId is null ? null : V.Trees.FirstOrDefault(tree => V.TreeNotes(tree).Any(n => n.Id == noteId));

    public JsonObject? StoredNoteDocument(string noteId, string? sharedProjectId)
        => Document(sharedProjectId is null ? PersonalNotes : SharedNotes, noteId, sharedProjectId);

    // ---- reads: templates ----

    public IReadOnlyList<Template> Templates => V.Templates.Where(t => !t.IsDeleted).ToList();

    public IReadOnlyList<Template> DeletedTemplates => V.Templates.Where(t => t.IsDeleted).ToList();

    public IReadOnlyList<TemplateGroup> TemplateGroups => V.TemplateGroups;

    public IReadOnlyList<SharedTemplateEntry> SharedTemplates => V.SharedTemplates;

    public SharedTemplateEntry? SharedTemplateFor(Template template)
        => V.SharedTemplates.FirstOrDefault(e => e.Id == (template.SharedTemplateId ?? template.Id));

    // ---- reads: sharing ----

    public IReadOnlyList<SharedProject> SharedProjects => V.SharedProjects;

    public IReadOnlyList<SharedProject> SharedProjectsWithoutProjectRow
        => V.SharedProjects.Where(sp => !V.Projects.Any(p => (p.SharedProjectId ?? p.Id) == sp.Id)).ToList();

    /// <summary>The tree a project's tasks live in; null = a personal project (or the Inbox).</summary>
    public string? SharedProjectIdForProject(string? projectId)
    {
        if (projectId is null) return null;
        if (V.Projects.FirstOrDefault(p => p.Id == projectId) is { IsShared: true } row)
            return row.SharedProjectId ?? row.Id;
        return V.SharedProjects.Any(sp => sp.Id == projectId) ? projectId : null;
    }

    public string? SharedTreeName(string? sharedProjectId)
        => V.SharedProjects.FirstOrDefault(sp => sp.Id == sharedProjectId)?.EffectiveName;

    public SharingPermissions? PermissionsForProject(string? projectId)
        => SharedProjectIdForProject(projectId) is { } tree ? PermissionsForSharedProject(tree) : null;

    /// <summary>The caller's rights in a shared tree: all of them for its owner.</summary>
    public SharingPermissions? PermissionsForSharedProject(string sharedProjectId)
        => V.SharedProjects.FirstOrDefault(sp => sp.Id == sharedProjectId) is { } sp
            ? IsCallerUid(sp.OwnerId) ? SharingPermissions.All() : sp.Permissions
            : null;

    public IReadOnlyList<SharedProjectMember> MembersForProject(string? projectId)
        => SharedProjectIdForProject(projectId) is { } tree
            ? V.SharedProjects.FirstOrDefault(sp => sp.Id == tree)?.Members ?? []
            : [];

    // ---- reads: friends, settings, stats ----

    public IReadOnlyList<Friend> Friends => V.Friends;

    /// <summary>The requests the last snapshot carried.</summary>
    public IReadOnlyList<FriendRequestView> FriendRequests => V.FriendRequests;

    /// <summary>The server's directory of requests, as last fetched or brought by a snapshot; null until then.</summary>
    public FriendRequestsView? ServerFriendRequests { get; private set; }

    public UserSettings? SyncedSettings => V.Settings;

    public UserSettings SettingsOrDefault => V.Settings ?? new UserSettings();

    public StreakData? Streaks => V.Streak;

    public StatsData? Stats => V.Stats;

    // ---- writes ----

    /// <summary>
    /// Applies the ops to what the app shows at once, queues them for the server and saves both.
    /// A step a chained op holds (a move's source delete) is applied after its parent.
    /// </summary>
    /// <exception cref="ArgumentException">An op whose data doesn't fit its type; nothing is applied.</exception>
    public async Task MutateAsync(IReadOnlyList<SyncOp> ops, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (ops.Count == 0) return;
        lock (_gate)
        {
            var next = _visible.Clone();
            foreach (var op in ops) next.Apply(op);
            _visible = next;
            _view = null;
            _outbox.AddRange(ops.Select(op => new OutboxEntry(Guid.NewGuid().ToString("N"), op, false)));
            Save();
        }
        SnapshotUpdated?.Invoke();
        SyncStatusChanged?.Invoke(SyncStatus);
        // The send's answer (a refusal, a stall) is known when this returns, unless it takes long.
        await Task.WhenAny(SyncNowAsync(), Task.Delay(SendWait, ct)).ConfigureAwait(false);
    }

    public static SyncOp? StatsOp(IReadOnlyDictionary<string, int> deltas) => StatsIncrements.Op(deltas);

    /// <summary>Writes the edited settings fields (and a fresh updatedAt) over the account's settings row.</summary>
    public Task UpdateRoamingSettingsAsync(Action<UserSettings> change, CancellationToken ct = default)
        => MutateAsync([SyncOp.ForModel(SettingsCollection, SettingsDocId, SyncOpType.Merge,
            RoamingSettings.Patch(change, DateTimeOffset.UtcNow))], ct);

    // ---- sync status ----

    public SyncStatus SyncStatus
    {
        get
        {
            lock (_gate)
            {
                var parked = _outbox.Where(e => e.Parked).ToList();
                return new SyncStatus(_connection, _outbox.Count - parked.Count, parked.Count, _hasEverSynced, _hasSavedContent,
                    _connection == SyncConnection.Stalled ? _reason : NotSyncingReason.None,
                    parked.Count > 0 && parked.All(e => e.Reason == IncompleteMove.PermissionDenied));
            }
        }
    }

    /// <summary>The HTTP status of the server's last refusal.</summary>
    public int? LastRejectionStatus { get; private set; }

    /// <summary>Puts the refused changes back in line and sends them.</summary>
    public async Task RequeueParkedAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            _outbox = _outbox.Select(e => e with { Parked = false, Reason = null }).ToList();
            Save();
        }
        SyncStatusChanged?.Invoke(SyncStatus);
        await SyncNowAsync().ConfigureAwait(false);
    }

    /// <summary>Drops the refused changes from this computer; the account keeps its version.</summary>
    public int DiscardParked()
    {
        int dropped;
        lock (_gate)
        {
            dropped = _outbox.RemoveAll(e => e.Parked);
            Rebuild();
            Save();
        }
        SnapshotUpdated?.Invoke();
        SyncStatusChanged?.Invoke(SyncStatus);
        return dropped;
    }

    // ---- capabilities ----

    public bool CanCollaborate => _collaboration && DataUid is not null;

    public bool SupportsSharedSettings => _sharedSettings;

    public bool SupportsTemplateSharing => _templateSharing;

    public async Task ProbeCapabilitiesAsync(CancellationToken ct = default)
    {
        if (await TryServerAsync(HttpMethod.Get, "v1/capabilities", null, ct).ConfigureAwait(false) is not { } caps) return;
        bool Flag(string name) => caps.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        var before = (_collaboration, _sharedSettings, _templateSharing);
        (_collaboration, _sharedSettings, _templateSharing) = (Flag("collaboration"), Flag("sharedSettings"), Flag("templateSharing"));
        if (before == (_collaboration, _sharedSettings, _templateSharing)) return;
        CapabilitiesChanged?.Invoke();
        if (before._templateSharing != _templateSharing) TemplateSharingChanged?.Invoke();
    }

    public Task ProbeTemplateSharingAsync(CancellationToken ct = default) => ProbeCapabilitiesAsync(ct);

    // ---- sharing (online) ----

    public async Task<string?> ShareProjectAsync(string projectId, string name, CancellationToken ct = default)
        => IdOf(await ServerAsync(HttpMethod.Post, "v1/shared-projects", new { projectId, name, inbox = false,
            fields = V.Projects.FirstOrDefault(p => p.Id == projectId) is { } p ? SharedSettings.Fields(p) : null }, ct).ConfigureAwait(false));

    public Task ShareInboxAsync(CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, "v1/shared-projects", new { projectId = OwnInboxProjectId, name = "Inbox", inbox = true }, ct);

    public Task AddMemberAsync(string sharedProjectId, string userId, string? displayName, string? email,
        SharingPermissions permissions, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/shared-projects/{Esc(sharedProjectId)}/members", new { userId, displayName, email, permissions }, ct);

    public Task RemoveMemberAsync(string sharedProjectId, string userId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Delete, $"v1/shared-projects/{Esc(sharedProjectId)}/members/{Esc(userId)}", null, ct);

    public Task SetMemberPermissionsAsync(string sharedProjectId, string userId, SharingPermissions permissions, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Put, $"v1/shared-projects/{Esc(sharedProjectId)}/members/{Esc(userId)}/permissions", new { permissions }, ct);

    public Task TransferOwnershipAsync(string sharedProjectId, string userId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/shared-projects/{Esc(sharedProjectId)}/owner", new { userId }, ct);

    public Task StopSharingAsync(string sharedProjectId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/shared-projects/{Esc(sharedProjectId)}/stop", null, ct);

    public Task LeaveProjectAsync(string sharedProjectId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/shared-projects/{Esc(sharedProjectId)}/leave", null, ct);

    public Task DeleteSharedProjectAsync(string projectId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Delete, $"v1/shared-projects/{Esc(SharedProjectIdForProject(projectId) ?? projectId)}", null, ct);

    public Task UpdateSharedSettingsAsync(string sharedProjectId, IReadOnlyDictionary<string, object?> fields, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Patch, $"v1/shared-projects/{Esc(sharedProjectId)}/meta", new { fields }, ct);

    // ---- template sharing (online) ----

    public async Task<string?> ShareTemplateAsync(string templateId, CancellationToken ct = default)
    {
        var template = V.Templates.FirstOrDefault(t => t.Id == templateId);
        return IdOf(await ServerAsync(HttpMethod.Post, "v1/shared-templates",
            new { templateId, name = template?.Name, icon = template?.Icon, items = template?.Items }, ct).ConfigureAwait(false));
    }

    public Task UnshareTemplateAsync(string sharedTemplateId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Delete, $"v1/shared-templates/{Esc(sharedTemplateId)}", null, ct);

    public Task AddTemplateMemberAsync(string sharedTemplateId, string userId, SharingPermissions permissions,
        string? displayName, string? email, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/shared-templates/{Esc(sharedTemplateId)}/members", new { userId, permissions, displayName, email }, ct);

    public Task RemoveTemplateMemberAsync(string sharedTemplateId, string userId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Delete, $"v1/shared-templates/{Esc(sharedTemplateId)}/members/{Esc(userId)}", null, ct);

    /// <summary>A recipient's edit, sent at once (not queued) as the route op the server applies;
    /// its refusal throws like any other.</summary>
    public async Task UpdateSharedTemplateAsync(string sharedTemplateId, string name, string? icon,
        IReadOnlyList<TemplateItem> items, CancellationToken ct = default)
    {
        var answer = await ServerAsync(HttpMethod.Post, "v1/ops", new { ops = new[] { TemplateUpdateOp.For(sharedTemplateId, name, icon, items) } }, ct).ConfigureAwait(false);
        foreach (var result in Results(answer))
            if (!result.Ok) throw new SyncException(result.Status, result.Error);
    }

    public Task SaveSharedTemplateAsOwnerAsync(string sharedTemplateId, string name, string? icon,
        IReadOnlyList<TemplateItem> items, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Put, $"v1/shared-templates/{Esc(sharedTemplateId)}", new { name, icon, items }, ct);

    // ---- friends (online) ----

    /// <summary>Fetches the server's directory of requests; unreachable, the last one stays.</summary>
    public async Task RefreshFriendRequestsAsync(CancellationToken ct = default)
    {
        if (await TryServerAsync(HttpMethod.Get, "v1/friend-requests", null, ct).ConfigureAwait(false) is not { } body) return;
        ServerFriendRequests = body.Deserialize<FriendRequestsView>(SyncJson.Options);
        FriendRequestsChanged?.Invoke();
    }

    public async Task<string?> SendFriendRequestAsync(string? email, string? friendCode, CancellationToken ct = default)
        => IdOf(await ServerAsync(HttpMethod.Post, "v1/friend-requests", new { email, friendCode }, ct).ConfigureAwait(false));

    public Task AcceptFriendRequestAsync(string requestId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/friend-requests/{Esc(requestId)}/accept", null, ct);

    public Task DeclineFriendRequestAsync(string requestId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Post, $"v1/friend-requests/{Esc(requestId)}/decline", null, ct);

    public Task CancelFriendRequestAsync(string requestId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Delete, $"v1/friend-requests/{Esc(requestId)}", null, ct);

    public Task RemoveFriendAsync(string friendshipId, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Delete, $"v1/friends/{Esc(friendshipId)}", null, ct);

    public async Task<string?> GenerateFriendCodeAsync(CancellationToken ct = default)
        => (await ServerAsync(HttpMethod.Post, "v1/friend-code", null, ct).ConfigureAwait(false)) is { } body
           && body.TryGetProperty("code", out var code) ? code.GetString() : null;

    public Task SetAllowNewFriendsAsync(bool allow, CancellationToken ct = default)
        => ServerAsync(HttpMethod.Put, "v1/friend-settings", new { allowNewFriends = allow }, ct);

    // ---- the sync loop ----

    /// <summary>A pass now, then one every poll interval, until the service stops.</summary>
    private async Task SyncLoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await SyncNowAsync().ConfigureAwait(false);
                await Task.Delay(Constants.Sync.StreamPollInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private void OnNetworkChanged() => _ = SyncNowAsync();

    /// <summary>
    /// One pass, after any pass still running: send the outbox, then fetch the snapshot. Nothing
    /// while the service isn't started. Never throws: the outcome shows in <see cref="SyncStatus"/>.
    /// </summary>
    private async Task SyncNowAsync()
    {
        if (_running is not { } running) return;
        var ct = running.Token;
        try
        {
            await _pass.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        try
        {
            // One token a pass: the account library asks the identity server for each one.
            var token = await TokenAsync(ct).ConfigureAwait(false);
            await SendOutboxAsync(token, ct).ConfigureAwait(false);
            await FetchSnapshotAsync(token, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (SyncException e) { Stall(e.Status, e.ServerError); }
        catch (Exception e) when (IsUnreachable(e, ct)) { /* ServerAsync reported Offline */ }
        catch (Exception e)
        {
            AppLog.Warn("sync", "A sync pass failed; the changes stay on this computer.", e);
            Stall(0, null);
        }
        finally { _pass.Release(); }
    }

    /// <summary>
    /// Sends the unsent ops, oldest first. An accepted op joins the confirmed side; a refused one
    /// is parked (kept on this computer, shown, not sent again until requeued) and announced.
    /// </summary>
    private async Task SendOutboxAsync(string token, CancellationToken ct)
    {
        List<OutboxEntry> batch;
        lock (_gate) batch = _outbox.Where(e => !e.Parked).ToList();
        if (batch.Count == 0) return;
        var answer = await ServerAsync(HttpMethod.Post, "v1/ops", new { ops = batch.Select(Wire).ToList() }, ct, refresh: false, token: token).ConfigureAwait(false);
        var refused = new List<(SyncOp Op, OpResult Result)>();
        lock (_gate)
        {
            foreach (var result in Results(answer))
            {
                var i = _outbox.FindIndex(e => e.OpId == result.OpId);
                if (i < 0) continue;
                var entry = _outbox[i];
                if (result.Ok)
                {
                    _confirmed.Apply(entry.Op);
                    _outbox.RemoveAt(i);
                    continue;
                }
                _outbox[i] = entry with { Parked = true, Reason = result.Reason };
                LastRejectionStatus = result.Status;
                refused.Add((entry.Op, result));
            }
            Rebuild();
            Save();
        }
        foreach (var (op, result) in refused)
        {
            // "then" = the op was applied and its chained step (a move's source delete) refused.
            var step = result.Phase == "then" && op.Then is not null ? op.Then : op;
            if (step.SharedProjectId is not null && RefusedWriteMessage.For(step, step.AfterMove) is { } message)
                SharedWriteRefused?.Invoke(message);
            if (op.Then is { } source)
                MoveNotCompleted?.Invoke(new IncompleteMove(op.DocId, step == op, result.Reason ?? "", SourceName(source),
                    op.Collection is PersonalNotes or SharedNotes));
        }
        if (refused.Count > 0)
        {
            ChangesRefused?.Invoke(refused.Select(r => r.Op).ToList());
            SnapshotUpdated?.Invoke();
        }
        SyncStatusChanged?.Invoke(SyncStatus);
    }

    /// <summary>The server's snapshot becomes the confirmed side (304 = unchanged since the last).</summary>
    private async Task FetchSnapshotAsync(string token, CancellationToken ct)
    {
        var answer = await ServerAsync(HttpMethod.Get, _cursor is null ? "v1/snapshot" : $"v1/snapshot?since={Esc(_cursor)}", null, ct, token: token).ConfigureAwait(false);
        if (answer is { ValueKind: JsonValueKind.Object } body)
        {
            var snapshot = JsonObject.Create(body)!;
            var store = FromSnapshot(snapshot);
            lock (_gate)
            {
                _confirmed = store;
                _cursor = (string?)snapshot["cursor"];
                _hasEverSynced = true;
                Rebuild();
                Save();
            }
            SnapshotUpdated?.Invoke();
            if (snapshot["friendRequests"]?.Deserialize<FriendRequestsView>(SyncJson.Options) is { } requests
                && JsonSerializer.Serialize(requests, SyncJson.Options) != JsonSerializer.Serialize(ServerFriendRequests, SyncJson.Options))
            {
                ServerFriendRequests = requests;
                FriendRequestsChanged?.Invoke();
            }
        }
        SetConnection(SyncConnection.Online);
    }

    /// <summary>
    /// The snapshot as this side keeps it: the caller's own documents, the shared projects, shared
    /// templates, friends and friend requests as own collections by id, and each shared project's
    /// tasks, notes and activity in its tree.
    /// </summary>
    private static DocumentStore FromSnapshot(JsonObject snapshot)
    {
        var own = snapshot["docs"]?.DeepClone() as JsonObject ?? new JsonObject();
        var trees = new JsonObject();
        var projects = Rows(snapshot["sharedProjects"]).Select(sp => (JsonObject)sp.DeepClone()).ToList();
        foreach (var sp in projects)
        {
            var tree = new JsonObject();
            foreach (var (field, collection) in new[] { ("tasks", SharedTasks), ("notes", SharedNotes), ("activity", SharedActivity) })
            {
                tree[collection] = ById(Rows(sp[field]));
                sp.Remove(field);
            }
            trees[(string)sp["id"]!] = tree;
        }
        own["sharedProjects"] = ById(projects);
        own["sharedTemplates"] = ById(Rows(snapshot["sharedTemplates"]));
        own["friends"] = ById(Rows(snapshot["friends"]));
        own["friendRequests"] = ById(Rows(snapshot["friendRequests"]?["incoming"]).Concat(Rows(snapshot["friendRequests"]?["outgoing"])));
        return DocumentStore.FromJson(new JsonObject { ["own"] = own, ["trees"] = trees });
    }

    private static IEnumerable<JsonObject> Rows(JsonNode? list) => (list as JsonArray)?.OfType<JsonObject>() ?? [];

    private static JsonObject ById(IEnumerable<JsonObject> docs)
        => new(docs.Select(d => KeyValuePair.Create((string)d["id"]!, (JsonNode?)d.DeepClone())));

    /// <summary>An outbox op as the server reads it: the op with its id.</summary>
    private static JsonNode Wire(OutboxEntry entry)
    {
        var op = JsonSerializer.SerializeToNode(entry.Op, SyncJson.Options)!;
        op["opId"] = entry.OpId;
        return op;
    }

    /// <summary>One op's answer in <c>{results:[…]}</c>.</summary>
    private sealed record OpResult(string? OpId, bool Ok, int Status, string? Error, string? Reason, string? Phase);

    private static IEnumerable<OpResult> Results(JsonElement? answer)
        => answer is { ValueKind: JsonValueKind.Object } a && a.TryGetProperty("results", out var results)
            ? results.Deserialize<List<OpResult>>(SyncJson.Options) ?? []
            : [];

    /// <summary>The name of the project a move's source delete would have removed it from.</summary>
    private string SourceName(SyncOp source)
    {
        if (source.SharedProjectId is { } tree) return SharedTreeName(tree) ?? "";
        lock (_gate) return ProjectName((string?)_confirmed.Get(source.Collection, source.DocId)?["projectId"]) ?? "";
    }

    /// <summary>Writes are held: the reason comes from the server's status and text.</summary>
    private void Stall(int status, string? error)
    {
        LastRejectionStatus = status;
        _reason = SyncStrip.ReasonFor(status, error);
        _connection = SyncConnection.Stalled;
        SyncStatusChanged?.Invoke(SyncStatus);
    }

    // ---- the server ----

    /// <summary>
    /// One call to the sync server at <see cref="HttpClient.BaseAddress"/>, with the sync pass's
    /// app-data token or a fresh one, and the body as the sync format writes it; the answer's JSON, or null when it has
    /// none (304: not modified). A refusal throws <see cref="SyncException"/> with the status and
    /// the server's text; an unreachable server sets Offline and throws what the transport threw
    /// (<see cref="HttpRequestException"/>). A change the server accepted (not a read, not the
    /// loop's own send) is followed by a sync pass, as the app learns its outcome from the snapshot.
    /// </summary>
    private async Task<JsonElement?> ServerAsync(HttpMethod method, string path, object? body, CancellationToken ct, bool refresh = true, string? token = null)
    {
        JsonElement? answer = null;
        try
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new("Bearer", token ?? await TokenAsync(ct).ConfigureAwait(false));
            if (body is not null) request.Content = JsonContent.Create(body, options: SyncJson.Options);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
                answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).RootElement.Clone();
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NotModified)
                throw new SyncException((int)response.StatusCode,
                    answer is { ValueKind: JsonValueKind.Object } a && a.TryGetProperty("error", out var error) ? error.GetString() : null);
        }
        catch (Exception e) when (IsUnreachable(e, ct))
        {
            SetConnection(SyncConnection.Offline);
            throw;
        }
        if (refresh && method != HttpMethod.Get) _ = SyncNowAsync();
        return answer;
    }

    /// <summary>A fresh app-data token from the account; none (signed out, refused) counts as the server's 401.</summary>
    private async Task<string> TokenAsync(CancellationToken ct)
    {
        string? token = null;
        try { token = await _dataToken(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException && !IsUnreachable(e, ct))
        {
            AppLog.Warn("sync", "No app-data token for the sync server.", e);
        }
        return token is { Length: > 0 } ? token : throw new SyncException(401, null, "No app-data token for this account.");
    }

    private static bool IsUnreachable(Exception e, CancellationToken ct)
        => e is HttpRequestException or IOException or TimeoutException || (e is TaskCanceledException && !ct.IsCancellationRequested);

    /// <summary>A read that leaves things as they are when the server can't be reached or refuses.</summary>
    private async Task<JsonElement?> TryServerAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try { return await ServerAsync(method, path, body, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is SyncException || IsUnreachable(e, ct)) { return null; }
    }

    private static string? IdOf(JsonElement? body)
        => body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("id", out var id) ? id.GetString() : null;

    private static string Esc(string segment) => Uri.EscapeDataString(segment);

    private void SetConnection(SyncConnection connection)
    {
        if (_connection == connection) return;
        _connection = connection;
        SyncStatusChanged?.Invoke(SyncStatus);
    }

    // ---- the local copy ----

    private string StatePath => Path.Combine(_folder, "state.json");
    private string OutboxPath => Path.Combine(_folder, "outbox.json");

    private void Load()
    {
        if (File.Exists(StatePath)
            && JsonSerializer.Deserialize<SavedState>(File.ReadAllText(StatePath), SyncJson.Options) is { } state)
        {
            _hasEverSynced = state.HasEverSynced;
            _confirmed = DocumentStore.FromJson(state.Store);
        }
        if (File.Exists(OutboxPath))
            _outbox = JsonSerializer.Deserialize<List<OutboxEntry>>(File.ReadAllText(OutboxPath), SyncJson.Options) ?? new();
        Rebuild();
        _hasSavedContent = _visible.ToJson().ToJsonString() != new DocumentStore().ToJson().ToJsonString();
    }

    /// <summary>What the app shows: the confirmed snapshot with the outbox applied over it.</summary>
    private void Rebuild()
    {
        var visible = _confirmed.Clone();
        foreach (var entry in _outbox) visible.Apply(entry.Op);
        _visible = visible;
        _view = null;
    }

    private void Save()
    {
        Directory.CreateDirectory(_folder);
        Write(StatePath, JsonSerializer.Serialize(new SavedState { HasEverSynced = _hasEverSynced, Store = _confirmed.ToJson() }, SyncJson.Options));
        Write(OutboxPath, JsonSerializer.Serialize(_outbox, SyncJson.Options));
    }

    /// <summary>Whole or not at all: a crash mid-write leaves the previous file.</summary>
    private static void Write(string path, string json)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, path, overwrite: true);
    }

    private JsonObject? Document(string collection, string docId, string? sharedProjectId)
    {
        lock (_gate) return _visible.Get(collection, docId, sharedProjectId);
    }

    private static IEnumerable<SyncOp> Chain(SyncOp op)
    {
        for (var step = op; step is not null; step = step.Then) yield return step;
    }

    // ---- typed views, built once per change ----

    private View V
    {
        get { lock (_gate) return _view ??= new View(_visible, this); }
    }

    /// <summary>The typed lists the callers read, made from one state of the visible documents.</summary>
    private sealed class View
    {
        private readonly DocumentStore _store;
        private readonly Dictionary<string, IReadOnlyList<TLTask>> _treeTasks = new();
        private readonly Dictionary<string, IReadOnlyList<TLNote>> _treeNotes = new();

        public View(DocumentStore store, PrivabexDataService owner)
        {
            _store = store;
            Trees = store.Trees.ToList();
            OwnTasks = All<TLTask>(Tasks);
            OwnNotes = All<TLNote>(PersonalNotes);
            ProjectGroups = All<ProjectGroup>("projectGroups");
            Templates = All<Template>("templates");
            TemplateGroups = All<TemplateGroup>("templateGroups");
            SharedTemplates = All<SharedTemplateEntry>("sharedTemplates");
            Friends = All<Friend>("friends");
            FriendRequests = All<FriendRequestView>("friendRequests");
            Settings = One<UserSettings>(SettingsCollection, SettingsDocId);
            Streak = One<StreakData>(StatsCalculator.StreakCollection, StatsCalculator.StreakDocId);
            Stats = One<StatsData>(StatsIncrements.Collection, StatsIncrements.DocId);

            // A shared tree's record comes from the server; its tasks, notes and activity are the
            // tree's own documents.
            SharedProjects = All<SharedProject>("sharedProjects").Select(sp =>
            {
                sp.Tasks = TreeTasks(sp.Id);
                sp.Notes = TreeNotes(sp.Id);
                sp.Activity = All<ActivityEvent>(SharedActivity, sp.Id).OrderByDescending(a => a.CreatedAt).Take(ActivityFeed.Limit).ToList();
                return sp;
            }).ToList();

            // A shared project's row takes the tree's shared fields and the caller's place in it.
            Projects = All<Project>("projects").Select(p =>
            {
                if (SharedProjects.FirstOrDefault(sp => sp.Id == (p.SharedProjectId ?? p.Id)) is not { } tree) return p;
                p = SharedSettings.Resolve(p, tree.Meta);
                p.IsShared = true;
                p.SharedProjectId = tree.Id;
                p.OwnerId = tree.OwnerId ?? p.OwnerId;
                p.AmOwner = owner.IsCallerUid(p.OwnerId);
                p.MyPermissions = p.AmOwner == true ? SharingPermissions.All() : tree.Permissions;
                return p;
            }).ToList();

            var treeTasks = Trees.SelectMany(TreeTasks).ToList();
            VisibleTasks = OwnTasks.Concat(treeTasks).Where(t => !t.IsDeleted).ToList();
            var live = VisibleTasks.Select(t => t.Id).ToHashSet();
            DeletedTasks = OwnTasks.Where(t => t.IsDeleted)
                .Concat(SharedTrash.Visible(SharedProjects.Select(sp => new SharedTrash.Tree(
                    sp.Id, sp.Tasks, sp.Permissions, owner.IsCallerUid(sp.OwnerId))), live).Select(d => d.Task))
                .ToList();
        }

        public IReadOnlyList<string> Trees { get; }
        public IReadOnlyList<TLTask> OwnTasks { get; }
        public IReadOnlyList<TLTask> VisibleTasks { get; }
        public IReadOnlyList<TLTask> DeletedTasks { get; }
        public IReadOnlyList<TLNote> OwnNotes { get; }
        public IReadOnlyList<Project> Projects { get; }
        public IReadOnlyList<ProjectGroup> ProjectGroups { get; }
        public IReadOnlyList<Template> Templates { get; }
        public IReadOnlyList<TemplateGroup> TemplateGroups { get; }
        public IReadOnlyList<SharedTemplateEntry> SharedTemplates { get; }
        public IReadOnlyList<SharedProject> SharedProjects { get; }
        public IReadOnlyList<Friend> Friends { get; }
        public IReadOnlyList<FriendRequestView> FriendRequests { get; }
        public UserSettings? Settings { get; }
        public StreakData? Streak { get; }
        public StatsData? Stats { get; }

        public IReadOnlyList<TLTask> TreeTasks(string tree)
        {
            lock (_treeTasks)
                return _treeTasks.TryGetValue(tree, out var tasks) ? tasks : _treeTasks[tree] = All<TLTask>(SharedTasks, tree);
        }

        public IReadOnlyList<TLNote> TreeNotes(string tree)
        {
            lock (_treeNotes)
                return _treeNotes.TryGetValue(tree, out var notes) ? notes : _treeNotes[tree] = All<TLNote>(SharedNotes, tree);
        }

        private List<T> All<T>(string collection, string? tree = null)
            => _store.Documents(collection, tree).Select(d => d.Deserialize<T>(SyncJson.Options)!).ToList();

        private T? One<T>(string collection, string docId) where T : class
            => _store.Get(collection, docId)?.Deserialize<T>(SyncJson.Options);
    }
}
