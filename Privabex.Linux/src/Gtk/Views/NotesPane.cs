/*
 * Presents a Notes view that switches a Stack between a "list" page built from
 * NotesViewModel.Notes and an "edit" page hosting one NoteEditorBox. The list is rebuilt from
 * scratch each time the collection changes. Row clicks, New Note and ShowNote open editors through
 * OpenEditor, which replaces the edit page's contents and records the editor in _editor. Finishing
 * through save, delete, Cancel or Back goes through CloseEditor, which clears that field and the
 * page and returns to the list. While an editor is open, ShowNote goes through its ConfirmLeave so
 * unsaved changes are asked about before being replaced.
 */
using System.Linq;
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The cross-project Notes view — a note list that swaps in place for an editor.</summary>
internal sealed class NotesPane : Box
{
    private readonly NotesViewModel _vm;
    private readonly Stack _stack;
    private readonly Box _listBox;
    private readonly Box _editHost;
    /// <summary>
    /// Null whenever the list page is showing; ShowNote compares against it to avoid reopening the
    /// note already being edited.
    /// </summary>
    private NoteEditorBox? _editor;

    public NotesPane(MainWindowViewModel shell)
        : base(GtkUi.NoArgs)
    {
        _vm = shell.NotesVm;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = true;
        Vexpand = true;

        _stack = new Stack { Hexpand = true, Vexpand = true };

        Box listPage = GtkUi.Box(Orientation.Vertical, 10);
        ScrolledWindow scroll = new() { Hexpand = true, Vexpand = true };
        // No horizontal scrolling: rows are held to the pane's width and long previews ellipsize
        // instead.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _listBox = GtkUi.Box(Orientation.Vertical, 6);
        scroll.SetChild(_listBox);
        listPage.Append(scroll);

        Button create = Button.NewWithLabel("New Note");
        create.AddCssClass("td-cta");
        create.Halign = Align.Start;
        create.OnClicked += (_, _) => OpenEditor(_vm.NewNote());
        listPage.Append(create);
        _stack.AddNamed(listPage, "list");

        _editHost = GtkUi.Box(Orientation.Vertical, 10);
        _editHost.Hexpand = true;
        _editHost.Vexpand = true;
        _stack.AddNamed(_editHost, "edit");
        _stack.SetVisibleChildName("list");
        Append(_stack);

        // Each change to the collection, however small, leads to one posted full rebuild.
        _vm.Notes.CollectionChanged += (_, _) => UiDispatcher.Post(RebuildList);
        RebuildList();
    }

    /// <summary>Opens <paramref name="note"/> in the editor.</summary>
    public void ShowNote(Privabex.Sync.Models.TLNote note)
    {
        // Prefers the collection's instance with the same Id so the editor works on the listed
        // object; a note not in the list is edited as passed in.
        var listed = _vm.Notes.FirstOrDefault(n => n.Id == note.Id) ?? note;
        if (_editor?.NoteId == listed.Id)
        {
            return;
        }

        if (_editor is not null)
        {
            // Ask before replacing unsaved edits.
            _editor.ConfirmLeave(() => OpenEditor(_vm.Edit(listed)));
        }
        else
        {
            OpenEditor(_vm.Edit(listed));
        }
    }

    private void RebuildList()
    {
        // Every row is removed and recreated; no row widgets are reused between rebuilds.
        Clear(_listBox);
        if (_vm.IsEmpty)
        {
            Label empty = Label.New(_vm.EmptyTitle);
            empty.AddCssClass("td-h3");
            empty.MarginTop = 16;
            _listBox.Append(empty);
            Label detail = Label.New(_vm.EmptyDetail);
            detail.AddCssClass("td-muted");
            detail.Wrap = true;
            detail.MaxWidthChars = 60;
            detail.Justify = Justification.Center;
            _listBox.Append(detail);
            return;
        }

        foreach (var note in _vm.Notes)
        {
            var captured = note;
            Box row = GtkUi.Box(Orientation.Horizontal, 10);
            row.AddCssClass("td-card");
            Box line = GtkUi.Box(Orientation.Horizontal, 10);
            line.MarginStart = 12;
            line.MarginEnd = 12;
            line.MarginTop = 9;
            line.MarginBottom = 9;
            line.Hexpand = true;
            Box textColumn = GtkUi.Box(Orientation.Vertical, 1);
            textColumn.Hexpand = true;
            Label title = Label.New(string.IsNullOrEmpty(note.Title) ? "Untitled" : note.Title);
            title.Halign = Align.Start;
            title.Xalign = 0;
            textColumn.Append(title);
            // When Preview returns an empty string the row shows only its title.
            string previewText = NotesViewModel.Preview(note.Body);
            if (previewText.Length > 0)
            {
                Label preview = Label.New(previewText);
                preview.AddCssClass("td-muted");
                preview.Halign = Align.Start;
                preview.Xalign = 0;
                preview.Ellipsize = Pango.EllipsizeMode.End;
                textColumn.Append(preview);
            }
            line.Append(textColumn);
            Button delete = Button.NewFromIconName("user-trash-symbolic");
            delete.AddCssClass("td-flat");
            // The accessible name includes the title, e.g. a note titled "Groceries" gives "Delete
            // Groceries", and falls back to "Delete Note" for a blank title.
            GtkA11y.Name(delete, string.IsNullOrWhiteSpace(captured.Title) ? "Delete Note" : $"Delete {captured.Title}");
            // After confirmation the deletion runs through the view model's command; the pane does
            // not edit its own rows here.
            delete.OnClicked += (_, _) => ConfirmDialog.Show(this, "Delete Note", "Are you sure you want to delete this note?", "Delete", () => _vm.DeleteCommand.Execute(captured));
            line.Append(delete);
            row.Append(line);
            // A row click opens the note.
            GestureClick click = GestureClick.New();
            // Only the primary mouse button opens a note.
            click.SetButton(1);
            // No ConfirmLeave here: the list page is visible only when CloseEditor has set _editor
            // to null or before any editor opened, so there is nothing unsaved to replace.
            click.OnReleased += (_, _) => OpenEditor(_vm.Edit(captured));
            row.AddController(click);
            _listBox.Append(row);
        }
    }

    private void OpenEditor(NoteEditorModel editor)
    {
        // Removes any previous back row and editor so the edit page holds exactly one editor.
        Clear(_editHost);
        Box back = GtkUi.Box(Orientation.Horizontal, 8);
        Button backButton = Button.NewFromIconName("go-previous-symbolic");
        backButton.AddCssClass("td-flat");
        GtkA11y.Name(backButton, "Back to notes");
        back.Append(backButton);
        _editHost.Append(back);
        // CloseEditor becomes the editor's onFinished, so a successful save or a delete returns to
        // the list.
        _editor = new NoteEditorBox(editor, CloseEditor);
        // Back goes through ConfirmLeave, so unsaved changes prompt before the list returns.
        backButton.OnClicked += (_, _) => _editor?.ConfirmLeave(CloseEditor);
        _editHost.Append(_editor);
        _stack.SetVisibleChildName("edit");
    }

    private void CloseEditor()
    {
        // Cleared first so ShowNote sees no open editor from this point on.
        _editor = null;
        Clear(_editHost);
        _stack.SetVisibleChildName("list");
    }

    private static void Clear(Box box)
    {
        // The next sibling is read before Remove, since removing a child unlinks it from its
        // siblings.
        Widget? child = box.GetFirstChild();
        while (child is not null)
        {
            Widget? next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }
}
