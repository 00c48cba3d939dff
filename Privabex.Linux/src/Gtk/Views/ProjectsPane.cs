/*
 * Builds the Projects tab for the GTK shell. An outer stack switches between the project area and
 * the People page, and an inner stack inside the project area switches between the grouped project
 * list and one project's detail page. The list is regenerated wholesale from
 * ProjectsViewModel.Sections whenever the sections, the inbox badge or the theme change, and
 * QueueRebuild folds bursts of those notifications into one posted rebuild. Rows offer
 * click-to-open, right-click and options popover menus, plus drag-and-drop reordering that asks
 * the view model whether each drop is allowed. The pane also assembles the modal Project Settings
 * window by hand, binding each widget to a ProjectSettingsViewModel property and mirroring later
 * property changes back through UiDispatcher.Post.
 */
using BravelyAccountGtk;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.App.ViewModels;
using Gtk;
using GObject;
using Pango;

namespace Privabex.Linux.Gtk.Views;

/// Projects tab: the project list (with inline detail editing) or one project's detail.
internal sealed class ProjectsPane : Box
{
    /// <summary>
    /// Public constant. Within this pane it titles the Sharing section of the Project Settings
    /// window.
    /// </summary>
    public const string SharingTitle = "Sharing";

    private readonly MainWindowViewModel _shell;
    private readonly ProjectsViewModel _vm;
    private readonly Stack _outerStack;
    private readonly Stack _projStack;
    private readonly Box _projList;
    private readonly Box _detailHost;
    /// <summary>
    /// Detail view model for the project shown on the detail page. The pane owns it: the previous
    /// one is disposed before each new one is created, and again on unrealize.
    /// </summary>
    private ProjectDetailViewModel? _detail;
    private Label _status;
    /// <summary>
    /// True while a rebuild has been posted but has not run yet. QueueRebuild checks it so that
    /// several notifications in a row produce a single rebuild.
    /// </summary>
    private bool _rebuildQueued;

    /// Width of the right-hand slot in each row. The reorder and options
    /// buttons both sit inside it so their right edges share a line.
    private const int TrailingSlotWidth = 36;

    /// <summary>
    /// The page built for _detail. It is set to null whenever the detail host is cleared, so
    /// ShowProjectNote only forwards to a page that belongs to the current detail.
    /// </summary>
    private ProjectPagePane? _page;

    public ProjectsPane(MainWindowViewModel shell) : base(GtkUi.NoArgs)
    {
        _shell = shell;
        _vm = shell.ProjectsVm;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);

        Hexpand = true;
        Vexpand = true;

        // The outer stack holds "projects" (the list/detail stack) and "people" (the sharing
        // page). ShowsSharing and ShowsList compare against these child names, so renaming a page
        // means updating those properties too.
        _outerStack = new Stack { Hexpand = true, Vexpand = true };

        var projects = GtkUi.Box(Orientation.Vertical, 10);
        projects.Hexpand = true;
        projects.Vexpand = true;
        _projStack = new Stack { Hexpand = true, Vexpand = true };

