using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>
/// The new and edit note sheet: title, content and project, saved through the note service. An
/// existing note can also be deleted from here.
/// </summary>
public sealed class NoteEditorModel : ViewModelBase
{
    public const string NewHeading = "New Note";
    public const string EditHeading = "Edit Note";
    public const string TitlePlaceholder = "Note title";
    public const string ContentLabel = "Content";
    /// <summary>The label of the project picker, also the name shown for a project without one.</summary>
    public const string ProjectLabel = "Project";
    public const string NoProject = "No Project";
    public const string SaveLabel = "Save";
    public const string CancelLabel = "Cancel";
    public const string DeleteLabel = "Delete Note";
    public const string NewNoteButton = "New Note";

    private readonly NoteService _service;
    private readonly PrivabexDataService _data;
    private readonly TLNote? _original;
    private readonly string? _initialTitle;
    private readonly string? _initialContent;
    private readonly string? _initialProject;
    private string _title;
    private string _content;
    private string? _projectId;

    public NoteEditorModel(PrivabexDataService data, NoteService service, TLNote? note, string? projectId = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _original = note;
        // Both initial values are empty rather than null for a new note, so a fresh editor is not
        // dirty.
        _initialTitle = note?.Title ?? "";
        _initialContent = note?.Body ?? "";
        // New Note seeds the project it was opened from; a missing or blank seed means no project.
        _initialProject = note is null ? Normalize(projectId) : Normalize(note.ProjectId);
        _title = _initialTitle;
        _content = _initialContent;
        _projectId = _initialProject;
        // No Project first, then the destination projects for the note's current project.
        ProjectChoices = new[] { new MoveTarget(null, NoProject) }
            .Concat(data.DestinationProjects(_initialProject)
                .Select(p => new MoveTarget(p.Id, string.IsNullOrEmpty(p.Name) ? ProjectLabel : p.Name)))
            .ToList();
    }

    public event Action? Closed;

    public bool IsNew => _original is null;
    public string Heading => IsNew ? NewHeading : EditHeading;
    public string? NoteId => _original?.Id;

    public string Title
    {
        get => _title;
        set
        {
            if (!SetField(ref _title, value ?? "")) return;
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    public string Content
    {
        get => _content;
        set
        {
            if (!SetField(ref _content, value ?? "")) return;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>The note's project, null or empty is No Project. Saved on Save along with the title
    /// and content.</summary>
    public string? ProjectId
    {
        get => _projectId;
        set
        {
            if (!SetField(ref _projectId, Normalize(value))) return;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    public IReadOnlyList<MoveTarget> ProjectChoices { get; }

    /// <summary>The edit header's "Added by X", null when this row keeps no attribution.</summary>
    public string? AddedByLine => _original is null ? null : AddedBy.EditorLine(_data, _original);
    public bool HasAddedBy => AddedByLine is not null;

    public bool CanSave => !string.IsNullOrWhiteSpace(_title);
    public bool ShowsDelete => !IsNew;
    /// <summary>
    /// Ordinal compare of the raw text, so whitespace-only edits count as changes even though the
    /// title is saved trimmed.
    /// </summary>
    public bool IsDirty => !string.Equals(_title, _initialTitle, StringComparison.Ordinal)
                           || !string.Equals(_content, _initialContent, StringComparison.Ordinal)
                           || !string.Equals(_projectId, _initialProject, StringComparison.Ordinal);

    public async Task<bool> SaveAsync()
    {
        if (!CanSave) return false;
        var now = DateTimeOffset.UtcNow;
        if (_original is null)
        {
            // New notes sort after existing notes in the note's own project.
            var notes = _data.Notes.Where(n => string.Equals(Normalize(n.ProjectId), _projectId, StringComparison.Ordinal)).ToList();
            var note = new TLNote
            {
                Id = Guid.NewGuid().ToString(),
                Title = _title.Trim(),
                Body = _content,
                ProjectId = _projectId,
                SortOrder = notes.Count == 0 ? 0 : notes.Max(n => n.SortOrder) + 1,
                CreatedAt = now, UpdatedAt = now,
            };
            await _service.CreateAsync(note).ConfigureAwait(true);
        }
        else
        {
            // The loaded note is changed in place before the update call, so it holds the new
            // values even when the update fails.
            _original.Title = _title.Trim();
            _original.Body = _content;
            _original.ProjectId = _projectId;
            _original.UpdatedAt = now;
            await _service.UpdateAsync(_original).ConfigureAwait(true);
        }
        // Closed is raised only after the service call returned; a thrown error leaves the sheet
        // open.
        Closed?.Invoke();
        return true;
    }

    public async Task DeleteAsync()
    {
        if (_original is null) return;
        await _service.DeleteAsync(_original.Id).ConfigureAwait(true);
        Closed?.Invoke();
    }

    private static string? Normalize(string? projectId) => string.IsNullOrEmpty(projectId) ? null : projectId;
}
