/*
 * Runs the share step that follows project creation: the constructor builds one row per friend,
 * and AddAsync is called per row to share the project and add that friend as a member. All adds
 * share the step's state (_busy, _shared, _sharedId, _added), and _busy lets only one add run at a
 * time. A row moves from Add to Adding, then to Added on success or back to Add on failure.
 * Failures never throw out of AddAsync; they become StatusMessage text and a log entry.
 */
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

/// <summary>The second step of new project: the project that was just created is shared with
/// friends, each added with full permissions.</summary>
///
/// <remarks>
/// The project is shared the moment the first friend is added, not when the step closes, so
/// leaving before anyone is added shares nothing.
/// </remarks>
public sealed class NewProjectShareStepModel : ViewModelBase
{
    /// <summary>The step heading.</summary>
    public const string Title = "Share Project";

    public const string ProjectCreated = "Project created";
    public const string ShareWithFriends = "Share with Friends";
    public const string NoFriendsTitle = "No friends yet";
    public const string NoFriendsHint = "Add friends from Friends in the sidebar to share projects.";
    public const string DoneLabel = "Done";
    public const string BackLabel = "Back";

    /// <summary>
    /// Shown by AddAsync when CanShare is false, before any row or busy state changes.
    /// </summary>
    public const string Unavailable = "Sharing isn't available right now. Please make sure you're signed in.";
    public const string SomethingWentWrong = "Something went wrong. Please try again.";

    private readonly PrivabexDataService _data;
    private bool _busy;
    private bool _shared;
    /// <summary>
    /// The id that members are added to, set by the first successful share and reused by every
    /// later add.
    /// </summary>
    private string? _sharedId;
    /// <summary>
    /// Counts successful member adds only, so AddedText stays null after failed attempts.
    /// </summary>
    private int _added;
    private string? _statusMessage;

    public NewProjectShareStepModel(PrivabexDataService data, Project project)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        Project = project ?? throw new ArgumentNullException(nameof(project));
        // Friends with a null or empty UserId get no row, so every row has an id to pass to
        // AddMemberAsync.
        Friends = new ObservableCollection<NewProjectFriendRow>(
            data.Friends.Where(f => !string.IsNullOrEmpty(f.UserId)).Select(f => new NewProjectFriendRow(f)));
    }

    /// <summary>How many were added, "1 friend added" and "2 friends added".</summary>
    public static string AddedLine(int count) =>
        count == 1 ? "1 friend added with full permissions." : $"{count} friends added with full permissions.";

    public Project Project { get; }
    public string ProjectName => Project.Name;
    public string IconEmoji => ProjectAppearance.EmojiForIcon(Project.Icon);

    /// <summary>The project's colour as hex.</summary>
    public string ColorHex => ProjectAppearance.HexForColor(Project.Color);

    public ObservableCollection<NewProjectFriendRow> Friends { get; }
    public bool HasFriends => Friends.Count > 0;
    public bool CanShare => _data.CanCollaborate;
    public bool IsShared => _shared;
    public int AddedCount => _added;

    /// <summary>The done line, hidden until somebody was added.</summary>
    public string? AddedText => _added == 0 ? null : AddedLine(_added);

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (!SetField(ref _statusMessage, value)) return;
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);
    public bool IsBusy => _busy;

    /// <summary>Back is the way out before anyone is added. After the first add the project is
    /// already shared, so back is disabled.</summary>
    public bool CanGoBack => !_shared && !_busy;

    public async Task AddAsync(NewProjectFriendRow row)
    {
        // Silently ignores a null row, a row that is not in the Add state, a call while another
        // add runs, and a row that is not in this step's own list.
        if (row == null || !row.CanAdd || _busy || !Friends.Contains(row)) return;
        if (!CanShare)
        {
            StatusMessage = Unavailable;
            return;
        }
        // Busy is set before the first await so CanGoBack turns false while the share and add are
        // in flight.
        SetBusy(true);
        StatusMessage = null;
        row.State = NewProjectFriendState.Adding;
        var added = false;
        try
        {
            // The first add shares the project; later adds reuse the shared id.
            if (!_shared)
            {
                // When display names cannot be ensured, the try block returns with no status
                // message; finally still resets the row to Add and clears busy, and nothing is
                // shared.
                if (!await _data.DisplayNames.EnsureAsync().ConfigureAwait(true)) return;
                _sharedId = await _data.ShareProjectAsync(Project.Id, Project.Name).ConfigureAwait(true);
                // A null or empty shared id from the service falls back to the project's own id.
                if (string.IsNullOrEmpty(_sharedId)) _sharedId = Project.Id;
                // Set only after ShareProjectAsync returned, so if sharing throws, the next add
                // tries sharing again.
                _shared = true;
                OnPropertyChanged(nameof(IsShared));
                _data.TrackSharing("project_shared", new Dictionary<string, object?> { ["kind"] = "project" });
            }
            var friend = row.Friend;
            // A blank display name is sent as null; the member always gets every permission.
            await _data.AddMemberAsync(_sharedId!, friend.UserId,
                string.IsNullOrWhiteSpace(friend.DisplayName) ? null : friend.DisplayName,
                friend.Email, SharingPermissions.All()).ConfigureAwait(true);
            _data.TrackSharing("member_added");
            added = true;
            _added++;
            OnPropertyChanged(nameof(AddedCount));
            OnPropertyChanged(nameof(AddedText));
        }
        catch (SyncException ex) when (ex.Status > 0 || !string.IsNullOrWhiteSpace(ex.ServerError))
        {
            // Server error text wins; otherwise the message comes from the status, for example a
            // status of 403 with no server text uses FallbackFor(403).
            StatusMessage = !string.IsNullOrWhiteSpace(ex.ServerError) ? ex.ServerError! : ShareProjectViewModel.FallbackFor(ex.Status);
            AppLog.Warn("collab", $"New project share step failed (status={ex.Status}).", ex);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                                        or TimeoutException or SyncException or System.IO.IOException)
        {
            // A SyncException that reaches here has status 0 or less and no server text, so it is
            // reported as offline together with network, timeout and IO failures.
            StatusMessage = "You're offline. This needs a connection. Nothing has changed.";
            AppLog.Warn("collab", "New project share step could not reach the server.", ex);
        }
        catch (Exception ex)
        {
            StatusMessage = SomethingWentWrong;
            AppLog.Warn("collab", "New project share step threw.", ex);
        }
        finally
        {
            // If sharing succeeded but the member add failed, the row returns to Add for a retry
            // while _shared stays true, so Back remains disabled.
            row.State = added ? NewProjectFriendState.Added : NewProjectFriendState.Add;
            SetBusy(false);
        }
    }

    /// <summary>
    /// CanGoBack depends on _busy, so both notifications are raised on every change.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanGoBack));
    }
}

