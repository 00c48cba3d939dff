using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>The standalone Notes collection: notes not filed under any project (<c>project_id == null</c>). Drives <c>NotesPage</c>; the notes reader reuses <see cref="Preview"/> so both show the same snippet.</summary>
/// <remarks>The body is a plain TextBox and saves on focus-loss, like <see cref="TasksViewModel"/>'s title/body fields. Create and delete are discrete calls to <see cref="NoteService"/>; the full editor screen is <see cref="NoteEditorModel"/>.</remarks>
public sealed class NotesViewModel : ViewModelBase, System.IDisposable
{
    private readonly PrivabexDataService _data;
    private readonly NoteService _service;

    public NotesViewModel(PrivabexDataService data, NoteService service)
    {
        _data = data ?? throw new System.ArgumentNullException(nameof(data));
        _service = service ?? throw new System.ArgumentNullException(nameof(service));
        Notes = new ObservableCollection<TLNote>();
        // The Create button stays disabled while the quick-add box is blank or whitespace;
        // NewNoteTitle's setter re-raises this check on every edit.
        CreateCommand = new RelayCommand(CreateAsync, () => !string.IsNullOrWhiteSpace(_newNoteTitle));
        DeleteCommand = new RelayCommand(DeleteAsync);
        // The store holds this handler until Dispose runs, so the owner must dispose this view
        // model or it keeps repainting after the page is gone.
        _data.SnapshotUpdated += OnSnapshotUpdated;
        Refresh();
    }
    public ObservableCollection<TLNote> Notes { get; }
    public RelayCommand CreateCommand { get; }
    public RelayCommand DeleteCommand { get; }

    /// <summary>Whether the Notes collection is empty; the page swaps its table for <see cref="EmptyTitle"/>/<see cref="EmptyDetail"/> on it.</summary>
    public bool IsEmpty => Notes.Count == 0;

    /// <summary>The collection's empty heading.</summary>
    public string EmptyTitle => EmptyTitleText;

    /// <summary>The empty collection's detail: the filing rule for a user who HAS notes filed under projects, the call to action for one who has none at all.</summary>
    public string EmptyDetail => _data.Notes.Any(n => !string.IsNullOrEmpty(n.ProjectId)) ? EmptyWithFiledNotes : EmptyWithoutNotes;

    /// <summary>A blank, unsaved editor.</summary>
    public NoteEditorModel NewNote() => new(_data, _service, null);

    /// <summary>An editor over an EXISTING note.</summary>
    public NoteEditorModel Edit(TLNote note) => new(_data, _service, note);

    /// <summary>The row's body snippet: newlines flatten to one space (a row is one line), capped at 100 characters.</summary>
    public static string Preview(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";
        // CR and LF each become a space, so a CRLF break becomes two spaces; only the ends are
        // trimmed.
        var flat = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Example: a 250-character flattened body shows its first 100 characters; a 100-character
        // body shows whole.
        return flat.Length <= 100 ? flat : flat[..100];
    }

    private string _newNoteTitle = "";
    /// <summary>The inline quick-add title box's text; the box clears after an add so titles batch-add.</summary>
    public string NewNoteTitle { get => _newNoteTitle; set { if (SetField(ref _newNoteTitle, value)) CreateCommand.RaiseCanExecuteChanged(); } }

    /// <summary>Repaints the collection from the store's cached notes, ordered by sort order, then creation time.</summary>
    public void Refresh()
    {
        Notes.Clear();
        // Only notes with no project id are shown, whether that id is null or empty; filed notes
        // stay in the store but never reach this list.
        foreach (var note in _data.Notes.Where(n => string.IsNullOrEmpty(n.ProjectId)).OrderBy(n => n.SortOrder).ThenBy(n => n.CreatedAt))
            Notes.Add(note);
        // IsEmpty and EmptyDetail are computed, so the page only sees new values when they are
        // raised here after every repaint.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyDetail));
    }
    /// <summary>Writes the note as one whole-record update.</summary>
    public Task SaveAsync(TLNote note) => _service.UpdateAsync(note);

    /// <summary>Creates over <see cref="NewNoteTitle"/>'s text (trimmed) with an empty body; no-op on blank. The add lands in Notes when the fresh snapshot arrives; then the box clears.</summary>
    private async Task CreateAsync()
    {
        var title = _newNoteTitle.Trim();
        if (title.Length == 0) return;
        await _service.CreateAsync(new TLNote
        {
            Id = Guid.NewGuid().ToString(),
            Title = title,
            Body = "",
            SortOrder = Notes.Count
        });
        // This runs only after CreateAsync completes; if it throws, the typed title stays in the
        // box.
        NewNoteTitle = "";
    }

    /// <summary>Deletes the note the command's parameter names.</summary>
    private async Task DeleteAsync(object? param)
    {
        // A parameter that is not a note is ignored.
        if (param is TLNote note)
        {
            await _service.DeleteAsync(note.Id);
        }
    }

    /// <summary>Repaints on the UI thread after any store refresh.</summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Refresh);

    /// <summary>
    /// Unhooks the snapshot handler subscribed in the constructor.
    /// </summary>
    public void Dispose() => _data.SnapshotUpdated -= OnSnapshotUpdated;

    /// <summary>The collection's empty heading.</summary>
    public const string EmptyTitleText = "No notes yet";
    /// <summary>Detail for a user who HAS notes, but none standalone.</summary>
    public const string EmptyWithFiledNotes = "Notes you filed under a project live in that project's Notes tab. Click below to start one here.";
    /// <summary>Detail for a user with no notes at all.</summary>
    public const string EmptyWithoutNotes = "Click the button below to add a note.";
}
