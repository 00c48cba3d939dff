using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Services;
using Privabex.Sync.Models;

namespace Privabex.App.ViewModels;

/// <summary>A flat search hit, ready to render with its kind and a light preview.</summary>
public sealed class SearchResultViewModel : ViewModelBase
{
    public SearchResultViewModel(string kindLabel, string title, string snippet, TLTask? task, TLNote? note, string? addedBy = null)
    {
        KindLabel = kindLabel;
        Title = title;
        Snippet = snippet;
        Task = task;
        Note = note;
        // An empty contributor name becomes null, so HasAddedBy never shows a blank "Added by"
        // line.
        AddedByLabel = string.IsNullOrEmpty(addedBy) ? null : addedBy;
    }

    public string KindLabel { get; }
    public string Title { get; }
    public string Snippet { get; }
    public TLTask? Task { get; }
    public TLNote? Note { get; }

    /// <summary>The human "Added by" for a note result, or null when none was given.</summary>
    public string? AddedByLabel { get; }

    /// <summary>True only for a result that says who added it.</summary>
    public bool HasAddedBy => AddedByLabel is not null;

    /// <summary>True when there is a preview line or an "Added by" line; a task with no preview and no contributor says just its title, not an empty line.</summary>
    public bool ShowsSecondLine => !string.IsNullOrEmpty(Snippet) || HasAddedBy;
}

/// <summary>Universal search: query tasks and notes and show every hit under its
/// kind, with a light preview, selecting one to open that editor's own sheet.</summary>
public sealed class SearchViewModel : ViewModelBase, IDisposable, ITaskRowHost
{
    private readonly PrivabexDataService _data;
    private readonly Action<TLTask>? _openTask;
    private readonly Action<TLNote>? _openNote;
    private readonly Func<TaskRowController>? _rows;
    private readonly Func<TLTask, TaskItemViewModel>? _makeRow;

    public const string Placeholder = "Search tasks and notes...";
    public const string NoResults = "No results found";

