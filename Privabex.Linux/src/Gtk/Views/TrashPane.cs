/*
 * A vertical pane that mirrors a TrashViewModel: a header with a retention note and an Empty Trash
 * button, above a scrolling list. The list is rebuilt from scratch whenever the view model's Items
 * collection changes. Rebuild shows either the empty text or one Section per kind (projects,
 * templates, then tasks), skipping any kind with no items. Row builds one card per item; Restore
 * acts at once, while Delete Forever first opens ConfirmDialog. A burst of collection events
 * schedules only one Rebuild through UiDispatcher.Post.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The trash view: <c>Projects</c> / <c>Templates</c> / <c>Tasks</c> sections,
/// Restore & Delete Forever per row (with a confirm), Empty Trash.</summary>
internal sealed class TrashPane : Box
{
    private readonly TrashViewModel _vm;
    private readonly Box _listBox;
    private readonly Button _emptyButton;
    /// <summary>
    /// True while a Rebuild is already posted to the dispatcher, so further collection changes
    /// before it runs queue nothing more.
    /// </summary>
    private bool _pending;

    public TrashPane(TrashViewModel vm) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = true;
        Vexpand = true;

        var header = GtkUi.Box(Orientation.Horizontal, 8);
        var note = Label.New("Deleted items are kept for 7 days, then removed automatically.");
        note.AddCssClass("td-muted");
        note.Halign = Align.Start;
        note.Xalign = 0f;
        note.Wrap = true;
        note.Hexpand = true;
        header.Append(note);
        _emptyButton = Button.NewWithLabel("Empty Trash");
        _emptyButton.AddCssClass("destructive-action");
        _emptyButton.Valign = Align.Start;
        // The button does nothing by itself: EmptyAll runs only if the user confirms with Delete
        // All in ConfirmDialog.
        _emptyButton.OnClicked += (_, _) => ConfirmDialog.Show(this, "Empty Trash", _vm.EmptyTrashMessage(_vm.EmptyTrashConfirmMessage), "Delete All", _vm.EmptyAll);
        header.Append(_emptyButton);
        Append(header);

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _listBox = GtkUi.Box(Orientation.Vertical, 6);
        scroller.SetChild(_listBox);
        Append(scroller);

        // Ten removals in one burst raise ten events but post a single Rebuild. The flag is
        // cleared inside the posted action before Rebuild runs, so a change made during or after
        // that Rebuild posts again.
        _vm.Items.CollectionChanged += (_, _) =>
        {
            if (_pending)
                return;
            _pending = true;
            UiDispatcher.Post(() =>
            {
                _pending = false;
                Rebuild();
            });
        };
        Rebuild();
    }

    private void Rebuild()
    {
        // The loop re-reads the first child after each removal, emptying the list before the
        // sections are redrawn.
        for (var child = _listBox.GetFirstChild(); child != null; child = _listBox.GetFirstChild())
            _listBox.Remove(child);
        // Hidden whenever the trash is empty; this is re-evaluated on every rebuild.
        _emptyButton.Visible = !_vm.IsEmpty;

        if (_vm.IsEmpty)
        {
            var empty = Label.New(_vm.EmptyText);
            empty.AddCssClass("td-muted");
            empty.MarginTop = 16;
            empty.Halign = Align.Center;
            _listBox.Append(empty);
            return;
        }

        Section(_vm.ProjectsHeader, _vm.ProjectItems);
        Section(_vm.TemplatesHeader, _vm.TemplateItems);
        Section(_vm.TasksHeader, _vm.TaskItems);
    }

    private void Section(string header, IReadOnlyList<TrashItemViewModel> items)
    {
        if (items.Count == 0)
            return;
        var label = Label.New(header);
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.MarginTop = 8;
        _listBox.Append(label);
        foreach (var item in items)
            _listBox.Append(Row(item));
    }

    private Widget Row(TrashItemViewModel item)
    {
        var card = GtkUi.Box(Orientation.Horizontal, 10);
        card.AddCssClass("td-card");
        var row = GtkUi.Box(Orientation.Horizontal, 10);
        row.MarginStart = 12;
        row.MarginEnd = 12;
        row.MarginTop = 9;
        row.MarginBottom = 9;
        row.Hexpand = true;

        var text = GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        var title = Label.New(item.Title);
        title.Halign = Align.Start;
        title.Xalign = 0f;
        title.Wrap = true;
        text.Append(title);
        if (item.SharedCaption is { } caption)
        {
            var captionLabel = Label.New(caption);
            captionLabel.AddCssClass("td-muted");
            captionLabel.Halign = Align.Start;
            captionLabel.Xalign = 0f;
            text.Append(captionLabel);
        }
        if (item.DaysLeft is { } days)
        {
            var daysLabel = Label.New(days);
            daysLabel.AddCssClass("td-muted");
            daysLabel.Halign = Align.Start;
            daysLabel.Xalign = 0f;
            text.Append(daysLabel);
        }
        row.Append(text);

        var restore = Button.NewWithLabel("Restore");
        restore.AddCssClass("td-ghost");
        restore.Valign = Align.Center;
        restore.OnClicked += (_, _) => _vm.Restore(item);
        row.Append(restore);

        var deleteForever = Button.NewWithLabel("Delete Forever");
        deleteForever.AddCssClass("td-flat");
        deleteForever.Valign = Align.Center;
        // The danger style goes on the label that NewWithLabel placed inside the button, so only
        // the text is tinted; the type check skips this if the child is not a Label.
        if (deleteForever.GetChild() is Label deleteLabel)
            deleteLabel.AddCssClass("td-danger");
        // A shared-item message from the view model takes precedence; when it returns null, the
        // per-item delete message is used instead.
        deleteForever.OnClicked += (_, _) => ConfirmDialog.Show(this, "Delete Forever",
            _vm.SharedDeleteForeverMessage(item) ?? _vm.DeleteForeverMessageFor(item),
            "Delete Forever", () => _vm.DeleteForever(item));
        row.Append(deleteForever);

        card.Append(row);
        return card;
    }
}
