using System.Collections.ObjectModel;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.ViewModels;

/// <summary>
/// ViewModel for the Friends screen: your friend code, allowing new friends, the friend
/// list, friend requests and the inbox sharing row. Pure presentation state plus small
/// commands.
///
/// - The friends and the friend code come from the data service's synced settings and
///   server data.
/// - Friend requests are sent by friend code or email and show up as incoming or
///   outgoing until they are answered.
/// - Server rejections (for example rate limiting) are shown as a plain status message.
/// - Managing friends needs <see cref="PrivabexDataService.CanCollaborate"/>; while it
///   is false the existing friends stay visible but the mutation commands are disabled.
/// </summary>
public sealed class FriendsViewModel : ViewModelBase, IDisposable
{
    private readonly PrivabexDataService _data;
    /// <summary>Clipboard write hook (the UI host injects the native clipboard).</summary>
    private readonly Action<string>? _copyToClipboard;

    private bool _busy;
    private string? _statusMessage;
    private string _newFriendInput = "";

    public FriendsViewModel(PrivabexDataService data, Action<string>? copyToClipboard = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _copyToClipboard = copyToClipboard;

        Friends = new ObservableCollection<Friend>();
        IncomingRequests = new ObservableCollection<FriendRequestView>();
        OutgoingRequests = new ObservableCollection<FriendRequestView>();

        CopyFriendCodeCommand = new RelayCommand(CopyFriendCode, () => HasFriendCode);
        ToggleAllowNewFriendsCommand = new RelayCommand(p => Run(() => ToggleAllowNewFriendsAsync(p)), () => !_busy);
        // Generation is offered only while no code exists, so an existing code is never replaced
        // from here.
        GenerateFriendCodeCommand = new RelayCommand(_ => Run(GenerateFriendCodeAsync), () => !_busy && CanManageFriends && !HasFriendCode);

        // Collaboration is request-based: you send a request by friend code or email,
        // then the person you added accepts or declines.
        SendRequestCommand = new RelayCommand(_ => Run(SendRequestAsync), () => !_busy && CanManageFriends && CanSubmitNewFriend);
        AcceptRequestCommand = new RelayCommand(p => Run(() => AcceptAsync(p as FriendRequestView)), () => !_busy && CanManageFriends);
        DeclineRequestCommand = new RelayCommand(p => Run(() => DeclineAsync(p as FriendRequestView)), () => !_busy && CanManageFriends);
        CancelRequestCommand = new RelayCommand(p => Run(() => CancelAsync(p as FriendRequestView)), () => !_busy && CanManageFriends);

        RemoveFriendCommand = new RelayCommand(p => Run(() => RemoveFriendAsync(p as Friend)), () => !_busy && CanManageFriends);
        EditDisplayNameCommand = new RelayCommand(_ => Run(EditDisplayNameAsync), () => !_busy);

        // These subscriptions keep this instance reachable from the data service until Dispose
        // removes all three.
        _data.SnapshotUpdated += OnSnapshotUpdated;
        // Friend-request changes land on their own event.
        _data.FriendRequestsChanged += OnFriendRequestsChanged;
        // Capability changes reuse the snapshot handler because CanManageFriends and
        // ShowInboxSharing depend on CanCollaborate and must be re-announced.
        _data.CapabilitiesChanged += OnSnapshotUpdated;
        Refresh();

        // Show what is already known; fetch only if no server directory is held yet.
        ApplyRequests();
        // ApplyRequests above already showed the locally held requests; this fetch is
        // fire-and-forget, and its result arrives through FriendRequestsChanged rather than the
        // discarded task.
        if (_data.ServerFriendRequests == null)
        {
            _ = _data.RefreshFriendRequestsAsync();
        }
    }

    public ObservableCollection<Friend> Friends { get; }

    /// <summary>Incoming requests awaiting your accept / decline.</summary>
    public ObservableCollection<FriendRequestView> IncomingRequests { get; }

    /// <summary>Outgoing requests you sent and that are still pending.</summary>
    public ObservableCollection<FriendRequestView> OutgoingRequests { get; }

    public RelayCommand CopyFriendCodeCommand { get; }
    public RelayCommand ToggleAllowNewFriendsCommand { get; }
    public RelayCommand GenerateFriendCodeCommand { get; }
    /// <summary>Send a friend request by friend code or email.</summary>
    public RelayCommand SendRequestCommand { get; }
    /// <summary>Accept a received request; the sender becomes your friend.</summary>
    public RelayCommand AcceptRequestCommand { get; }
    /// <summary>Decline a received request.</summary>
    public RelayCommand DeclineRequestCommand { get; }
    /// <summary>Cancel an outgoing pending request.</summary>
    public RelayCommand CancelRequestCommand { get; }
    public RelayCommand RemoveFriendCommand { get; }
    public RelayCommand EditDisplayNameCommand { get; }

