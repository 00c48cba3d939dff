/*
 * Hosts an in-place editor for one note whose widgets push each edit straight into a
 * NoteEditorModel, which owns the note's state, saving and deleting. The title entry, project
 * drop-down and content buffer write to the model on every change; Save and Delete post the
 * model's async calls through the UI dispatcher and then call onFinished, Save only when it
 * reports success. Save's enabled state combines a local lock flag with the model's CanSave and is
 * resynced from SetEditable and from CanSave notifications, a subscription dropped when the widget
 * is unrealized. ConfirmLeave is the exit gate used by Cancel and by whoever hosts the editor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>An in-place editor for one note.</summary>
internal sealed class NoteEditorBox : Box
{
    private readonly NoteEditorModel _editor;
    private readonly Button _save;
    /// <summary>
    /// Widgets locked and unlocked by SetEditable; Cancel never joins this list, and Save is
    /// governed separately by SyncSave.
    /// </summary>
    private readonly List<Widget> _editFields = new();
    /// <summary>
    /// Starts true, so Save follows CanSave alone until SetEditable(false) is called.
    /// </summary>
    private bool _editable = true;

    public NoteEditorBox(NoteEditorModel editor, System.Action onFinished)
        : base(GtkUi.NoArgs)
    {
        _editor = editor;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = true;
        Vexpand = true;

        Label heading = Label.New(editor.Heading);
        heading.AddCssClass("td-h2");
        heading.Halign = Align.Start;
        Append(heading);

        Entry title = new Entry { Hexpand = true };
        title.AddCssClass("td-input");
        title.SetPlaceholderText("Note title");
        title.SetText(editor.Title);
        // OnNotify fires for every property of the entry, so only "text" changes are copied to the
        // model.
        title.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text")
            {
                editor.Title = title.GetText();
            }
        };
        Append(title);
        _editFields.Add(title);

        if (editor.AddedByLine is { } addedBy)
        {
            Label who = Label.New(addedBy);
            who.Xalign = 0;
            who.Halign = Align.Start;
            who.AddCssClass("td-muted");
            Append(who);
        }

        Box projectRow = GtkUi.Box(Orientation.Horizontal, 8);
        Label projectLabel = Label.New("Project");
        projectLabel.AddCssClass("td-section");
        projectRow.Append(projectLabel);
        // The list is read once; the selection handler maps drop-down positions back to it by
        // index, relying on its order matching the strings passed to the drop-down.
        IReadOnlyList<MoveTarget> choices = editor.ProjectChoices;
        DropDown project = DropDown.NewFromStrings(choices.Select(c => c.Name).ToArray());
        // FindIndex gives -1 when the note's project is not among the choices; Math.Max turns that
        // into 0, so the first choice is shown.
        int currentIndex = choices.ToList().FindIndex(c => c.ProjectId == editor.ProjectId);
        project.SetSelected((uint)Math.Max(0, currentIndex));
        project.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected")
            {
                return;
            }
            int index = (int)project.GetSelected();
            // GetSelected returns an unsigned position; GTK's "no selection" value (the largest
            // uint) becomes -1 after the cast, so this check skips it along with any position past
            // the list.
            if (index >= 0 && index < choices.Count)
            {
                editor.ProjectId = choices[index].ProjectId;
            }
        };
        projectRow.Append(project);
        Append(projectRow);
        _editFields.Add(project);

        Label bodyLabel = Label.New("Content");
        bodyLabel.AddCssClass("td-section");
        bodyLabel.Halign = Align.Start;
        Append(bodyLabel);

        TextView body = TextView.New();
        body.AddCssClass("td-input");
        body.WrapMode = WrapMode.Word;
        body.Vexpand = true;
        TextBuffer buffer = body.GetBuffer();
        if (!string.IsNullOrEmpty(editor.Content))
        {
            // A length of -1 tells GTK to take the whole string.
            buffer.SetText(editor.Content, -1);
        }

        // Attached after the initial SetText, so loading existing content is not written back to
        // the model as an edit.
        buffer.OnChanged += (_, _) => editor.Content = buffer.Text ?? string.Empty;
        _editFields.Add(body);
        ScrolledWindow bodyScroll = new() { Hexpand = true, Vexpand = true };
        bodyScroll.SetChild(body);
        Append(bodyScroll);

        Box buttons = GtkUi.Box(Orientation.Horizontal, 8);
        if (editor.ShowsDelete)
        {
            Button delete = Button.NewWithLabel("Delete Note");
            delete.AddCssClass("td-flat");
            // NewWithLabel gives the button a Label child; the pattern match only styles it when
            // that child is really a Label.
            if (delete.GetChild() as Label is { } deleteLabel)
            {
                deleteLabel.AddCssClass("td-danger");
            }
            // After confirmation DeleteAsync is awaited and onFinished runs once it completes,
            // with no check of its outcome.
            delete.OnClicked += (_, _) => ConfirmDialog.Show(
                this, "Delete Note", "Are you sure you want to delete this note?", "Delete", () =>
                UiDispatcher.Post(async () =>
                {
                    await editor.DeleteAsync();
                    onFinished();
                }));
            buttons.Append(delete);
            _editFields.Add(delete);
        }

        Box spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        buttons.Append(spacer);

        Button cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("td-flat");
        cancel.OnClicked += (_, _) => ConfirmLeave(onFinished);
        buttons.Append(cancel);
        _save = Button.NewWithLabel("Save");
        _save.AddCssClass("td-cta");
        // onFinished runs only when SaveAsync returns true; otherwise the editor stays open with
        // the user's edits.
        _save.OnClicked += (_, _) => UiDispatcher.Post(async () =>
        {
            if (await editor.SaveAsync())
            {
                onFinished();
            }
        });
        buttons.Append(_save);
        Append(buttons);
        // Gives Save its first enabled state before any notification arrives.
        SyncSave();

        editor.PropertyChanged += OnEditorChanged;
        // Unsubscribing on unrealize stops the model's event from holding and updating this widget
        // after it leaves the window.
        OnUnrealize += (_, _) => editor.PropertyChanged -= OnEditorChanged;

        if (editor.IsNew)
        {
            // Posted so the focus request runs after the constructor returns, giving the caller a
            // chance to place the box in a window first.
            UiDispatcher.Post(() => title.GrabFocus());
        }
    }

    /// <summary>The edited note's id.</summary>
    public string NoteId => _editor.NoteId;

    /// <summary>
    /// Locks or unlocks every edit control; Cancel stays available.
    /// </summary>
    public void SetEditable(bool editable)
    {
        // The flag is stored so later CanSave notifications keep Save disabled while the editor is
        // locked.
        _editable = editable;
        foreach (Widget field in _editFields)
        {
            field.SetSensitive(editable);
        }

        SyncSave();
    }

    private void SyncSave()
    {
        _save.Sensitive = _editable && _editor.CanSave;
    }

    /// <summary>
    /// Only CanSave affects this widget; other property changes are ignored.
    /// </summary>
    private void OnEditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "CanSave")
        {
            SyncSave();
        }
    }

    /// <summary>
    /// Leaves the editor, asking first when there are unsaved changes:
    /// "Discard changes?" with "Keep Editing" / "Discard".
    /// </summary>
    public void ConfirmLeave(System.Action onLeave)
    {
        // With no unsaved changes the caller's action runs at once, with no dialog.
        if (!_editor.IsDirty)
        {
            onLeave();
            return;
        }

        Window dialog = ViewsDialog.Window(this, "Discard changes?", width: 400);
        Box body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading("Discard changes?"));
        body.Append(ViewsDialog.Text("You have unsaved changes to this note.", muted: true));
        Box row = GtkUi.Box(Orientation.Horizontal, 8);
        row.Halign = Align.End;
        // Keep Editing only closes the dialog; onLeave is not called, so the editor and its edits
        // stay.
        row.Append(ViewsDialog.Button("Keep Editing", "td-flat", () => dialog.Close()));
        Button discard = ViewsDialog.Button("Discard", "destructive-action", () =>
        {
            // The dialog is closed before onLeave runs, so the action never sees it still open.
            dialog.Close();
            onLeave();
        });
        row.Append(discard);
        body.Append(row);
        dialog.SetChild(body);
        dialog.Present();
    }
}
