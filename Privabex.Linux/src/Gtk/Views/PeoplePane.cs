/*
 * Builds a pane with two pages in a Stack. The "list" page shows status, friend requests, friends,
 * pending invites, adding a friend, the friend code, the allow-requests switch, sharing settings
 * and shared projects. The "detail" page shows one shared project's members, tasks and activity.
 * Every rebuild clears its box and recreates all widgets from current view-model and shell state,
 * so the widgets keep no state of their own. Change events from the friends view model and the
 * head data's snapshot are queued through UiDispatcher.Post into RebuildList or Refresh.
 * OpenShared sets _openShared and a fresh activity feed before RebuildDetail runs, and unrealize
 * disposes the feed and any owned friends view model.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Gdk;
using Gtk;
using GObject;
using BravelyAccountGtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;
using Task = Privabex.Sync.Models.TLTask;
using Box = Gtk.Box;
using Button = Gtk.Button;
using CheckButton = Gtk.CheckButton;
using Entry = Gtk.Entry;
using Label = Gtk.Label;
using ScrolledWindow = Gtk.ScrolledWindow;
using Widget = Gtk.Widget;
using Window = Gtk.Window;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// People: the friends list and the shared-projects panel, over the friends
/// domain and the shared-domain sharing operations.
/// </summary>
internal sealed class PeoplePane : Box
{
    private readonly MainWindowViewModel _shell;
    private readonly FriendsViewModel _friends;
    /// <summary>
    /// True only when the constructor built its own FriendsViewModel from head data. Only then does
    /// unrealize dispose it; the shell's FriendsVm is borrowed and left undisposed.
    /// </summary>
    private readonly bool _ownsFriends;
    /// <summary>
    /// Holds two named pages, "list" and "detail". Refresh compares the visible name to decide
    /// whether the detail page must be redrawn.
    /// </summary>
    private readonly Stack _stack;
    private readonly Box _listBox;
    private readonly Box _detailBox;
    /// <summary>
    /// The shared project last opened. It stays set after Back, but Refresh redraws the detail page
    /// only while "detail" is the visible page.
    /// </summary>
    private SharedProject? _openShared;
    /// <summary>
    /// The activity feed for _openShared. It is replaced on each OpenShared and disposed on
    /// unrealize, and is null when the shell returns none.
    /// </summary>
    private ActivityFeedViewModel? _activity;

    public PeoplePane(MainWindowViewModel shell) : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        _shell = shell;

        // With head data, the pane builds its own view model whose copy action puts text on the
        // default display's clipboard. Without head data it uses the shell's instance.
        if (shell.HeadData is { } head)
        {
            _friends = new FriendsViewModel(head, text =>
                Gdk.Display.GetDefault()?.GetClipboard().SetText(text));
            _ownsFriends = true;
        }
        else
        {
            _friends = shell.FriendsVm;
        }

        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        // GetRoot runs when a confirmation is requested, not now, so the dialog uses whatever
        // window holds the pane at that moment. When the view model is borrowed from the shell,
        // this also replaces the shell instance's Confirm hook.
        _friends.Confirm = request => SharingDialogs.ConfirmAsync(GetRoot() as Window, request);

        _stack = new Stack { Hexpand = true, Vexpand = true };

        var listScroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // Never scroll horizontally and scroll vertically only when needed, so width follows the
        // pane while long lists scroll.
        listScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _listBox = GtkUi.Box(Orientation.Vertical, 10);
        listScroll.SetChild(_listBox);
        _stack.AddNamed(listScroll, "list");

        var detailScroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        detailScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _detailBox = GtkUi.Box(Orientation.Vertical, 10);
        detailScroll.SetChild(_detailBox);
        _stack.AddNamed(detailScroll, "detail");
        _stack.SetVisibleChildName("list");

        Append(_stack);

        // Changes to the friends list go through Refresh, so an open detail page is redrawn too.
        // Request collections only affect the list page, so they rebuild just that.
        _friends.Friends.CollectionChanged += (_, _) => UiDispatcher.Post(Refresh);
        _friends.IncomingRequests.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildList);
        _friends.OutgoingRequests.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildList);
        // Only these property names trigger a list rebuild; any other property change is ignored
        // here.
        _friends.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(FriendsViewModel.StatusMessage):
                case nameof(FriendsViewModel.HasFriendCode):
                case nameof(FriendsViewModel.FriendCode):
                case nameof(FriendsViewModel.AllowNewFriends):
                case nameof(FriendsViewModel.DisplayNameValue):
                case nameof(FriendsViewModel.ShowInboxSharing):
                case nameof(FriendsViewModel.InboxSharingState):
                    UiDispatcher.Post(RebuildList);
                    break;
            }
        };

        // A snapshot update can change shared projects and friends, so it refreshes both pages.
        // The local function keeps one delegate instance so the same handler can be removed on
        // unrealize.
        if (_shell.HeadData is { } headData)
        {
            void OnSnapshot() => UiDispatcher.Post(Refresh);
            headData.SnapshotUpdated += OnSnapshot;
            OnUnrealize += (_, _) => headData.SnapshotUpdated -= OnSnapshot;
        }

        // Initial build, so the pane has content before any change event arrives.
        Refresh();

        // The pane is rebuilt on every sidebar visit; release the activity
        // feed it left open.
        OnUnrealize += (_, _) =>
        {
            _activity?.Dispose();
            _activity = null;
            // A borrowed view model belongs to the shell, so only an instance this pane created is
            // disposed.
            if (_ownsFriends)
            {
                _friends.Dispose();
            }
        };
    }

    private void Refresh()
    {
        // The detail page is redrawn first and only if a project is open and showing. The list is
        // always rebuilt.
        if (_openShared is not null && _stack.GetVisibleChildName() == "detail")
        {
            RebuildDetail();
        }
        RebuildList();
    }

    private void RebuildList()
    {
        // The whole list is recreated on each call; rows hold captured view-model objects, not
        // indexes.
        Clear(_listBox);

        if (_friends.HasStatusMessage)
        {
            var status = Label.New(_friends.StatusMessage);
            status.AddCssClass("td-muted");
            status.Halign = Align.Start;
            status.Xalign = 0;
            status.Wrap = true;
            _listBox.Append(status);
        }

        bool manage = _friends.CanManageFriends;

        // Incoming requests appear only when managing is allowed and at least one is pending; with
        // zero, no header is added.
        if (manage && _friends.IncomingRequests.Count > 0)
        {
            _listBox.Append(Header("Friend requests"));
            foreach (var request in _friends.IncomingRequests)
            {
                var captured = request;
                var row = Row();
                var pad = Pad(row);
                var who = GtkUi.Box(Orientation.Vertical, 1);
                who.Hexpand = true;
                var whoLabel = Label.New(request.IncomingLabel);
                whoLabel.Halign = Align.Start;
                whoLabel.Xalign = 0;
                who.Append(whoLabel);
                var whoSub = Label.New("wants to be friends");
                whoSub.AddCssClass("td-muted");
                whoSub.Halign = Align.Start;
                whoSub.Xalign = 0;
                who.Append(whoSub);
                pad.Append(who);
                var accept = Button.NewWithLabel("Accept");
                accept.AddCssClass("td-cta");
                accept.Valign = Align.Center;
                // Each button passes its own request object to the command.
                accept.OnClicked += (_, _) => _friends.AcceptRequestCommand.Execute(captured);
                pad.Append(accept);
                var decline = Button.NewWithLabel("Decline");
                decline.AddCssClass("td-ghost");
                decline.Valign = Align.Center;
                decline.OnClicked += (_, _) => _friends.DeclineRequestCommand.Execute(captured);
                pad.Append(decline);
                _listBox.Append(row);
            }
        }

        _listBox.Append(Header("Friends"));
        if (_friends.Friends.Count == 0)
        {
            var empty = Label.New("No friends yet.");
            empty.AddCssClass("td-muted");
            empty.Halign = Align.Start;
            _listBox.Append(empty);
        }
        foreach (var friend in _friends.Friends)
        {
            var captured = friend;
            var row = Row();
            var pad = Pad(row);
            var text = GtkUi.Box(Orientation.Vertical, 1);
            text.Hexpand = true;
            // Falls back from display name to email to the literal "Friend". For example, an empty
            // display name with a null email shows "Friend".
            var name = Label.New(!string.IsNullOrEmpty(friend.DisplayName) ? friend.DisplayName! : friend.Email ?? "Friend");
            name.Halign = Align.Start;
            name.Xalign = 0;
            text.Append(name);
            // Shows "Code " plus the friend code when there is one, otherwise the email, otherwise
            // an empty label.
            var detail = Label.New(!string.IsNullOrEmpty(friend.FriendCode) ? "Code " + friend.FriendCode : friend.Email ?? "");
            detail.AddCssClass("td-muted");
            detail.Halign = Align.Start;
            detail.Xalign = 0;
            text.Append(detail);
            if (!string.IsNullOrEmpty(friend.FriendsSinceLabel))
            {
                var since = Label.New(friend.FriendsSinceLabel!);
                since.AddCssClass("td-muted");
                since.Halign = Align.Start;
                since.Xalign = 0;
                text.Append(since);
            }
            pad.Append(text);
            if (manage)
            {
                var remove = Button.NewFromIconName("user-trash-symbolic");
                remove.AddCssClass("td-flat");
                remove.Valign = Align.Center;
                GtkA11y.Name(remove, "Remove friend");
                remove.OnClicked += (_, _) => _friends.RemoveFriendCommand.Execute(captured);
                pad.Append(remove);
            }
            _listBox.Append(row);
        }

        if (manage && _friends.OutgoingRequests.Count > 0)
        {
            _listBox.Append(Header("Pending invites"));
            foreach (var request in _friends.OutgoingRequests)
            {
                var captured = request;
                var row = Row();
                var pad = Pad(row);
                var who = GtkUi.Box(Orientation.Vertical, 1);
                who.Hexpand = true;
                var whoLabel = Label.New(request.OutgoingLabel);
                whoLabel.Halign = Align.Start;
                whoLabel.Xalign = 0;
                who.Append(whoLabel);
                var whoSub = Label.New("invite sent");
                whoSub.AddCssClass("td-muted");
                whoSub.Halign = Align.Start;
                whoSub.Xalign = 0;
                who.Append(whoSub);
                pad.Append(who);
                var cancel = Button.NewWithLabel("Cancel");
                cancel.AddCssClass("td-ghost");
                cancel.Valign = Align.Center;
                cancel.OnClicked += (_, _) => _friends.CancelRequestCommand.Execute(captured);
                pad.Append(cancel);
                _listBox.Append(row);
            }
        }

        if (manage)
        {
            _listBox.Append(Header("Add a friend"));
            var add = GtkUi.Box(Orientation.Horizontal, 8);
            var entry = new Entry { Hexpand = true };
            entry.AddCssClass("td-input");
            entry.SetPlaceholderText("Email or friend code");
            // Restores text typed before a rebuild, because the view model kept it through the
            // notify handler below.
            entry.SetText(_friends.NewFriendInput);
            entry.OnNotify += (_, e) =>
            {
                // Every edit to the "text" property is copied into NewFriendInput, so a rebuild
                // triggered by another change does not lose typed input.
                if (e.Pspec.GetName() == "text") _friends.NewFriendInput = entry.GetText();
            };
            entry.OnActivate += (_, _) =>
            {
                // Enter and the Send button both push the entry's current text before running the
                // command with a null parameter.
                _friends.NewFriendInput = entry.GetText();
                _friends.SendRequestCommand.Execute(null);
            };
            add.Append(entry);
            var send = Button.NewWithLabel("Send");
            send.AddCssClass("td-cta");
            send.OnClicked += (_, _) =>
            {
                _friends.NewFriendInput = entry.GetText();
                _friends.SendRequestCommand.Execute(null);
            };
            add.Append(send);
            _listBox.Append(add);
        }
        else
        {
            var manageUnavailable = Label.New(_friends.ManageUnavailableNotice);
            manageUnavailable.AddCssClass("td-muted");
            manageUnavailable.Halign = Align.Start;
            manageUnavailable.Xalign = 0;
            manageUnavailable.Wrap = true;
            manageUnavailable.MarginTop = 2;
            _listBox.Append(manageUnavailable);
        }

        _listBox.Append(Header("Your friend code"));
        if (_friends.HasFriendCode)
        {
            var row = Row();
            var pad = Pad(row);
            var code = Label.New(_friends.FriendCode);
            code.AddCssClass("td-h3");
            code.Halign = Align.Start;
            code.Xalign = 0;
            code.Hexpand = true;
            code.Selectable = true;
            pad.Append(code);
            var copy = Button.NewWithLabel("Copy");
            copy.AddCssClass("td-ghost");
            copy.Valign = Align.Center;
            copy.OnClicked += (_, _) =>
            {
                _friends.CopyFriendCodeCommand.Execute(null);
                // Only this widget's label changes; the next rebuild creates a fresh "Copy"
                // button.
                copy.SetLabel("Copied");
            };
            pad.Append(copy);
            _listBox.Append(row);
        }
        else
        {
            var none = Label.New(_friends.NoFriendCodeNotice);
            none.AddCssClass("td-muted");
            none.Halign = Align.Start;
            none.Xalign = 0;
            none.Wrap = true;
            _listBox.Append(none);
            if (manage)
            {
                var generate = Button.NewWithLabel("Generate friend code");
                generate.AddCssClass("td-ghost");
                generate.Halign = Align.Start;
                generate.MarginTop = 4;
                // Sensitivity is read once at build time and only changes when a later rebuild
                // runs.
                generate.SetSensitive(_friends.GenerateFriendCodeCommand.CanExecute(null));
                generate.OnClicked += (_, _) => _friends.GenerateFriendCodeCommand.Execute(null);
                _listBox.Append(generate);
            }
        }

        var allowRow = GtkUi.Box(Orientation.Horizontal, 8);
        allowRow.MarginTop = 4;
        var allowLabel = Label.New("Allow new friend requests");
        allowLabel.Halign = Align.Start;
        allowLabel.Xalign = 0;
        allowLabel.Hexpand = true;
        allowLabel.Wrap = true;
        allowRow.Append(allowLabel);
        var allowSwitch = new Switch { Valign = Align.Center };
        allowSwitch.SetActive(_friends.AllowNewFriends);
        // The command gets the requested new state. Returning false leaves GTK's default handling
        // in place, so the switch takes that state.
        allowSwitch.OnStateSet += (_, e) =>
        {
            _friends.ToggleAllowNewFriendsCommand.Execute(e.State);
            return false;
        };
        allowRow.Append(allowSwitch);
        _listBox.Append(allowRow);

        _listBox.Append(Header("Sharing"));
        _listBox.Append(SettingRow(_friends.DisplayNameLabel, _friends.DisplayNameValue, "Edit",
            () => _friends.EditDisplayNameCommand.Execute(null)));
        if (_friends.ShowInboxSharing)
        {
            // The inbox row's state text and button label come from the view model. The shell may
            // return no view model, in which case nothing opens.
            _listBox.Append(SettingRow("Inbox", _friends.InboxSharingState, _friends.InboxSharingAction,
                () =>
                {
                    if (_shell.CreateShareInbox() is { } vm) ShareProjectDialog.Open(GetRoot() as Window, vm);
                }));
        }

        // Read from the shell at rebuild time, so changes reach this section through
        // snapshot-driven Refresh.
        var shared = _shell.SharedProjects;
        _listBox.Append(Header("Shared projects"));
        if (shared.Count == 0)
        {
            var none = Label.New("No shared projects yet. To share one, open its menu in Projects and choose Share…");
            none.AddCssClass("td-muted");
            none.Halign = Align.Start;
            none.Xalign = 0;
            none.Wrap = true;
            _listBox.Append(none);
        }
        foreach (var sp in shared)
        {
            var captured = sp;
            var row = Row();
            var pad = Pad(row);
            var text = GtkUi.Box(Orientation.Vertical, 1);
            text.Hexpand = true;
            var name = Label.New(sp.Name);
            name.Halign = Align.Start;
            name.Xalign = 0;
            text.Append(name);
            // Singular or plural per count. One member and three tasks gives "1 member · 3 tasks";
            // this count includes deleted tasks, which the detail page filters out.
            var detail = Label.New($"{sp.Members.Count} member{(sp.Members.Count == 1 ? "" : "s")} · {sp.Tasks.Count} task{(sp.Tasks.Count == 1 ? "" : "s")}");
            detail.AddCssClass("td-muted");
            detail.Halign = Align.Start;
            detail.Xalign = 0;
            text.Append(detail);
            pad.Append(text);
            // Button 1 is the primary mouse button; the detail opens when it is released on the
            // card.
            var click = GestureClick.New();
            click.SetButton(1);
            click.OnReleased += (_, _) => OpenShared(captured);
            row.AddController(click);
            _listBox.Append(row);
        }
    }

    private void OpenShared(SharedProject sp)
    {
        _openShared = sp;
        // Own the feed for as long as the detail shows: the pane rebuilds on
        // every sidebar visit, which would otherwise leak one per click.
        _activity?.Dispose();
        // Any previous feed is disposed before a new one is created for this project id, so at
        // most one feed is held at a time.
        _activity = _shell.CreateActivityFeed(sp.Id);
        if (_activity is not null)
        {
            // New activity events redraw the detail page through the dispatcher.
            _activity.Events.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildDetail);
        }
        RebuildDetail();
        _stack.SetVisibleChildName("detail");
    }

    private void RebuildDetail()
    {
        if (_openShared is null)
        {
            return;
        }

        // Refresh from the latest snapshot if the shared project moved.
        var sp = _shell.SharedProjects.FirstOrDefault(p => p.Id == _openShared.Id) ?? _openShared;
        _openShared = sp;

        Clear(_detailBox);

        var backRow = GtkUi.Box(Orientation.Horizontal, 8);
        var back = Button.NewFromIconName("go-previous-symbolic");
        back.AddCssClass("td-flat");
        GtkA11y.Name(back, "Back");
        back.OnClicked += (_, _) => _stack.SetVisibleChildName("list");
        backRow.Append(back);
        var title = Label.New(sp.Name);
        title.AddCssClass("td-h2");
        title.Halign = Align.Start;
        title.Hexpand = true;
        backRow.Append(title);
        // Shows "Manage sharing" only when head data says the caller owns the project. Null head
        // data makes the comparison null, which is not true, so the label is "Sharing".
        var manage = Button.NewWithLabel(_shell.HeadData?.IsCallerUid(ShareProjectViewModel.OwnerUidOf(sp)) == true
            ? "Manage sharing"
            : "Sharing");
        manage.AddCssClass("td-ghost");
        manage.Valign = Align.Center;
        manage.OnClicked += (_, _) =>
        {
            // A minimal Project with only Id and Name is built to ask the shell for a sharing view
            // model; a null result opens nothing.
            var vm = _shell.CreateShareProject(new Project { Id = sp.Id, Name = sp.Name });
            if (vm is not null) ShareProjectDialog.Open(GetRoot() as Window, vm);
        };
        backRow.Append(manage);
        _detailBox.Append(backRow);

        _detailBox.Append(Header("Members"));
        foreach (var member in sp.Members)
        {
            var name = !string.IsNullOrEmpty(member.DisplayName) ? member.DisplayName! : member.Email ?? "Member";
            var row = Label.New(name + (member.IsOwner ? "  · owner" : ""));
            row.AddCssClass("td-muted");
            row.Halign = Align.Start;
            row.Xalign = 0;
            _detailBox.Append(row);
        }

        var perms = sp.Permissions;

        _detailBox.Append(Header("Tasks"));
        var addRow = GtkUi.Box(Orientation.Horizontal, 8);
        // The add row is built but hidden when the permissions do not allow adding.
        addRow.Visible = SharedPermissionGate.CanAdd(perms);
        var entry = new Entry { Hexpand = true };
        entry.AddCssClass("td-input");
        entry.SetPlaceholderText("Add a shared task…");
        void Submit()
        {
            var newTitle = entry.GetText().Trim();
            // An empty title after trimming, or no task service, returns without creating a task
            // and leaves the entry as typed.
            if (newTitle.Length == 0 || _shell.HeadTasks is not { } tasks) return;
            var now = DateTimeOffset.UtcNow;
            tasks.CreateAsync(new Task
                {
                    Id = System.Guid.NewGuid().ToString(), Title = newTitle, ProjectId = sp.Id,
                    KanbanColumn = "todo",
                    SortOrder = sp.Tasks.Count(t => !t.IsDeleted), CreatedAt = now, UpdatedAt = now
                });
            entry.SetText("");
        }
        entry.OnActivate += (_, _) => Submit();
        addRow.Append(entry);
        var addButton = Button.NewWithLabel("Add");
        addButton.AddCssClass("td-cta");
        addButton.OnClicked += (_, _) => Submit();
        addRow.Append(addButton);
        _detailBox.Append(addRow);

        // Deleted tasks are skipped; the rest keep the order of sp.Tasks.
        foreach (var task in sp.Tasks.Where(t => !t.IsDeleted))
        {
            var captured = task;
            var row = Row();
            var pad = Pad(row);
            var check = new CheckButton { Valign = Align.Center };
            check.SetActive(task.IsCompleted);
            // Without complete permission the checkbox still shows the task's state but cannot be
            // toggled.
            check.SetSensitive(SharedPermissionGate.CanComplete(perms));
            GtkA11y.SetLabel(check, task.Title);
            GtkA11y.SetDescription(check, task.IsCompleted ? "Mark incomplete" : "Mark complete");
            // Passes the task captured for this row; the returned task is not awaited.
            check.OnToggled += (_, _) => _shell.HeadTasks?.ToggleCompleteAsync(captured);
            pad.Append(check);
            var label = Label.New("");
            // The title is applied as markup through TaskTitleMarkup rather than as plain label
            // text.
            TaskTitleMarkup.Apply(label, task.Title);
            TaskTitleMarkup.WireOpen(label);
            label.Halign = Align.Start;
            label.Xalign = 0;
            label.Hexpand = true;
            label.Wrap = true;
            if (task.IsCompleted) label.AddCssClass("td-muted");
            pad.Append(label);
            var delete = Button.NewFromIconName("user-trash-symbolic");
            delete.AddCssClass("td-flat");
            // The delete button exists for every task but is visible only with edit permission.
            delete.Visible = SharedPermissionGate.CanEdit(perms);
            GtkA11y.Name(delete, "Delete " + task.Title);
            delete.OnClicked += (_, _) =>
            {
                if (_shell.HeadTasks is { } s)
                {
                    // Deletion runs only from the confirmation callback, using the prompt the task
                    // service builds for this task.
                    TaskDeleteConfirm.Show(this, s.DeletePromptFor(captured),
                        () => s.DeleteAsync(captured));
                }
            };
            pad.Append(delete);
            _detailBox.Append(row);
        }

        _detailBox.Append(Header("Activity"));
        // The feed may be null when the shell did not create one; it is passed to Fill unchanged.
        ActivityFeedWidget.Fill(_detailBox, _activity);
    }

    /// <summary>
    /// Builds a card with the label on the left, the value right-aligned and ellipsized at the end
    /// so it takes spare width, and an action button. The tooltip joins action and label, so "Edit"
    /// with "Name" gives "Edit Name".
    /// </summary>
    private static Widget SettingRow(string label, string value, string action, System.Action onAction)
    {
        var row = Row();
        var pad = Pad(row);
        var name = Label.New(label);
        name.Halign = Align.Start;
        name.Xalign = 0;
        pad.Append(name);
        var state = Label.New(value);
        state.AddCssClass("td-muted");
        state.Halign = Align.End;
        state.Xalign = 1;
        state.Hexpand = true;
        state.Ellipsize = Pango.EllipsizeMode.End;
        pad.Append(state);
        var button = Button.NewWithLabel(action);
        button.AddCssClass("td-ghost");
        button.Valign = Align.Center;
        button.SetTooltipText(action + " " + label);
        button.OnClicked += (_, _) => onAction();
        pad.Append(button);
        return row;
    }

    private static Widget Header(string text)
    {
        // Uppercased with invariant culture, so "Friends" becomes "FRIENDS" whatever the locale.
        var label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.MarginTop = 8;
        return label;
    }

    /// <summary>
    /// A card-styled horizontal box. Callers put content in the box that Pad returns, not in the
    /// card itself.
    /// </summary>
    private static Box Row()
    {
        var row = GtkUi.Box(Orientation.Horizontal, 10);
        row.AddCssClass("td-card");
        return row;
    }

    /// <summary>
    /// Appends an inner padded box to the card and returns it, so the card's styling wraps the 12
    /// and 9 pixel margins.
    /// </summary>
    private static Box Pad(Box card)
    {
        var box = GtkUi.Box(Orientation.Horizontal, 10);
        box.MarginStart = 12;
        box.MarginEnd = 12;
        box.MarginTop = 9;
        box.MarginBottom = 9;
        box.Hexpand = true;
        card.Append(box);
        return box;
    }

    private static void Clear(Box box)
    {
        // The next sibling is read before removing each child, because a removed child no longer
        // links to the rest of the box.
        var child = box.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }
}