    /// <summary>Label of the display name row.</summary>
    public string DisplayNameLabel => "Display Name";

    public string DisplayNameValue => _data.DisplayNames.RowValue;

    // ---- Inbox sharing row ------------------------------------------

    /// <summary>True when the caller's own inbox is shared.</summary>
    public bool InboxIsShared => SharedInboxes.OwnInbox(_data.Projects) != null;

    /// <summary>Shown when friends can be managed and shared settings are supported or the inbox is already shared.</summary>
    public bool ShowInboxSharing => CanManageFriends && (_data.SupportsSharedSettings || InboxIsShared);

    /// <summary>State pill text for the row.</summary>
    public string InboxSharingState => InboxIsShared ? "Shared" : "Personal";

    /// <summary>Action label for the row.</summary>
    public string InboxSharingAction => InboxIsShared ? "Manage" : "Share Inbox";

    /// <summary>Host confirmation hook for removals.</summary>
    public System.Func<ConfirmRequest, Task<bool>>? Confirm { get; set; }

    /// <summary>
    /// Friend management (send / accept / decline requests, remove, generate code)
    /// needs <see cref="PrivabexDataService.CanCollaborate"/>. While it is false the
    /// existing friends stay visible but the mutations are disabled.
    /// </summary>
    public bool CanManageFriends => _data.CanCollaborate;

    /// <summary>Notice shown when <see cref="CanManageFriends"/> is false.</summary>
    public string ManageUnavailableNotice => "Friend management isn't available right now. Please make sure you're signed in.";

    public bool HasIncomingRequests => IncomingRequests.Count > 0;
    public bool HasOutgoingRequests => OutgoingRequests.Count > 0;

    /// <summary>The friend add input: paste a friend code or type an email.</summary>
    public string NewFriendInput
    {
        get => _newFriendInput;
        set
        {
            // Compared before normalizing, so setting null when the text is already empty still
            // raises notifications once.
            if (_newFriendInput == value)
            {
                return;
            }

            // Null is stored as empty so CanSubmitNewFriend and Trim never see null.
            _newFriendInput = value ?? "";
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSubmitNewFriend));
            SendRequestCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Enabled when the input is non-blank.</summary>
    public bool CanSubmitNewFriend => !string.IsNullOrWhiteSpace(_newFriendInput);