    public SearchViewModel(PrivabexDataService data, Action<TLTask>? openTask = null, Action<TLNote>? openNote = null,
        Func<TaskRowController>? rows = null, Func<TLTask, TaskItemViewModel>? makeRow = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _openTask = openTask;
        _openNote = openNote;
        _rows = rows;
        // The same row (and the same controller) the Today page uses, so every
        // settle, uncomplete, reschedule and delete rides the one owned flow.
        _makeRow = makeRow;
        TaskRows = new ObservableCollection<TaskItemViewModel>();
        TaskResults = new ObservableCollection<SearchResultViewModel>();
        NoteResults = new ObservableCollection<SearchResultViewModel>();
        // A parameter that isn't a search result opens nothing; Open checks the task before the
        // note.
        OpenCommand = new RelayCommand(p => Open(p as SearchResultViewModel));
        // A change to either section re-raises that section's property for the page's bindings.
        TaskResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TaskResults));
        NoteResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(NoteResults));
        _data.SnapshotUpdated += OnSnapshotUpdated;
    }

    public ObservableCollection<SearchResultViewModel> TaskResults { get; }
    public ObservableCollection<SearchResultViewModel> NoteResults { get; }

    public RelayCommand OpenCommand { get; }

    /// <summary>The matching tasks as interactive rows (not just result summaries),
    /// so checkbox/star/schedule/delete work straight from search without
    /// navigating to the task first. Rebuilt by Refresh.</summary>
    public ObservableCollection<TaskItemViewModel> TaskRows { get; }

    public TaskRowController? Rows => _rows?.Invoke();

    /// <summary>No rubber-band selection in search.</summary>
    public TaskSelection? Selection => null;

    /// <summary>The current rows' ids, built fresh each call.</summary>
    public IReadOnlyList<string> DisplayOrder =>
        TaskRows.Select(r => r.Id).ToList();

    /// <summary>Search results are a filtered view: no self-edit, no reorder, no
    /// indent, by design (not by omission; reordering a filtered set is
    /// meaningless and the menu shows no disabled lines).</summary>
    public bool CanReorder => false;
    /// <summary>
    /// Left empty because CanReorder is false; the host interface still requires these members.
    /// </summary>
    public void MoveStep(TLTask task, int delta) { }
    public void DropAt(string movedId, int targetIndex) { }

    /// <summary>The flat results and the "No results found" line are alternatives, not
    /// stacked. The line exists only once a query has come up empty.</summary>
    public bool ShowsNoResults => HasQuery && !HasResults;

    private string _query = "";
    public string Query
    {
        get => _query;
        set
        {
            if (SetField(ref _query, value))
            {
                // Refresh raises the count properties itself; the later raises repeat them after
                // HasQuery changes, because ShowsNoResults depends on both.
                Refresh();
                OnPropertyChanged(nameof(HasQuery));
                OnPropertyChanged(nameof(ResultCount));
                OnPropertyChanged(nameof(HasResults));
            }
        }
    }

    public bool HasQuery => !string.IsNullOrWhiteSpace(_query);

    public int ResultCount => TaskResults.Count + NoteResults.Count;

    public bool HasResults => ResultCount > 0;

    public void Refresh()
    {
        TaskResults.Clear();
        NoteResults.Clear();
        TaskRows.Clear();
        // Trimmed so a query of only spaces matches nothing, just like an empty query.
        var term = _query?.Trim();
        if (string.IsNullOrEmpty(term))
        {
            // The collections were just cleared, so the counts are raised even on this early
            // return.
            NotifyCounts();
            return;
        }
        foreach (var t in _data.VisibleTasks)
        {
            if ((t.Title?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (t.Notes?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                TaskResults.Add(new SearchResultViewModel(
                    "Task",
                    string.IsNullOrWhiteSpace(t.Title) ? "(untitled task)" : t.Title!,
                    Snippet(t.Notes), task: t, note: null));
                // Rows are built only when a factory is supplied; otherwise TaskRows stays empty
                // while TaskResults still lists hits.
                if (_makeRow is not null) TaskRows.Add(_makeRow(t));
            }
        }
        foreach (var n in SearchableNotes())
        {
            if ((n.Title?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (n.Body?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                NoteResults.Add(new SearchResultViewModel(
                    "Note",
                    string.IsNullOrWhiteSpace(n.Title) ? "(untitled note)" : n.Title!,
                    Snippet(n.Body), task: null, note: n,
                    addedBy: AddedBy.RowLine(_data, n)));
            }
        }
        NotifyCounts();
    }

    private void Open(SearchResultViewModel? result)
    {
        if (result?.Task is { } t) _openTask?.Invoke(t);
        else if (result?.Note is { } n) _openNote?.Invoke(n);
    }

    /// <summary>
    /// Every note search can match: my own list and each shared project's live
    /// notes. The shared pages already render the same set from
    /// <c>SharedProject.Notes</c>, so omitting it made a teammate's note
    /// unfindable here while remaining visible everywhere else.
    /// </summary>
    private IEnumerable<TLNote> SearchableNotes()
    {
        // Own notes come first, so a note that also appears in a shared project is yielded once,
        // as the own copy.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in _data.Notes)
        {
            if (seen.Add(n.Id)) yield return n;
        }
        foreach (var shared in _data.SharedProjects)
        {
            foreach (var n in shared.Notes)
            {
                if (seen.Add(n.Id)) yield return n;
            }
        }
    }

    private static string Snippet(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Only \n is flattened; with text of 250 characters this returns the first 100 plus "…",
        // 101 characters in all.
        var flat = text!.Replace('\n', ' ').Trim();
        return flat.Length > 100 ? flat[..100] + "…" : flat;
    }

    private void NotifyCounts()
    {
        OnPropertyChanged(nameof(ResultCount));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowsNoResults));
    }

    /// <summary>
    /// Posted to the UI thread for the same reason as the projects page: Refresh clears and refills
    /// bound collections.
    /// </summary>
    private void OnSnapshotUpdated() => UiDispatcher.Post(Refresh);

    public void Dispose() => _data.SnapshotUpdated -= OnSnapshotUpdated;
}