/// <summary>One friend in the second step.</summary>
public sealed class NewProjectFriendRow : ViewModelBase
{
    private NewProjectFriendState _state;

    public NewProjectFriendRow(Friend friend)
    {
        Friend = friend ?? throw new ArgumentNullException(nameof(friend));
        // Falls back from trimmed display name to trimmed email to "Friend"; with a blank display
        // name and an email, Name is the email and Email below is null, so the address is not
        // shown twice.
        Name = !string.IsNullOrWhiteSpace(friend.DisplayName) ? friend.DisplayName.Trim()
            : !string.IsNullOrWhiteSpace(friend.Email) ? friend.Email!.Trim() : "Friend";
        var named = !string.IsNullOrWhiteSpace(friend.DisplayName);
        Email = named && !string.IsNullOrWhiteSpace(friend.Email) ? friend.Email!.Trim() : null;
        // With the fallbacks above, "friend" as a name would give "F".
        Initial = Name.Length > 0 ? char.ToUpperInvariant(Name[0]).ToString() : "?";
    }

    public Friend Friend { get; }
    public string Name { get; }
    public string? Email { get; }
    public string Initial { get; }

    public NewProjectFriendState State
    {
        get => _state;
        internal set
        {
            // Every property derived from the state is notified, since the view binds to them
            // rather than to State.
            if (!SetField(ref _state, value)) return;
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(IsAdding));
            OnPropertyChanged(nameof(IsAdded));
            OnPropertyChanged(nameof(Glyph));
            OnPropertyChanged(nameof(AccessibleName));
        }
    }

    public bool CanAdd => _state == NewProjectFriendState.Add;
    public bool IsAdding => _state == NewProjectFriendState.Adding;
    public bool IsAdded => _state == NewProjectFriendState.Added;
    public string Glyph => _state switch { NewProjectFriendState.Adding => "…", NewProjectFriendState.Added => "✓", _ => "+" };

    /// <summary>Screen readers announce the action and who it is for, not the look of the button.</summary>
    public string AccessibleName => _state switch
    {
        NewProjectFriendState.Adding => "Adding " + Name,
        NewProjectFriendState.Added => Name + " added",
        _ => "Add " + Name,
    };
}