    public string? StatusMessage { get => _statusMessage; private set { _statusMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatusMessage)); } }

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    public bool IsBusy => _busy;

    public string FriendCode => _data.SyncedSettings?.FriendCode ?? "";
    public bool HasFriendCode => !string.IsNullOrEmpty(FriendCode);

    public string NoFriendCodeNotice => CanManageFriends
        ? "You don't have a friend code yet. Generate one to share with friends."
        : "Set up your friend code in the mobile or web app to share it from here.";

    /// <summary>
    /// Defaults to true when no synced settings exist yet.
    /// </summary>
    public bool AllowNewFriends => _data.SyncedSettings?.AllowNewFriends ?? true;

    /// <summary>
    /// Rebuilds the friend list in full and re-announces every property derived from the data
    /// service's state.
    /// </summary>
    public void Refresh()
    {
        Friends.Clear();
        foreach (var f in _data.Friends)
        {
            Friends.Add(f);
        }

        OnPropertyChanged(nameof(FriendCode));
        OnPropertyChanged(nameof(HasFriendCode));
        OnPropertyChanged(nameof(AllowNewFriends));
        OnPropertyChanged(nameof(CanManageFriends));
        OnPropertyChanged(nameof(NoFriendCodeNotice));
        OnPropertyChanged(nameof(DisplayNameValue));
        OnPropertyChanged(nameof(InboxIsShared));
        OnPropertyChanged(nameof(ShowInboxSharing));
        OnPropertyChanged(nameof(InboxSharingState));
        OnPropertyChanged(nameof(InboxSharingAction));
        CopyFriendCodeCommand.RaiseCanExecuteChanged();
        RaiseCommandStates();
    }

    /// <summary>
    /// Pull the caller's friend requests from the server and show them.
    /// </summary>
    public async Task RefreshRequestsAsync(CancellationToken ct = default)
    {
        // Skipped entirely without collaboration, so the request lists are left as they were.
        if (!CanManageFriends)
        {
            return;
        }

        await _data.RefreshFriendRequestsAsync().ConfigureAwait(true);
        ApplyRequests();
    }

    /// <summary>
    /// Split requests into incoming (sent to me) vs outgoing (sent by me).
    /// When no server directory is held, fall back to the locally known requests.
    /// </summary>
    private void ApplyRequests()
    {
        // Posted because the change events can be raised off the UI thread, and the observable
        // collections must only be touched on it. The rebuild is clear-then-fill, so the lists are
        // a full replacement, never a merge.
        UiDispatcher.Post(() =>
        {
            IncomingRequests.Clear();
            OutgoingRequests.Clear();
            FriendRequestsView? view = _data.ServerFriendRequests;
            if (view != null)
            {
                foreach (var r in view.Incoming) IncomingRequests.Add(r);
                foreach (var r in view.Outgoing) OutgoingRequests.Add(r);
            }
            else
            {
                // No server directory: fall back to the request data we already hold.
                foreach (var r in _data.FriendRequests)
                {
                    // A request is classified by the sender first: if the caller is both sender
                    // and recipient it lands in Outgoing only. Requests involving neither are
                    // dropped.
                    if (_data.IsCallerUid(r.FromUserId)) OutgoingRequests.Add(r);
                    else if (_data.IsCallerUid(r.ToUserId)) IncomingRequests.Add(r);
                }
            }

            OnPropertyChanged(nameof(HasIncomingRequests));
            OnPropertyChanged(nameof(HasOutgoingRequests));
        });
    }

    private void CopyFriendCode()
    {
        if (!HasFriendCode)
        {
            return;
        }

        _copyToClipboard?.Invoke(FriendCode);
    }

    /// <summary>
    /// Set "Allow new friends" to the given value, or flip it when none is given.
    /// </summary>
    private async Task ToggleAllowNewFriendsAsync(object? param)
    {
        // A bool parameter sets the value directly; any other parameter, including null, flips the
        // current value. Setting the value it already has is a no-op and sends nothing.
        bool target = param is bool b ? b : !AllowNewFriends;
        if (target == AllowNewFriends)
        {
            return;
        }

        // With collaboration available the setting goes through the data service's friend path;
        // otherwise only the roaming settings are updated.
        if (CanManageFriends)
        {
            await _data.SetAllowNewFriendsAsync(target).ConfigureAwait(true);
        }
        else
        {
            await _data.UpdateRoamingSettingsAsync(s => s.AllowNewFriends = target).ConfigureAwait(true);
        }

        OnPropertyChanged(nameof(AllowNewFriends));
    }

    /// <summary>Generate a friend code and report the outcome.</summary>
    private async Task GenerateFriendCodeAsync()
    {
        var code = await _data.GenerateFriendCodeAsync().ConfigureAwait(true);
        // A null or empty code means failure; Refresh then re-announces HasFriendCode, which also
        // disables the generate command once a code exists.
        StatusMessage = string.IsNullOrEmpty(code) ? "Couldn't generate a code. Please try again." : "Friend code ready.";
        Refresh();
    }

    /// <summary>Send a request by a pasted friend code or typed email.</summary>
    private async Task SendRequestAsync()
    {
        // The command is gated on non-blank input, but the check is repeated because Run may be
        // invoked with whitespace-only text after trimming.
        var input = _newFriendInput.Trim();
        if (input.Length == 0)
        {
            return;
        }

        // A pending request shows the sender's name to the recipient, so it ships with a name.
        if (!await _data.DisplayNames.EnsureAsync().ConfigureAwait(true))
        {
            return;
        }

        bool isEmail = input.Contains('@');
        var requestId = await _data.SendFriendRequestAsync(
            isEmail ? input : null,
            isEmail ? null : input).ConfigureAwait(true);
        // A null or empty id is treated as not sent: no message is shown and the input is kept so
        // it can be retried.
        if (!string.IsNullOrEmpty(requestId))
        {
            StatusMessage = "Friend request sent.";
            // Clearing through the property also re-evaluates CanSubmitNewFriend and the send
            // command's enabled state.
            NewFriendInput = "";
            // Refresh BEFORE re-enabling input/controls (Run's finally).
            await RefreshRequestsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Accept a received request. The sender becomes your friend.</summary>
    private async Task AcceptAsync(FriendRequestView? r)
    {
        // Null or id-less rows can arrive because the command parameter is cast with "as"; they
        // are ignored silently.
        if (r == null || string.IsNullOrEmpty(r.Id))
        {
            return;
        }

        // The recipient's own name rides along, same as when a request is sent.
        if (!await _data.DisplayNames.EnsureAsync().ConfigureAwait(true))
        {
            return;
        }

        await _data.AcceptFriendRequestAsync(r.Id).ConfigureAwait(true);
        StatusMessage = $"You're now friends with {r.IncomingLabel}.";
        await RefreshRequestsAsync().ConfigureAwait(true);
    }

    /// <summary>Decline a received request.</summary>
    private async Task DeclineAsync(FriendRequestView? r)
    {
        if (r == null || string.IsNullOrEmpty(r.Id))
        {
            return;
        }

        await _data.DeclineFriendRequestAsync(r.Id).ConfigureAwait(true);
        StatusMessage = "Request declined.";
        await RefreshRequestsAsync().ConfigureAwait(true);
    }

    /// <summary>Cancel a request you sent, before it gets answered.</summary>
    private async Task CancelAsync(FriendRequestView? r)
    {
        if (r == null || string.IsNullOrEmpty(r.Id))
        {
            return;
        }

        await _data.CancelFriendRequestAsync(r.Id).ConfigureAwait(true);
        StatusMessage = "Request canceled.";
        await RefreshRequestsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Remove a friend, asking first when the host supplies a confirmation hook.
    /// </summary>
    private async Task RemoveFriendAsync(Friend? f)
    {
        if (f == null || string.IsNullOrEmpty(f.Id))
        {
            return;
        }

        // Falls back to the email when the display name is null, empty or whitespace.
        var name = !string.IsNullOrWhiteSpace(f.DisplayName) ? f.DisplayName! : f.Email;
        var ask = Confirm;
        // Without a hook the removal proceeds with no prompt; a false answer cancels with no
        // status message.
        if (ask != null && !await ask(SharingCopy.RemoveFriend(name)).ConfigureAwait(true))
        {
            return;
        }

        // No request refresh follows; the friend list updates through SnapshotUpdated.
        await _data.RemoveFriendAsync(f.Id).ConfigureAwait(true);
        StatusMessage = "Friend removed.";
    }

    /// <summary>Edit the account display name shown on the Friends screen.</summary>
    private async Task EditDisplayNameAsync()
    {
        if (await _data.DisplayNames.EditAsync().ConfigureAwait(true))
        {
            OnPropertyChanged(nameof(DisplayNameValue));
        }
    }

    /// <summary>
    /// Serializes every command through one busy flag: a second invocation while one is running is
    /// dropped, not queued. The status message is cleared up front so a stale result never sits
    /// beside a new action. Failures are caught here rather than surfacing from async void, which
    /// would otherwise escape to the synchronization context.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        StatusMessage = null;
        RaiseCommandStates();
        try
        {
            // ConfigureAwait(true) keeps the continuation on the captured context, so
            // StatusMessage and command states are raised from the same thread that started the
            // action.
            await action().ConfigureAwait(true);
        }
        catch (SyncException ex)
        {
            // Prefer the server's error text; otherwise a message by status.
            StatusMessage = !string.IsNullOrWhiteSpace(ex.ServerError)
                ? ex.ServerError
                : FallbackFor(ex.Status);
            Privabex.App.Logging.AppLog.Warn("collab", $"Collaboration action failed (status={ex.Status}).", ex);
        }
        catch (Exception ex)
        {
            StatusMessage = "Something went wrong. Please try again.";
            Privabex.App.Logging.AppLog.Warn("collab", "Collaboration action threw.", ex);
        }
        finally
        {
            // Runs after the awaited action, so refreshes awaited inside an action finish before
            // controls re-enable.
            _busy = false;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Used only when the server sent no error text. Any status not listed, including 0 or 500,
    /// falls to the generic message.
    /// </summary>
    private static string FallbackFor(int status) => status switch
    {
        402 => "This needs an active plan.",
        403 => "Please verify your email, then try again.",
        404 => "We couldn't find that account or code.",
        409 => "That's already done.",
        429 => "Too many requests. Please wait a moment.",
        _ => "Something went wrong. Please try again.",
    };

    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(IsBusy));
        ToggleAllowNewFriendsCommand.RaiseCanExecuteChanged();
        GenerateFriendCodeCommand.RaiseCanExecuteChanged();
        SendRequestCommand.RaiseCanExecuteChanged();
        AcceptRequestCommand.RaiseCanExecuteChanged();
        DeclineRequestCommand.RaiseCanExecuteChanged();
        CancelRequestCommand.RaiseCanExecuteChanged();
        RemoveFriendCommand.RaiseCanExecuteChanged();
        EditDisplayNameCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Snapshot events may arrive off the UI thread; Refresh mutates Friends and must run on it.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Refresh);

    // ApplyRequests marshals to the UI thread itself.
    private void OnFriendRequestsChanged() => ApplyRequests();

    /// <summary>
    /// Only unhooks events; it does not wait for or cancel an action in flight.
    /// </summary>
    public void Dispose()
    {
        _data.SnapshotUpdated -= OnSnapshotUpdated;
        _data.FriendRequestsChanged -= OnFriendRequestsChanged;
        _data.CapabilitiesChanged -= OnSnapshotUpdated;
    }
}
