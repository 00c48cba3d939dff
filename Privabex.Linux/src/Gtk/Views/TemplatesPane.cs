/*
 * Builds the templates screen as a row of action buttons, a hidden status line and a scrolling
 * list, and regenerates that list from the view model's sections whenever they or the
 * restore-starters flag change. Each section becomes an optional header followed by one card per
 * template row. Headers, cards and their popover menus open dialogs and the apply picker, which
 * hand edits, moves, regrouping and deletes back to the view model. Applying runs asynchronously
 * and reports its outcome on the status line after returning to the UI dispatcher. Widgets are
 * rebuilt rather than updated, so nothing built for the list keeps state across a change.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The Organize > Templates screen: starter and reusable templates, opening the
/// shared-model template editor and applying templates into projects.
/// </summary>
internal sealed class TemplatesPane : Box
{
    /// <summary>
    /// The shell's templates view model; every list, flag and action on this screen reads from or
    /// calls into it.
    /// </summary>
    private readonly TemplatesViewModel _vm;
    private readonly Box _listBox;
    /// <summary>
    /// Holds the latest apply result, success or failure, once one has arrived.
    /// </summary>
    private readonly Label _status;
    private readonly Button _showHidden;

    public TemplatesPane(MainWindowViewModel shell)
        : base(GtkUi.NoArgs)
    {
        _vm = shell.TemplatesVm;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = true;
        Vexpand = true;

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        var create = Button.NewWithLabel("Create Template");
        create.AddCssClass("td-cta");
        create.OnClicked += (_, _) => OpenEditor(_vm.NewEditor());
        actions.Append(create);

        var newGroup = Button.NewWithLabel("New Template Group");
        newGroup.AddCssClass("td-ghost");
        // The validator only checks that the trimmed name is non-empty, so a blank or all-space
        // name cannot be submitted.
        newGroup.OnClicked += (_, _) => TextPromptDialog.Show(
            this,
            "New Template Group",
            null,
            "Group name",
            "Create",
            "Cancel",
            "",
            name => (name.Trim().Length > 0, null),
            name => FireAndForget(_vm.CreateGroupAsync(name)),
            60);
        actions.Append(newGroup);

        _showHidden = Button.NewWithLabel("Show Hidden Starters");
        _showHidden.AddCssClass("td-flat");
        _showHidden.OnClicked += (_, _) => _vm.ShowHiddenStarters();
        actions.Append(_showHidden);
        Append(actions);

        _status = Label.New("");
        _status.AddCssClass("td-muted");
        _status.Halign = Align.Start;
        // Stays hidden so the pane shows no empty gap before any apply has reported.
        _status.Visible = false;
        _status.Wrap = true;
        Append(_status);

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // Horizontal scrolling is off, so cards must fit the pane width; this is why long template
        // names ellipsize.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _listBox = GtkUi.Box(Orientation.Vertical, 6);
        scroller.SetChild(_listBox);
        Append(scroller);

        // Sections are rebuilt on any change (rare: opening the screen, a save).
        _vm.Sections.CollectionChanged += (_, _) => QueueRebuild();
        // Only the restore-starters flag affects widgets built here, so other property changes are
        // ignored.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TemplatesViewModel.ShowsRestoreStarters))
            {
                QueueRebuild();
            }
        };
        // The first build runs synchronously, so the list is filled before the pane is shown
        // rather than after a dispatcher pass.
        RebuildList();
    }

    /// <summary>
    /// True between posting a rebuild and running it; notifications arriving in that window are
    /// dropped.
    /// </summary>
    private bool _rebuildQueued;

    /// <summary>
    /// Coalesces a burst of change notifications into one rebuild on the next UI
    /// dispatcher pass, so the load's per-item inserts don't rebuild repeatedly.
    /// </summary>
    private void QueueRebuild()
    {
        if (_rebuildQueued)
        {
            return;
        }

        _rebuildQueued = true;
        UiDispatcher.Post(() =>
        {
            // Cleared before rebuilding, so a change raised during the rebuild can queue a further
            // pass instead of being lost.
            _rebuildQueued = false;
            RebuildList();
        });
    }

    private void RebuildList()
    {
        // Every header and card is discarded and recreated on each pass.
        Clear(_listBox);
        // Visibility is recomputed on every rebuild, which is why a change to this flag queues
        // one.
        _showHidden.Visible = _vm.ShowsRestoreStarters;
        foreach (var section in _vm.Sections)
        {
            if (section.ShowsHeader)
            {
                _listBox.Append(SectionHeader(section));
            }

            foreach (var row in section.Rows)
            {
                _listBox.Append(TemplateCard(row));
            }
        }
    }

    private Widget SectionHeader(TemplateListSection section)
    {
        var box = GtkUi.Box(Orientation.Horizontal, 6);
        box.MarginTop = 8;

        // Headers that open no dialog are plain labels, with no click target and no group menu.
        if (!section.HeaderOpensDialog)
        {
            var label = Label.New(section.Title.ToUpperInvariant());
            label.AddCssClass("td-section");
            label.Halign = Align.Start;
            label.Xalign = 0;
            box.Append(label);
            return box;
        }

        var caption = Button.NewWithLabel(section.Title.ToUpperInvariant());
        caption.AddCssClass("td-flat");
        caption.Hexpand = true;
        // Restyles the label GTK creates inside a labelled button so the clickable caption looks
        // like a plain section title.
        if (caption.GetChild() is Label captionLabel)
        {
            captionLabel.AddCssClass("td-section");
            captionLabel.Halign = Align.Start;
            captionLabel.Xalign = 0;
        }
        caption.OnClicked += (_, _) =>
        {
            // The starter section opens its own dialog; other sections open the group editor only
            // when they carry a group, so a header without one does nothing on click.
            if (section.Kind == TemplateSectionKind.Starters)
            {
                EditStarterGroup();
            }
            else if (section.Group is { } group)
            {
                EditTemplateGroup(group);
            }
        };
        box.Append(caption);

        // The options button needs both the menu flag and a group, because every item in that menu
        // acts on the group.
        if (section.HasGroupMenu && section.Group is { } menuGroup)
        {
            var more = Button.NewFromIconName("view-more-symbolic");
            more.AddCssClass("td-flat");
            GtkA11y.Name(more, section.Title + " options");
            more.Valign = Align.Center;
            more.OnClicked += (_, _) => ShowGroupMenu(more, menuGroup);
            box.Append(more);
        }

        return box;
    }

    private void EditStarterGroup()
    {
        // Deleting here hides all starters through the view model. The extra restore action is
        // offered only while the view model reports hidden starters that can be restored.
        EditGroupDialog.Show(
            this,
            _vm.StarterGroupName,
            onSave: name => _vm.RenameStarterGroup(name),
            onDelete: () => _vm.HideAllStarters(),
            title: "Starter Templates",
            extra: _vm.ShowsRestoreStarters
                ? ("Show Hidden Starters", () => _vm.ShowHiddenStarters())
                : null);
    }

    private void EditTemplateGroup(TemplateGroup group)
    {
        EditGroupDialog.Show(
            this,
            group.Name,
            onSave: name =>
            {
                // Saving with an unchanged name starts no rename.
                if (name != group.Name)
                {
                    FireAndForget(_vm.RenameGroupAsync(group, name));
                }
            },
            onDelete: () => ConfirmDeleteGroup(group),
            title: "Edit Template Group");
    }

    private void ConfirmDeleteGroup(TemplateGroup group)
    {
        // The group is deleted only after the user confirms. The confirmation text comes from
        // TemplateArrangement.
        ConfirmDialog.Show(
            this,
            "Delete Group",
            TemplateArrangement.DeleteTemplateGroupMessage(group.Name),
            "Delete",
            () => FireAndForget(_vm.DeleteGroupAsync(group)));
    }

    private void ShowGroupMenu(Widget anchor, TemplateGroup group)
    {
        var (popover, menu) = Menu(anchor);
        menu.Append(MenuItem("Rename Group…", true, () => EditTemplateGroup(group), popover));
        // Move items are disabled rather than hidden when the view model says the group cannot
        // move that way.
        menu.Append(MenuItem("Move Group Up", _vm.CanMoveGroup(group, -1), () => FireAndForget(_vm.MoveGroupAsync(group, -1)), popover));
        menu.Append(MenuItem("Move Group Down", _vm.CanMoveGroup(group, 1), () => FireAndForget(_vm.MoveGroupAsync(group, 1)), popover));
        menu.Append(Separator.New(Orientation.Horizontal));
        menu.Append(MenuItem("Delete Group…", true, () => ConfirmDeleteGroup(group), popover, destructive: true));
        popover.Popup();
    }

    private Widget TemplateCard(TemplateListRow row)
    {
        var card = GtkUi.Box(Orientation.Horizontal, 10);
        card.AddCssClass("td-card");

        var content = GtkUi.Box(Orientation.Horizontal, 10);
        content.MarginStart = 12;
        content.MarginEnd = 12;
        content.MarginTop = 9;
        content.MarginBottom = 9;
        content.Hexpand = true;

        var icon = Label.New(row.Emoji);
        icon.Valign = Align.Center;
        content.Append(icon);

        var text = GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        var name = Label.New(row.Name);
        name.Halign = Align.Start;
        name.Xalign = 0;
        name.Ellipsize = Pango.EllipsizeMode.End;
        text.Append(name);
        var detail = Label.New(row.Detail);
        detail.AddCssClass("td-muted");
        detail.Halign = Align.Start;
        detail.Xalign = 0;
        text.Append(detail);
        content.Append(text);

        var apply = Button.NewWithLabel("Apply to Project...");
        apply.AddCssClass("td-ghost");
        apply.Valign = Align.Center;
        apply.OnClicked += (_, _) => ShowApplyPicker(row.Template);
        content.Append(apply);

        var more = Button.NewFromIconName("view-more-symbolic");
        more.AddCssClass("td-flat");
        more.Valign = Align.Center;
        GtkA11y.Name(more, row.Name + " options");
        more.OnClicked += (_, _) => ShowRowMenu(more, row);
        content.Append(more);

        card.Append(content);

        // Left-click opens; the explicit More button covers everything else.
        var openGesture = GestureClick.New();
        openGesture.SetButton(1);
        openGesture.OnReleased += (_, _) => Open(row);
        // The open gesture sits on the text column only, so clicks on the Apply and options
        // buttons do not also open the template.
        text.AddController(openGesture);

        var rightGesture = GestureClick.New();
        rightGesture.SetButton(3);
        // Right-clicking anywhere on the card shows the same menu as the options button, anchored
        // to that button.
        rightGesture.OnPressed += (_, _) => ShowRowMenu(more, row);
        card.AddController(rightGesture);
        return card;
    }

    private void Open(TemplateListRow row)
    {
        // Starters open a preview dialog instead of the editor. Its copy action creates a template
        // from the starter and then opens the editor on that copy.
        if (row.IsStarter)
        {
            StarterTemplateDialog.Show(
                this,
                row.Template,
                onApply: () => ShowApplyPicker(row.Template),
                onCopy: () => UiDispatcher.Post(async () => OpenEditor(_vm.EditorFor(await _vm.CopyStarterAsync(row.Template)))));
            return;
        }

        OpenEditor(_vm.EditorFor(row.Template));
    }

    private void OpenEditor(TemplateEditorModel editor)
    {
        // Passing AllTemplates as a function lets the editor read the current list each time it
        // needs it, not a list fixed now.
        TemplateEditorDialog.Show(this, editor, () => _vm.AllTemplates,
            draft => ShowApplyPicker(
                _vm.AllTemplates.FirstOrDefault(t => t.Id == draft.Id) ?? draft));
    }

    private void ShowRowMenu(Widget anchor, TemplateListRow row)
    {
        var template = row.Template;
        var (popover, menu) = Menu(anchor);

        menu.Append(MenuItem("Apply to Project...", true, () => ShowApplyPicker(template), popover));

        // Starters can only be applied or removed. Removing one hides it through the view model
        // rather than deleting a template.
        if (row.IsStarter)
        {
            menu.Append(Separator.New(Orientation.Horizontal));
            menu.Append(MenuItem("Delete", true, () =>
            {
                ConfirmDialog.Show(this, "Remove Starter Template", "Are you sure you want to remove this starter template?", "Remove",
                    () => _vm.HideStarter(template));
            }, popover, destructive: true));
        }
        else if (!_vm.IsSharedWithMe(template))
        {
            menu.Append(Separator.New(Orientation.Horizontal));
            foreach (var move in new[] { ProjectMove.Up, ProjectMove.Down, ProjectMove.ToTop, ProjectMove.ToBottom })
            {
                var captured = move;
                // Each move is enabled only when the view model says the template can move that
                // way.
                menu.Append(MenuItem(ProjectArrangement.MoveLabel(move), _vm.CanMove(template, move), () => FireAndForget(_vm.MoveAsync(template, captured)), popover));
            }

            // Group assignment: move the template to Templates or another group.
            menu.Append(MenuCaption("Move to Group"));
            // Null means the template is in no custom group; the check mark then goes on the plain
            // Templates entry, otherwise on the group whose id matches.
            var currentGroup = _vm.GroupOf(template);
            menu.Append(MenuItem((currentGroup is null ? "✓ " : "") + "Templates", true,
                () => FireAndForget(_vm.MoveToGroupAsync(template, null)), popover));
            foreach (var group in _vm.CustomGroups)
            {
                var captured = group;
                menu.Append(MenuItem((currentGroup == group.Id ? "✓ " : "") + group.Name, true,
                    () => FireAndForget(_vm.MoveToGroupAsync(template, captured.Id)), popover));
            }

            menu.Append(Separator.New(Orientation.Horizontal));
            menu.Append(MenuItem("Delete", true, () =>
            {
                ConfirmDialog.Show(this, "Delete Template", "This template will be moved to Trash for 7 days.", "Delete",
                    () => FireAndForget(_vm.DeleteTemplateAsync(template)));
            }, popover, destructive: true));
        }

        popover.Popup();
    }

    private void ShowApplyPicker(Template template)
    {
        // Targets are read once when the picker opens.
        var targets = _vm.ApplyTargets();
        var dialog = ViewsDialog.Window(this, "Apply Template", 420);
        var box = ViewsDialog.Body();
        box.Append(ViewsDialog.Heading("Apply Template"));
        box.Append(ViewsDialog.Text(TemplateArrangement.ApplyPrompt(template.Items.Count, template.Name), true));

        var scroller = new ScrolledWindow
        {
            Hexpand = true,
            Vexpand = true,
            PropagateNaturalHeight = true,
            MaxContentHeight = 380
        };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        var list = GtkUi.Box(Orientation.Vertical, 2);
        foreach (var target in targets)
        {
            var captured = target;
            var row = Button.NewWithLabel(target.Emoji + "  " + target.Name);
            row.AddCssClass("td-flat");
            row.Halign = Align.Fill;
            if (row.GetChild() is Label rowLabel)
            {
                rowLabel.Halign = Align.Start;
                rowLabel.Xalign = 0;
            }
            row.OnClicked += (_, _) =>
            {
                // The dialog closes before the asynchronous apply starts, so the result appears on
                // the pane's status line, not in the dialog.
                dialog.Close();
                ApplyToTarget(template, captured);
            };
            list.Append(row);
        }

        scroller.SetChild(list);
        box.Append(scroller);
        // With at most one target, a note explains that the tasks will go to the Inbox.
        if (targets.Count <= 1)
        {
            box.Append(ViewsDialog.Text("You have no projects yet, so these tasks will land in your Inbox.", true));
        }

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;
        actions.Append(ViewsDialog.Button("Cancel", "td-flat", () => dialog.Close()));
        box.Append(actions);
        dialog.SetChild(box);
        dialog.Present();
    }

    private void ApplyToTarget(Template template, TemplateApplyTarget target)
    {
        var targetName = target.Name;
        // The continuation runs on the default (thread-pool) scheduler, so it posts back to the UI
        // dispatcher before touching any widget.
        _vm.ApplyToAsync(template, target).ContinueWith(t =>
        {
            UiDispatcher.Post(() =>
            {
                if (t.IsFaulted)
                {
                    AppLog.Warn("templates", "Applying a template to the picked project failed.", t.Exception);
                    ShowStatus("Couldn't add those tasks to " + targetName + ". Please try again.");
                    return;
                }
                // On success, the string the view model returns becomes the status text.
                ShowStatus(t.Result);
            });
        }, TaskScheduler.Default);
    }

    private void ShowStatus(string message)
    {
        _status.SetText(message);
        _status.Visible = true;
    }

    private static (Popover, Box) Menu(Widget anchor)
    {
        var popover = Popover.New();
        // The popover is parented to the anchor so it points at that widget, and it is unparented
        // once closed. Each menu opening builds a fresh popover.
        popover.SetParent(anchor);
        var menu = GtkUi.Box(Orientation.Vertical, 2);
        menu.MarginStart = 6;
        menu.MarginEnd = 6;
        menu.MarginTop = 6;
        menu.MarginBottom = 6;
        popover.SetChild(menu);
        popover.OnClosed += (_, _) => popover.Unparent();
        return (popover, menu);
    }

    private static Label MenuCaption(string text)
    {
        var label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.Xalign = 0;
        label.MarginStart = 6;
        label.MarginTop = 4;
        return label;
    }

    /// <summary>
    /// Disabled items stay visible but insensitive. Destructive items get the danger style on their
    /// label.
    /// </summary>
    private static Button MenuItem(string label, bool enabled, Action onClick, Popover pop, bool destructive = false)
    {
        var item = Button.NewWithLabel(label);
        item.AddCssClass("td-flat");
        item.Halign = Align.Start;
        item.Sensitive = enabled;
        if (item.GetChild() is Label itemLabel)
        {
            itemLabel.Halign = Align.Start;
            itemLabel.Xalign = 0;
            if (destructive)
            {
                itemLabel.AddCssClass("td-danger");
            }
        }
        item.OnClicked += (_, _) =>
        {
            // The menu closes before the action runs, so it is gone whatever dialog or task the
            // action starts.
            pop.Popdown();
            onClick();
        };
        return item;
    }

    private static void Clear(Box box)
    {
        var child = box.GetFirstChild();
        while (child is not null)
        {
            // The next sibling is read before removal, because a removed child no longer links to
            // the rest of the box.
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }

    private static void FireAndForget(Task task)
    {
    }
}