        var list = GtkUi.Box(Orientation.Vertical, 10);
        _status = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            Wrap = true,
            Visible = false,
        };
        _status.AddCssClass("td-muted");
        // The status label sits above the scroller, inside the list page only, and stays hidden
        // until the view model reports a status message.
        list.Append(_status);

        // This is a named method rather than a lambda like the other handlers, so OnUnrealize can
        // detach it again.
        _vm.PropertyChanged += OnVmStatusChanged;

        var scroller = new ScrolledWindow
        {
            Hexpand = true,
            Vexpand = true,
        };
        // Horizontal scrolling is off, so rows are held to the pane width and long project names
        // ellipsize instead of widening the list.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);

        _projList = GtkUi.Box(Orientation.Vertical, 8);
        _projList.MarginBottom = 16;
        scroller.SetChild(_projList);
        list.Append(scroller);

        _projStack.AddNamed(list, "list");

        // Detail: the project's own content, rebuilt for each selection.
        var detail = GtkUi.Box(Orientation.Vertical, 0);
        _detailHost = GtkUi.Box(Orientation.Vertical, 10);
        _detailHost.Hexpand = true;
        _detailHost.Vexpand = true;
        detail.Append(_detailHost);
        _projStack.AddNamed(detail, "detail");

        // The inner stack starts on the list page. Nothing can have subscribed to ViewChanged
        // while the constructor runs, so this call only sets the page.
        ShowProjects("list");
        projects.Append(_projStack);
        _outerStack.AddNamed(projects, "projects");

        // Sharing replaces the whole project page.
        var sharing = GtkUi.Box(Orientation.Vertical, 10);
        var back = GtkUi.Box(Orientation.Horizontal, 8);
        var backButton = Button.NewFromIconName("go-previous-symbolic");
        backButton.AddCssClass("td-flat");
        GtkA11y.Name(backButton, "Back to projects");
        backButton.TooltipText = "Back to projects";
        backButton.OnClicked += (_, _) => ShowOuter("projects");
        back.Append(backButton);
        sharing.Append(back);
        // The People page is built once here and kept in the stack; ShowSharing only switches to
        // it and never recreates it.
        sharing.Append(new PeoplePane(shell));
        _outerStack.AddNamed(sharing, "people");

        _outerStack.SetVisibleChildName("projects");
        Append(_outerStack);

        // The list rebuilds when the sections or the inbox badge change.
        _vm.Sections.CollectionChanged += (_, _) => QueueRebuild();
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.InboxBadge))
            {
                QueueRebuild();
            }
        };
        // The first build runs synchronously so the list is filled before the pane is first shown.
        // Later changes go through QueueRebuild.
        RebuildList();

        // IconTile bakes the current accent color into inline CSS when a row is built. The theme
        // hook therefore rebuilds the list so the new accent is picked up, and it is attached only
        // while the pane is realized.
        OnRealize += (_, _) =>
        {
            PrivabexTheme.Applied += QueueRebuild;
            QueueRebuild();
        };
        // Unrealize detaches the theme and status handlers and disposes the detail model. The
        // Sections and shell handlers attached in the constructor stay attached.
        OnUnrealize += (_, _) =>
        {
            PrivabexTheme.Applied -= QueueRebuild;
            _vm.PropertyChanged -= OnVmStatusChanged;
            _detail?.Dispose();
            _detail = null;
        };
    }

    /// <summary>
    /// Only StatusMessage changes matter here. The posted callback reads the message and
    /// HasStatusMessage when it runs, not when the event fired, and shows a null message as empty
    /// text.
    /// </summary>
    private void OnVmStatusChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProjectsViewModel.StatusMessage))
        {
            return;
        }

        UiDispatcher.Post(() =>
        {
            _status.SetText(_vm.StatusMessage ?? string.Empty);
            _status.Visible = _vm.HasStatusMessage;
        });
    }

    /// <summary>
    /// Both stack switches raise ViewChanged after switching, even when the named page was already
    /// visible.
    /// </summary>
    private void ShowOuter(string name)
    {
        _outerStack.SetVisibleChildName(name);
        ViewChanged?.Invoke();
    }

    private void ShowProjects(string name)
    {
        _projStack.SetVisibleChildName(name);
        ViewChanged?.Invoke();
    }

    /// Raised whenever the visible page changes.
    public event Action? ViewChanged;

    /// Whether the People page replaces the project list.
    public bool ShowsSharing => _outerStack.GetVisibleChildName() == "people";

    /// Whether the shell shows the project list or a project page. The People
    /// page carries its own list, so this is false there as well.
    public bool ShowsList => !ShowsSharing && _projStack.GetVisibleChildName() == "list";

    /// <summary>
    /// Covers both the list and any open project detail. The inner stack keeps its current page, so
    /// CloseSharing or the back button returns to whichever of the two was showing.
    /// </summary>
    public void ShowSharing()
    {
        ShowOuter("people");
    }

    /// Close the People page when it is showing.
    public void CloseSharing()
    {
        // When People is not showing this does nothing, so no ViewChanged is raised.
        if (ShowsSharing)
        {
            ShowOuter("projects");
        }
    }

    /// Mutations mark a rebuild and one runs after the notification settles.
    private void QueueRebuild()
    {
        if (_rebuildQueued)
        {
            return;
        }

        // Example: three notifications in one burst. The first sets the flag and posts; the next
        // two return early, and one RebuildList runs.
        _rebuildQueued = true;
        UiDispatcher.Post(() =>
        {
            // The flag is cleared before rebuilding. A change raised during or after this rebuild
            // therefore queues a fresh one instead of being dropped.
            _rebuildQueued = false;
            RebuildList();
        });
    }

    private void RebuildList()
    {
        // Every row widget is discarded and recreated, in this order: each section's header, the
        // Inbox row right after the first header only, then that section's project rows, and
        // finally the two add buttons. With no sections, only the add buttons appear.
        Clear(_projList);
        var first = true;

        foreach (var section in _vm.Sections)
        {
            _projList.Append(GroupHeader(section, first));
            if (first)
            {
                _projList.Append(InboxRow());
            }

            first = false;

            foreach (var row in section.Rows)
            {
                _projList.Append(ProjectRow(row));
            }
        }

        var newProject = AddRow("New Project", primary: true);
        newProject.MarginTop = 4;
        newProject.OnClicked += (_, _) =>
        {
            // The completion callback does nothing here. The list changes only when a Sections or
            // InboxBadge notification triggers a rebuild.
            NewProjectDialog.Show(this, _vm.NewProjectSheet(null), _ => { }, _vm.ShareStep);
        };

        _projList.Append(newProject);

        var newGroup = AddRow("New Project Group", primary: false);
        newGroup.OnClicked += (_, _) => PromptNewGroup();
        _projList.Append(newGroup);
    }

    /// The built-in Inbox row: icon tile, name and the whole-tree badge, in
    /// the Projects rows' typography. A press-release on the row opens the
    /// inbox.
    private Widget InboxRow()
    {
        var (card, row) = RowCard();
        row.Append(IconTile(ProjectAppearance.EmojiForIcon("tray.fill"), null));

        var name = Label.New("Inbox");
        name.AddCssClass("td-project-name");
        name.Halign = Align.Start;
        name.Xalign = 0f;
        name.Hexpand = true;
        row.Append(name);

        // The badge count is fixed into the label when the row is built. This is why the
        // constructor rebuilds the list on InboxBadge changes.
        if (_shell.ShowsInboxBadge)
        {
            var count = Label.New(_shell.InboxBadge.ToString());
            count.AddCssClass("td-project-count");
            count.Valign = Align.Center;
            row.Append(count);
        }

        // The chevron sits in a slot sized to TrailingSlotWidth. Its center then lines up with the
        // options buttons on project rows and group headers.
        var navigate = ViewsCss.Icon("›", 16, "go-next-symbolic", "pan-end-symbolic");
        navigate.AddCssClass("td-muted");
        var navigateSlot = GtkUi.Box(Orientation.Horizontal, 0);
        navigateSlot.WidthRequest = TrailingSlotWidth;
        navigateSlot.Hexpand = false;
        navigate.Halign = Align.Center;
        navigate.Hexpand = true;
        navigate.Valign = Align.Center;
        navigateSlot.Append(navigate);
        row.Append(navigateSlot);

        var open = GestureClick.New();
        open.SetButton(1);
        open.OnPressed += (_, _) => RowDrag.Pressed();
        // The inbox opens on release, and only when RowDrag.MayOpen is true after the press was
        // registered with RowDrag.Pressed; a press alone never navigates.
        open.OnReleased += (_, _) =>
        {
            if (RowDrag.MayOpen)
            {
                _shell.SelectTaskSubsectionCommand.Execute(SidebarSection.Inbox);
            }
        };
        card.AddController(open);
        return card;
    }

    // The row card shared by inbox and project rows.
    private static (Box card, Box row) RowCard()
    {
        // The outer card carries the row CSS classes and receives gesture controllers. The inner
        // row, with margins 12 start, 8 end and 6 above and below, is returned separately so
        // callers append their content into it.
        var card = GtkUi.Box(Orientation.Horizontal, 0);
        card.AddCssClass("td-card");
        card.AddCssClass("td-project-row");
        var row = GtkUi.Box(Orientation.Horizontal, 12);
        row.MarginStart = 12;
        row.MarginEnd = 8;
        row.MarginTop = 6;
        row.MarginBottom = 6;
        row.Hexpand = true;
        row.Valign = Align.Center;
        card.Append(row);
        return (card, row);
    }

    /// Shared icon tile for Inbox and project rows: a project's own color
    /// tints the tile more strongly than the accent used without one.
    private static Widget IconTile(string emoji, string? colorHex)
    {
        var tile = GtkUi.Box(Orientation.Horizontal, 0);
        tile.AddCssClass("td-icon-tile");
        tile.Valign = Align.Center;
        tile.Hexpand = false;
        tile.WidthRequest = 32;
        tile.HeightRequest = 32;
        // Example: a row with its own color gives alpha(that color, 0.22). A row without one gets
        // alpha(theme accent, 0.14), read from the live theme at build time.
        var bg = "alpha(" + PrivabexTheme.Css(colorHex ?? PrivabexTheme.Live.Accent) + ", "
            + (colorHex != null ? "0.22" : "0.14") + ")";
        GtkUi.AddInlineCss(tile, "* { background-color: " + bg + "; }");
        var label = Label.New(emoji);
        label.Halign = Align.Center;
        label.Hexpand = true;
        label.Valign = Align.Center;
        tile.Append(label);
        return tile;
    }

    private static Button AddRow(string text, bool primary)
    {
        // These are the flat add buttons at the foot of the list. Primary uses a filled marker, a
        // 12px plus and the primary label style; secondary uses an outlined marker, a 10px plus
        // and the secondary label style.
        var button = Button.New();
        button.AddCssClass("td-add-row");
        button.Halign = Align.Fill;

        var row = GtkUi.Box(Orientation.Horizontal, 12);

        var marker = GtkUi.Box(Orientation.Horizontal, 0);
        marker.AddCssClass(primary ? "td-plus-fill" : "td-plus-outline");
        marker.Valign = Align.Center;
        marker.Hexpand = false;
        var plus = Image.NewFromIconName("list-add-symbolic");
        plus.SetPixelSize(primary ? 12 : 10);
        plus.Halign = Align.Center;
        plus.Hexpand = true;
        plus.Valign = Align.Center;
        marker.Append(plus);
        row.Append(marker);

        var label = Label.New(text);
        label.AddCssClass(primary ? "td-add-primary" : "td-add-secondary");
        label.Halign = Align.Start;
        label.Xalign = 0f;
        label.Hexpand = true;
        row.Append(label);

        button.SetChild(row);
        return button;
    }

    private Widget GroupHeader(ProjectListGroup section, bool first)
    {
        var header = GtkUi.Box(Orientation.Horizontal, 6);
        // The topmost header has no top margin; every later one gets 12px of space above it.
        header.MarginTop = first ? 0 : 12;
        header.MarginEnd = 9;
        header.HeightRequest = 30;

        var group = section.Group;
        // A section without a ProjectGroup is the default section. It gets a plain uppercase label
        // with no rename or options controls, and the method returns early.
        if (group == null)
        {
            var label = Label.New(section.Title.ToUpperInvariant());
            label.AddCssClass("td-list-header");
            label.Halign = Align.Start;
            label.Xalign = 0f;
            label.Valign = Align.Center;
            label.MarginStart = 4;
            header.Append(label);
            return header;
        }

        // A custom group's title is a flat button: clicking it opens the same rename/delete dialog
        // offered in its options menu.
        var button = Button.NewWithLabel(section.Title.ToUpperInvariant());
        button.AddCssClass("td-flat");
        button.AddCssClass("td-group-title");
        button.Halign = Align.Start;
        button.Valign = Align.Center;
        if (button.GetChild() is Label buttonLabel)
        {
            buttonLabel.AddCssClass("td-list-header");
            buttonLabel.Halign = Align.Start;
            buttonLabel.Xalign = 0f;
        }

        button.TooltipText = "Edit Group";
        button.OnClicked += (_, _) => PromptRenameGroup(group);
        header.Append(button);

        // The spacer pushes the options button to the right edge, where it takes TrailingSlotWidth
        // like the row options buttons.
        header.Append(new Box { Hexpand = true });

        var more = Button.NewFromIconName("view-more-symbolic");
        more.AddCssClass("td-flat");
        GtkA11y.Name(more, section.Title + " options");
        more.Valign = Align.Center;
        more.WidthRequest = TrailingSlotWidth;
        more.OnClicked += (_, _) => ShowGroupMenu(more, group);
        header.Append(more);
        return header;
    }

    private void ShowGroupMenu(Widget anchor, ProjectGroup group)
    {
        var pop = Popover.New();
        pop.SetParent(anchor);
        var panel = GtkUi.Box(Orientation.Vertical, 2);
        panel.MarginStart = 6;
        panel.MarginEnd = 6;
        panel.MarginTop = 6;
        panel.MarginBottom = 6;

        panel.Append(MenuItem("Rename Group…", true, () => PromptRenameGroup(group), pop));
        // Up and Down pass -1 and +1 to the view model. Each item is built disabled whenever
        // CanMoveGroup reports that move as impossible.
        panel.Append(MenuItem("Move Group Up", _vm.CanMoveGroup(group, -1), () => FireAndForget(_vm.MoveGroupAsync(group, -1)), pop));
        panel.Append(MenuItem("Move Group Down", _vm.CanMoveGroup(group, 1), () => FireAndForget(_vm.MoveGroupAsync(group, 1)), pop));
        panel.Append(Separator.New(Orientation.Horizontal));
        panel.Append(MenuItem("Delete Group…", true, () => ConfirmDeleteGroup(group), pop, destructive: true));

        pop.SetChild(panel);
        // A new popover is parented to the anchor on every open. Unparenting after close keeps
        // popovers from piling up on the anchor.
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    private Widget ProjectRow(ProjectListRow row)
    {
        var project = row.Project;
        var (card, rowBox) = RowCard();

        var content = GtkUi.Box(Orientation.Horizontal, 12);
        content.Hexpand = true;
        content.Append(IconTile(row.Emoji, row.ColorHex));

        var name = Label.New(row.Name);
        name.AddCssClass("td-project-name");
        name.Halign = Align.Start;
        name.Xalign = 0f;
        // The name ellipsizes at the end, and the full name stays available in its tooltip.
        name.Ellipsize = EllipsizeMode.End;
        name.TooltipText = row.Name;
        content.Append(name);

        if (row.IsShared)
        {
            var share = Image.NewFromIconName("system-users-symbolic");
            share.AddCssClass("td-muted");
            share.Valign = Align.Center;
            share.TooltipText = "Shared project";
            content.Append(share);
        }

        content.Append(new Box { Hexpand = true });
        rowBox.Append(content);

        // The note count appears only when ShowsNoteCount is set. The open task count is always
        // shown.
        if (row.ShowsNoteCount)
        {
            var noteBox = GtkUi.Box(Orientation.Horizontal, 3);
            noteBox.Valign = Align.Center;
            noteBox.TooltipText = "Notes";
            noteBox.Append(ViewsCss.Icon("📄", 12, "x-office-document-symbolic", "text-x-generic-symbolic"));
            var noteLabel = Label.New(row.NoteCount.ToString());
            noteLabel.AddCssClass("td-project-count");
            noteBox.Append(noteLabel);
            noteBox.AddCssClass("td-muted");
            rowBox.Append(noteBox);
        }

        var count = Label.New(row.OpenCount.ToString());
        count.AddCssClass("td-project-count");
        count.Valign = Align.Center;
        count.TooltipText = "Open tasks";
        rowBox.Append(count);

        var more = Button.NewFromIconName("view-more-symbolic");
        more.AddCssClass("td-flat");
        GtkA11y.Name(more, row.Name + " options");
        more.Valign = Align.Center;
        more.TooltipText = "More";
        more.WidthRequest = TrailingSlotWidth;
        more.OnClicked += (_, _) => ShowProjectMenu(more, project);
        rowBox.Append(more);

        // The open gesture sits on the content box (tile, name, shared icon, spacer), not on the
        // card. Clicks on the note count, open count or options button therefore never open the
        // detail.
        var open = GestureClick.New();
        open.SetButton(1);
        open.OnPressed += (_, _) => RowDrag.Pressed();
        open.OnReleased += (_, _) =>
        {
            if (RowDrag.MayOpen)
            {
                OpenDetail(project);
            }
        };
        content.AddController(open);

        // A right-click anywhere on the card opens the same menu as the options button, anchored
        // to that button.
        var secondary = GestureClick.New();
        secondary.SetButton(3);
        secondary.OnPressed += (_, _) => ShowProjectMenu(more, project);
        card.AddController(secondary);

        AttachProjectDrag(card, project);
        return card;
    }

    private void AttachProjectDrag(Widget card, Project p)
    {
        ViewsCss.Ensure();
        // Each card is both a drag source carrying the project id as a string and, below, a drop
        // target for other project ids.
        card.AddController(RowDrag.Source(() => p.Id));

        var drop = DropTarget.New(GObject.Type.String, Gdk.DragAction.Move);
        // Preloading makes the dragged string readable during motion, so the handler can check it
        // with GetValue before any drop happens.
        drop.SetPreload(true);
        drop.OnMotion += (_, e) =>
        {
            string? dragged = null;
            try
            {
                dragged = drop.GetValue()?.GetString();
            }
            catch
            {
                // No readable value yet: treated as no drop.
            }

            // When the value is missing or CanDrop refuses, both markers are cleared and action 0
            // is returned, so no move is offered over this card.
            if (dragged == null || !_vm.CanDrop(dragged, p.Id))
            {
                MarkProjectDrop(card, null);
                return (Gdk.DragAction)0;
            }

            // Pointer in the lower half means "after", the upper half "before". Example: on a 40px
            // card, Y 25 exceeds 20.0 and marks after; Y 10 marks before. The drop handler applies
            // the same test.
            MarkProjectDrop(card, e.Y > card.GetHeight() / 2.0);
            return Gdk.DragAction.Move;
        };
        drop.OnLeave += (_, _) => MarkProjectDrop(card, null);
        drop.OnDrop += (_, e) =>
        {
            MarkProjectDrop(card, null);
            try
            {
                var dragged = e.Value.GetString();
                // The drop checks again on its own terms: it rejects an empty string and checks
                // CanDrop again. Any exception while reading the value also counts as a refused
                // drop.
                if (dragged == null || dragged.Length <= 0 || !_vm.CanDrop(dragged, p.Id))
                {
                    return false;
                }

                FireAndForget(_vm.DropAsync(dragged, p.Id, e.Y > card.GetHeight() / 2.0));
                return true;
            }
            catch
            {
                return false;
            }
        };
        card.AddController(drop);
    }

    private static void MarkProjectDrop(Widget row, bool? after)
    {
        // false marks "before", true marks "after", and null clears both. Each class is set or
        // removed on every call, so at most one of them is ever present.
        if (after == false)
        {
            row.AddCssClass("td-drop-before");
        }
        else
        {
            row.RemoveCssClass("td-drop-before");
        }

        if (after == true)
        {
            row.AddCssClass("td-drop-after");
        }
        else
        {
            row.RemoveCssClass("td-drop-after");
        }
    }

    private void ShowProjectMenu(Widget anchor, Project p)
    {
        var pop = Popover.New();
        pop.SetParent(anchor);
        var panel = GtkUi.Box(Orientation.Vertical, 2);
        panel.MarginStart = 6;
        panel.MarginEnd = 6;
        panel.MarginTop = 6;
        panel.MarginBottom = 6;

        panel.Append(MenuCaption("Reorder"));
        // The reorder items cover Up, Down, To Top and To Bottom, each labelled by
        // ProjectArrangement.MoveLabel and built disabled when CanMove is false for that move.
        foreach (var move in new[] { ProjectMove.Up, ProjectMove.Down, ProjectMove.ToTop, ProjectMove.ToBottom })
        {
            var captured = move;
            panel.Append(MenuItem(ProjectArrangement.MoveLabel(move), _vm.CanMove(p, move), () => FireAndForget(_vm.MoveAsync(p, captured)), pop));
        }

        panel.Append(MenuCaption("Move to Group"));
        var currentGroup = _vm.GroupOf(p);
        // The default group is represented by a null id and labelled "Projects". A check mark
        // prefixes whichever entry matches GroupOf, compared by id for custom groups.
        panel.Append(MenuItem((currentGroup == null ? "✓ " : "") + "Projects", true, () => FireAndForget(_vm.MoveToGroupAsync(p, null)), pop));
        foreach (var group in _vm.CustomGroups)
        {
            var captured = group;
            panel.Append(MenuItem((currentGroup == group.Id ? "✓ " : "") + group.Name, true, () => FireAndForget(_vm.MoveToGroupAsync(p, captured.Id)), pop));
        }

        panel.Append(Separator.New(Orientation.Horizontal));
        panel.Append(MenuItem("Project Settings…", true, () => OpenProjectSettings(p), pop));
        panel.Append(MenuItem("Share…", true, () => OpenShareProject(p), pop));

        // Activity appears only for projects that belong to a shared tree. If CreateActivityFeed
        // returns null, choosing the item opens nothing.
        var tree = _shell.SharedTreeFor(p);
        if (tree != null)
        {
            panel.Append(MenuItem("Activity", true, () =>
            {
                var feed = _shell.CreateActivityFeed(tree.Id);
                if (feed != null)
                {
                    ActivityFeedWidget.Open(GetRoot() as Window, feed, p.Name);
                }
            }, pop));
        }

        panel.Append(Separator.New(Orientation.Horizontal));
        // For a project shared with the caller, the destructive item leaves the project; otherwise
        // it deletes the project after a confirmation.
        if (_vm.IsSharedWithCaller(p))
        {
            panel.Append(MenuItem("Leave Project", true, () =>
            {
                // The Confirm hook is set right before LeaveCommand runs, so any confirmation the
                // command requests appears as a dialog over this pane's window.
                _vm.Confirm = request => SharingDialogs.ConfirmAsync(GetRoot() as Window, request);
                _vm.LeaveCommand.Execute(p);
            }, pop, destructive: true));
        }
        else
        {
            panel.Append(MenuItem("Delete Project…", true, () => ConfirmDeleteProject(p), pop, destructive: true));
        }

        pop.SetChild(panel);
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    private static Label MenuCaption(string text)
    {
        var label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.Xalign = 0f;
        label.MarginStart = 6;
        label.MarginTop = 4;
        return label;
    }

    private static Button MenuItem(string label, bool enabled, Action onClick, Popover pop, bool destructive = false)
    {
        var item = Button.NewWithLabel(label);
        item.AddCssClass("td-flat");
        item.Halign = Align.Fill;
        // Items that cannot act are still shown, greyed out, so the menu keeps its full shape.
        item.Sensitive = enabled;
        if (item.GetChild() is Label text)
        {
            text.Halign = Align.Start;
            text.Xalign = 0f;
            if (destructive)
            {
                text.AddCssClass("td-danger");
            }
        }

        item.OnClicked += (_, _) =>
        {
            // The popover is closed before the action runs, so a dialog the action opens does not
            // appear under an open menu.
            pop.Popdown();
            onClick();
        };
        return item;
    }

    private void PromptNewGroup()
    {
        // The validator returns false, with no message, for whitespace-only input such as "   ".
        // The accepted name goes to CreateGroupAsync.
        TextPromptDialog.Show(this, "New Project Group", null, "Group name", "Create", "Cancel", "", name =>
            (name.Trim().Length > 0, null), name => FireAndForget(_vm.CreateGroupAsync(name)), 60);
    }

    private void PromptRenameGroup(ProjectGroup g)
    {
        EditGroupDialog.Show(
            this,
            g.Name,
            name =>
            {
                // An unchanged name skips the rename call entirely. The delete callback reuses the
                // same confirmation as the group menu.
                if (name != g.Name)
                {
                    FireAndForget(_vm.RenameGroupAsync(g, name));
                }
            },
            () => ConfirmDeleteGroup(g),
            null,
            "Rename or delete this group. Deleting moves its projects to the default group.",
            null);
    }

    private void ConfirmDeleteProject(Project p)
    {
        // A blank or whitespace-only name is replaced with "Untitled project" in the confirmation
        // text.
        var name = string.IsNullOrWhiteSpace(p.Name) ? "Untitled project" : p.Name;
        // DeletesForEveryone only chooses the wording and the button label. Both branches run the
        // same DeleteCommand on confirmation.
        if (_vm.DeletesForEveryone(p))
        {
            Confirm(
                "Delete Shared Project",
                DeleteCopy.SharedProjectMessage(name),
                "Delete for Everyone",
                () => _vm.DeleteCommand.Execute(p));
        }
        else
        {
            Confirm(
                "Delete Project",
                DeleteCopy.ProjectMessage(name),
                "Delete",
                () => _vm.DeleteCommand.Execute(p));
        }
    }

    private void ConfirmDeleteGroup(ProjectGroup g)
    {
        Confirm("Delete group?", DeleteCopy.GroupMessage(g.Name), "Delete group", () => FireAndForget(_vm.DeleteGroupAsync(g)));
    }

    private void OpenShareProject(Project project)
    {
        var vm = _shell.CreateShareProject(project);
        // With no share view model, nothing opens and no message is shown.
        if (vm == null)
        {
            return;
        }

        ShareProjectDialog.Open(GetRoot() as Window, vm);
    }

    /// The project settings dialog: name, icon, color, group, visibility,
    /// sharing, default view, kanban columns, reorder and destructive
    /// actions, above Cancel and Save.
    private void OpenProjectSettings(Project project)
    {
        var vm = _shell.CreateProjectSettings(project);
        if (vm == null)
        {
            // With no settings view model, no window is created.
            return;
        }

        var dialog = Window.New();
        dialog.SetModal(true);
        dialog.SetTransientFor(GetRoot() as Window);
        dialog.SetTitle("Project Settings");
        dialog.SetDefaultSize(460, 620);
        // Confirmations requested by the settings view model appear over this settings window
        // rather than the main window.
        vm.Confirm = request => SharingDialogs.ConfirmAsync(dialog, request);

        var outer = GtkUi.Box(Orientation.Vertical, 0);
        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        var body = GtkUi.Box(Orientation.Vertical, 12);
        body.MarginStart = 18;
        body.MarginEnd = 18;
        body.MarginTop = 18;
        body.MarginBottom = 12;

        var notice = vm.SharedFieldsNotice;
        if (notice != null)
        {
            var noticeText = new Label { Wrap = true, Xalign = 0f, Halign = Align.Start };
            noticeText.SetText(notice);
            noticeText.AddCssClass("td-muted");
            body.Append(noticeText);
        }

        body.Append(Section("Name"));
        var nameEntry = new Entry { Hexpand = true };
        nameEntry.AddCssClass("td-input");
        nameEntry.SetPlaceholderText("Project name");
        // The cap never cuts an existing longer name.
        nameEntry.SetMaxLength(Math.Max(1000, vm.Name.Length));
        nameEntry.SetText(vm.Name);
        // CanEditSharedFields gates the name, suggested icons, icon grid, color grid, custom color
        // and default view. The kanban column editor has its own CanEditColumns gate instead.
        nameEntry.SetSensitive(vm.CanEditSharedFields);
        nameEntry.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text")
            {
                // The name is written to the view model on every text change. Nothing persists
                // until SaveAllAsync runs, either from Save or from the sharing action.
                vm.Name = nameEntry.GetText();
            }
        };
        body.Append(nameEntry);

        body.Append(Section("Icon"));
        var suggested = new SuggestedIconsBox(vm.Suggested, icon => vm.SelectIconCommand.Execute(icon));
        suggested.Root.SetSensitive(vm.CanEditSharedFields);
        LastSettingsSuggested = suggested;
        body.Append(suggested.Root);
        var icons = new FlowBox
        {
            SelectionMode = SelectionMode.None,
            MaxChildrenPerLine = 9,
            ColumnSpacing = 6,
            RowSpacing = 6,
            Homogeneous = true,
        };
        icons.AddCssClass("td-swatchflow");
        foreach (var icon in vm.Icons)
        {
            var captured = icon;
            var btn = Button.NewWithLabel(icon.Emoji);

            // Initial chip styling comes from IsSelected. Later selections update through the
            // PropertyChanged handler, which posts the restyle to the UI dispatcher.
            UpdateIconChip(btn, captured.IsSelected);
            btn.OnClicked += (_, _) => vm.SelectIconCommand.Execute(captured);
            captured.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(IconChoiceViewModel.IsSelected))
                {
                    UiDispatcher.Post(() => UpdateIconChip(btn, captured.IsSelected));
                }
            };
            icons.Append(btn);
        }

        icons.SetSensitive(vm.CanEditSharedFields);
        body.Append(icons);

        body.Append(Section("Color"));
        var colors = new FlowBox
        {
            SelectionMode = SelectionMode.None,
            MaxChildrenPerLine = 9,
            ColumnSpacing = 8,
            RowSpacing = 8,
            Homogeneous = true,
        };
        colors.AddCssClass("td-swatchflow");
        var swatches = new Dictionary<ColorSwatchViewModel, Box>();
        foreach (var color in vm.Colors)
        {
            var captured = color;
            var (btn, swatch) = ColorSwatchButton(color.Hex, color.IsNone, color.IsSelected);

            captured.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ColorSwatchViewModel.IsSelected))
                {
                    // Swatch selection is mirrored the same way as icons: a posted toggle of
                    // td-selected on the swatch box.
                    UiDispatcher.Post(() => SetSwatchSelected(swatch, captured.IsSelected));
                }
            };
            btn.OnClicked += (_, _) => vm.SelectColorCommand.Execute(captured);
            swatches[color] = swatch;
            colors.Append(btn);
        }

        colors.SetSensitive(vm.CanEditSharedFields);
        body.Append(colors);

        var custom = ProjectAppearanceRows.CustomColor(vm.CustomColorText, text => vm.CustomColorText = text, () => vm.CustomColorHex);
        custom.SetSensitive(vm.CanEditSharedFields);
        body.Append(custom);

        // Group membership can also change here, not only from the context menu.
        if (vm.ShowsGroup)
        {
            body.Append(Section("Group"));
            var groupDrop = DropDown.NewFromStrings(vm.GroupChoiceNames.ToArray());
            // The dropdown works in uint and the view model in int. The index is converted on the
            // way in here and on the way out in the notify handler.
            groupDrop.SetSelected((uint)vm.SelectedGroupIndex);
            groupDrop.Halign = Align.Start;
            groupDrop.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "selected")
                {
                    return;
                }

                vm.SelectedGroupIndex = (int)groupDrop.GetSelected();
            };
            body.Append(groupDrop);
        }

        body.Append(Section("Visibility"));
        body.Append(SwitchRow(vm.HideFromTodayLabel, vm.HideFromToday, v => vm.HideFromToday = v));
        if (vm.ShowsHideFromInbox)
        {
            // Hide from Inbox appears only when ShowsHideFromInbox is set. The Today switch's
            // label comes from the view model.
            body.Append(SwitchRow("Hide from Inbox", vm.HideFromInbox, v => vm.HideFromInbox = v));
        }

        var visibility = ViewsDialog.Text(vm.VisibilityFooter, true);
        body.Append(visibility);

        if (vm.ShowsSharing)
        {
            body.Append(Section(SharingTitle));
            foreach (var member in vm.SharingMembers)
            {
                var row = GtkUi.Box(Orientation.Horizontal, 10);
                var avatar = Label.New(member.Initial);
                avatar.AddCssClass("td-pill");
                avatar.Valign = Align.Center;
                row.Append(avatar);

                var text = GtkUi.Box(Orientation.Vertical, 1);
                text.Append(ViewsDialog.Text(member.Name, false));
                text.Append(ViewsDialog.Text(member.Access, true));
                row.Append(text);
                body.Append(row);
            }

            if (vm.SharingActionLabel is { } sharingAction)
            {
                var action = ViewsDialog.Button(sharingAction, "td-ghost", () =>
                {
                    // The sharing action saves the settings first; see
                    // OpenSharingFromSettingsAsync.
                    FireAndForget(OpenSharingFromSettingsAsync(vm, project, dialog));
                });
                action.Halign = Align.Start;
                body.Append(action);
            }

            if (vm.SharingFooter is { } sharingFooter)
            {
                body.Append(ViewsDialog.Text(sharingFooter, true));
            }
        }

        body.Append(Section("Default View"));
        var viewSeg = GtkUi.Box(Orientation.Horizontal, 0);
        viewSeg.AddCssClass("linked");
        viewSeg.Halign = Align.Start;
        var listView = ToggleButton.NewWithLabel("List");
        var kanbanView = ToggleButton.NewWithLabel("Kanban");
        // Grouping makes the two toggles mutually exclusive. Each handler writes only when its own
        // button becomes active. Example: clicking Kanban deactivates List, whose handler does
        // nothing, then Kanban's handler sets KanbanDefault to true.
        kanbanView.SetGroup(listView);
        listView.SetActive(!vm.KanbanDefault);
        kanbanView.SetActive(vm.KanbanDefault);
        listView.OnToggled += (_, _) =>
        {
            if (listView.GetActive())
            {
                vm.KanbanDefault = false;
            }
        };
        kanbanView.OnToggled += (_, _) =>
        {
            if (kanbanView.GetActive())
            {
                vm.KanbanDefault = true;
            }
        };
        viewSeg.Append(listView);
        viewSeg.Append(kanbanView);
        viewSeg.SetSensitive(vm.CanEditSharedFields);
        body.Append(viewSeg);

        // The kanban columns show only while Kanban is the default view.
        var kanbanSection = GtkUi.Box(Orientation.Vertical, 8);
        // The kanban section is always built but starts hidden when List is the default. The
        // KanbanDefault branch of the handler below shows or hides it later.
        kanbanSection.Visible = vm.KanbanDefault;
        body.Append(kanbanSection);

        kanbanSection.Append(Section("Kanban Columns"));
        var columnsHost = GtkUi.Box(Orientation.Vertical, 4);
        columnsHost.SetSensitive(vm.CanEditColumns);
        kanbanSection.Append(columnsHost);
        void Rebuild()
        {
            // Every Columns collection change rebuilds all editor rows from scratch through a
            // posted callback.
            UiDispatcher.Post(() => BuildColumnEditor(vm, columnsHost));
        }

        BuildColumnEditor(vm, columnsHost);
        vm.Columns.CollectionChanged += (_, _) => Rebuild();

        var columnsFooter = vm.ColumnsNotice;
        if (columnsFooter != null)
        {
            var caption = new Label { Wrap = true, Xalign = 0f, Halign = Align.Start };
            caption.SetText(columnsFooter);
            caption.AddCssClass("td-muted");
            kanbanSection.Append(caption);
        }

        var addCol = GtkUi.Box(Orientation.Horizontal, 8);
        var newCol = new Entry
        {
            Hexpand = true,
            MaxLength = 40,
        };
        newCol.AddCssClass("td-input");
        newCol.SetPlaceholderText("New column…");
        newCol.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text")
            {
                vm.NewColumnTitle = newCol.GetText();
            }
        };

        void AddColumn()
        {
            vm.AddColumnCommand.Execute(null);
            if (string.IsNullOrEmpty(vm.NewColumnTitle))
            {
                // The command clears the title only on success; a rejected
                // add leaves the text in place so it can be fixed.
                newCol.SetText("");
            }
        }

        newCol.OnActivate += (_, _) => AddColumn();
        addCol.Append(newCol);
        var addColBtn = Button.NewWithLabel("Add");
        addColBtn.AddCssClass("td-ghost");
        addColBtn.OnClicked += (_, _) => AddColumn();
        addCol.Append(addColBtn);
        kanbanSection.Append(addCol);

        var columnLimit = new Label { Wrap = true, Xalign = 0f, Halign = Align.Start };
        columnLimit.AddCssClass("td-muted");
        kanbanSection.Append(columnLimit);
        void ApplyAddColumn()
        {
            // Sensitivity follows CanAddColumn, while the tooltip and the visible limit line
            // follow ColumnLimitNotice. A null notice hides the line.
            addCol.SetSensitive(vm.CanAddColumn);
            addCol.TooltipText = vm.ColumnLimitNotice;
            columnLimit.SetText(vm.ColumnLimitNotice ?? "");
            columnLimit.Visible = vm.ColumnLimitNotice != null;
        }

        ApplyAddColumn();

        var columnError = new Label { Wrap = true, Xalign = 0f, Halign = Align.Start, Visible = false };
        columnError.AddCssClass("td-danger");
        kanbanSection.Append(columnError);
        // One handler serves three properties: view visibility, the add-column state and the
        // inline column error, each refreshed through a posted callback.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProjectSettingsViewModel.KanbanDefault))
            {
                UiDispatcher.Post(() => kanbanSection.Visible = vm.KanbanDefault);
            }

            if (e.PropertyName == nameof(ProjectSettingsViewModel.CanAddColumn))
            {
                UiDispatcher.Post(ApplyAddColumn);
            }

            if (e.PropertyName == nameof(ProjectSettingsViewModel.ColumnError))
            {
                UiDispatcher.Post(() =>
                {
                    columnError.SetText(vm.ColumnError ?? "");
                    columnError.Visible = !string.IsNullOrEmpty(vm.ColumnError);
                });
            }
        };

        if (vm.ShowsReorder)
        {
            body.Append(Section("Reorder"));
            var moveRow = GtkUi.Box(Orientation.Horizontal, 8);
            var moveUp = ViewsDialog.Button("Move Up", "td-ghost", () => FireAndForget(vm.MoveAsync(ProjectMove.Up)));
            var moveDown = ViewsDialog.Button("Move Down", "td-ghost", () => FireAndForget(vm.MoveAsync(ProjectMove.Down)));
            void Apply()
            {
                // Button sensitivity follows CanMoveUp and CanMoveDown, both at build time and
                // after each change of either property.
                moveUp.Sensitive = vm.CanMoveUp;
                moveDown.Sensitive = vm.CanMoveDown;
            }

            Apply();
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ProjectSettingsViewModel.CanMoveUp) or nameof(ProjectSettingsViewModel.CanMoveDown))
                {
                    UiDispatcher.Post(() => Apply());
                }
            };
            moveRow.Append(moveUp);
            moveRow.Append(moveDown);
            body.Append(moveRow);
        }

        // Destructive actions close the dialog once they succeed.
        var destructive = GtkUi.Box(Orientation.Horizontal, 8);
        void AddDestructive(string label, Func<Task<bool>> run)
        {
            // Each action returns a bool. RunAndCloseAsync closes the window only on true and
            // keeps it open on false or on an exception.
            var button = ViewsDialog.Button(label, "td-flat", () => FireAndForget(RunAndCloseAsync(run, dialog)));
            if (button.GetChild() is Label text)
            {
                text.AddCssClass("td-danger");
            }

            destructive.Append(button);
        }

        if (vm.ShowsStopSharing)
        {
            AddDestructive("Stop Sharing", vm.StopSharingAsync);
        }

        if (vm.ShowsDeleteProject)
        {
            AddDestructive("Delete Project", vm.DeleteProjectAsync);
        }

        if (vm.ShowsLeaveProject)
        {
            AddDestructive("Leave Project", vm.LeaveProjectAsync);
        }

        // The destructive row is added only when at least one of Stop Sharing, Delete Project or
        // Leave Project applies.
        if (destructive.GetFirstChild() != null)
        {
            body.Append(destructive);
        }

        scroll.SetChild(body);
        outer.Append(scroll);

        // Save refusals show inline, never as a modal.
        var saveError = new Label { Wrap = true, Xalign = 0f, Halign = Align.Start, Visible = false };
        saveError.AddCssClass("td-danger");
        saveError.MarginStart = 18;
        saveError.MarginEnd = 18;
        saveError.MarginTop = 6;
        outer.Append(saveError);
        // The footer error follows SaveError live. An empty or null value hides the line.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ProjectSettingsViewModel.SaveError))
            {
                return;
            }

            UiDispatcher.Post(() =>
            {
                saveError.SetText(vm.SaveError ?? "");
                saveError.Visible = !string.IsNullOrEmpty(vm.SaveError);
            });
        };

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.MarginStart = 18;
        buttons.MarginEnd = 18;
        buttons.MarginTop = 8;
        buttons.MarginBottom = 14;
        buttons.Halign = Align.End;

        var cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("td-flat");
        // Cancel just closes the window. Field edits already written to the view model are not
        // saved.
        cancel.OnClicked += (_, _) => dialog.Close();
        var save = Button.NewWithLabel("Save");
        save.AddCssClass("td-cta");
        save.OnClicked += (_, _) => FireAndForget(SaveSettingsAsync(vm, dialog));

        buttons.Append(cancel);
        buttons.Append(save);
        outer.Append(buttons);

        dialog.SetChild(outer);
        // Both static properties record the most recent settings window and its suggested icons.
        // They are set on each open and never cleared in this pane.
        LastSettingsDialog = dialog;
        dialog.Present();
    }

    // The most recently opened settings dialog and its suggested icons.
    internal static Window? LastSettingsDialog { get; private set; }

    internal static SuggestedIconsBox? LastSettingsSuggested { get; private set; }

    /// Saves the settings and closes the dialog, then opens sharing for the
    /// project, sharing it right away when the settings action asks for it.
    private async Task OpenSharingFromSettingsAsync(ProjectSettingsViewModel vm, Project project, Window dialog)
    {
        try
        {
            // If the save fails, the method returns and the settings window stays open, where the
            // SaveError footer shows the reason.
            if (!await vm.SaveAllAsync())
            {
                return;
            }

            // Close is posted. The sharing dialog is therefore parented to the main window rather
            // than to the settings window that is closing.
            UiDispatcher.Post(dialog.Close);
            var sharing = _shell.CreateShareProject(project);
            if (sharing == null)
            {
                return;
            }

            // The project is shared immediately only when the settings action asks for it and the
            // command allows it. Otherwise the dialog opens without sharing.
            if (vm.SharingActionShares && sharing.ShareNowCommand.CanExecute(null))
            {
                sharing.ShareNowCommand.Execute(null);
            }

            ShareProjectDialog.Open(GetRoot() as Window, sharing);
        }
        catch (Exception error)
        {
            // Failures are logged as a warning and nothing is shown to the user.
            Privabex.App.Logging.AppLog.Warn("projects", "Opening sharing from project settings failed.", error);
        }
    }

    /// A destructive settings action: run, then close the dialog only on
    /// confirmation.
    private static async Task RunAndCloseAsync(Func<Task<bool>> run, Window dialog)
    {
        try
        {
            if (await run())
            {
                UiDispatcher.Post(dialog.Close);
            }
        }
        catch (Exception error)
        {
            // Exceptions from the action are logged and leave the window open.
            Privabex.App.Logging.AppLog.Warn("projects", "Project settings action failed.", error);
        }
    }

    /// Save commits the settings and closes. A save refusal keeps the dialog
    /// open: the model's live SaveError line in the footer already said what
    /// happened.
    private static async Task SaveSettingsAsync(ProjectSettingsViewModel vm, Window dialog)
    {
        try
        {
            if (await vm.SaveAllAsync())
            {
                UiDispatcher.Post(dialog.Close);
            }
        }
        catch (Exception error)
        {
            // An exception during save is logged and leaves the window open, just as a refused
            // save does.
            Privabex.App.Logging.AppLog.Warn("projects", "Project settings save failed.", error);
        }
    }

    private static void BuildColumnEditor(ProjectSettingsViewModel vm, Box host)
    {
        // The editor builds one row per column, in collection order: a title entry, up and down
        // buttons, then at most one trailing removal control.
        Clear(host);
        for (var index = 0; index < vm.Columns.Count; index++)
        {
            var col = vm.Columns[index];
            var row = GtkUi.Box(Orientation.Horizontal, 6);
            var entry = new Entry
            {
                Hexpand = true,
                MaxLength = Math.Max(40, col.Title.Length),
            };
            entry.AddCssClass("td-input");
            entry.SetText(col.Title);
            // Columns that cannot be renamed keep a read-only entry, so the title still shows.
            entry.SetEditable(col.CanRename);
            // Commit on every keystroke.
            entry.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() == "text")
                {
                    col.Title = entry.GetText();
                }
            };
            row.Append(entry);
            var up = Button.NewFromIconName("go-up-symbolic");
            up.AddCssClass("td-flat");
            GtkA11y.Name(up, "Move " + col.Title + " up");
            up.OnClicked += (_, _) => vm.MoveColumnUpCommand.Execute(col);
            row.Append(up);
            var down = Button.NewFromIconName("go-down-symbolic");
            down.AddCssClass("td-flat");
            GtkA11y.Name(down, "Move " + col.Title + " down");
            down.OnClicked += (_, _) => vm.MoveColumnDownCommand.Execute(col);
            row.Append(down);
            // The order of checks matters. A done column always shows the lock, even if CanRemove
            // is true. Otherwise a removable column gets a trash button, a blocked one gets a
            // disabled button showing RemoveHint, and any other column gets no control.
            if (col.IsDone)
            {
                var locked = Label.New("🔒");
                locked.Valign = Align.Center;
                locked.TooltipText = col.RemoveHint;
                row.Append(locked);
            }
            else if (col.CanRemove)
            {
                var remove = Button.NewFromIconName("user-trash-symbolic");
                remove.AddCssClass("td-flat");
                GtkA11y.Name(remove, col.RemoveHint);
                remove.OnClicked += (_, _) => vm.RemoveColumnCommand.Execute(col);
                row.Append(remove);
            }
            else if (col.IsRemoveBlocked)
            {
                var blocked = Button.NewWithLabel(col.RemoveHint);
                blocked.AddCssClass("td-flat");
                blocked.Sensitive = false;
                row.Append(blocked);
            }

            host.Append(row);
        }
    }

    /// A swatch chip: the hex fills the button; "no color" is ring-only;
    /// the selected chip carries td-selected.
    private static (Button Button, Box Swatch) ColorSwatchButton(string? hex, bool isNone, bool selected)
    {
        var chip = Button.New();
        chip.AddCssClass("td-flat");
        var swatch = GtkUi.Box(Orientation.Vertical, 0);
        swatch.WidthRequest = 32;
        swatch.HeightRequest = 32;
        // A null hex is drawn like "no color": a ring only, with no fill.
        var fill = isNone || hex == null
            ? "* { border: 1px solid alpha(currentColor, 0.4); border-radius: 999px; min-width: 32px; min-height: 32px; }"
            : "* { background-color: " + PrivabexTheme.Css(hex) + "; border-radius: 999px; min-width: 32px; min-height: 32px; }";
        GtkUi.AddInlineCss(swatch, fill);
        if (selected)
        {
            swatch.AddCssClass("td-selected");
        }

        chip.SetChild(swatch);
        return (chip, swatch);
    }

    private static void SetSwatchSelected(Box swatch, bool selected)
    {
        if (selected)
        {
            swatch.AddCssClass("td-selected");
        }
        else
        {
            swatch.RemoveCssClass("td-selected");
        }
    }

    private static void UpdateIconChip(Button chip, bool selected)
    {
        // Both classes are removed before one is added, so a chip always carries exactly one of
        // td-cta or td-flat.
        chip.RemoveCssClass("td-cta");
        chip.RemoveCssClass("td-flat");
        chip.AddCssClass(selected ? "td-cta" : "td-flat");
    }

    private void OpenDetail(Project p)
    {
        // The previous detail is disposed and the host cleared before the new page is built. If
        // CreateProjectDetail returns null, the method returns without switching pages, and _page
        // stays null.
        _detail?.Dispose();
        _detail = _shell.CreateProjectDetail(p);
        Clear(_detailHost);
        _page = null;
        if (_detail == null)
        {
            return;
        }

        // The page receives callbacks to return to the list and to open this pane's settings
        // window for a project.
        _page = new ProjectPagePane(_shell, _detail, () => ShowProjects("list"), project => OpenProjectSettings(project));
        _detailHost.Append(_page);
        ShowProjects("detail");
    }

    /// Opens the note's project page with the note showing.
    public void ShowProjectNote(TLNote note)
    {
        // The note's project is looked up by id among the view model's projects. An unknown id
        // changes nothing, not even the visible page.
        var project = _vm.Projects.FirstOrDefault(p => p.Id == note.ProjectId);
        if (project == null)
        {
            return;
        }

        ShowOuter("projects");
        // When the note's project is already open, its existing page is reused; otherwise the
        // detail is rebuilt for that project.
        if (_detail?.ProjectId != project.Id)
        {
            OpenDetail(project);
        }

        ShowProjects("detail");
        // The note is forwarded only when a page exists for the current detail.
        _page?.ShowNote(note);
    }

    private void Confirm(string heading, string body, string confirmLabel, Action onConfirm)
    {
        ConfirmDialog.Show(this, heading, body, confirmLabel, onConfirm);
    }

    private static Label Section(string text)
    {
        var label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.MarginTop = 4;
        return label;
    }

    private static Widget SwitchRow(string label, bool initial, Action<bool> onToggle)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var text = Label.New(label);
        text.Halign = Align.Start;
        text.Xalign = 0f;
        text.Hexpand = true;
        text.Wrap = true;
        row.Append(text);

        var sw = new Switch
        {
            Valign = Align.Center,
        };
        sw.SetActive(initial);
        // Returning false lets the switch's default handler apply the new state after onToggle has
        // run.
        sw.OnStateSet += (_, e) =>
        {
            onToggle(e.State);
            return false;
        };
        row.Append(sw);
        return row;
    }

    private static void Clear(Box box)
    {
        Widget? child;
        // Children are removed from the front until the box is empty.
        while ((child = box.GetFirstChild()) != null)
        {
            box.Remove(child);
        }
    }

    private static void FireAndForget(Task task)
    {
    }
}
