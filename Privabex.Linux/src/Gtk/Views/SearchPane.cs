/*
 * A vertical GTK pane that copies each edit of its search field into the view model's Query and
 * redraws its results when the view model reports a change in result count or in whether results
 * exist. Task results go to a shared task row list, while note results are built here as cards
 * whose click runs the view model's open command. Each rebuild empties and refills the note list,
 * then sets the visibility of the headers, the lists and one message label from the result counts.
 * The constructor subscribes to PropertyChanged and then renders once, so the pane is filled
 * before any notification arrives.
 */
using Gtk;

using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

// Phone parity: the Search destination as a content pane — search field above, results below.
internal sealed class SearchPane : Box
{
    /// <summary>
    /// Source of the query, the task and note results and the open command, and also handed to the
    /// task row list.
    /// </summary>
    private readonly SearchViewModel _vm;
    private readonly Entry _searchEntry;
    /// <summary>
    /// _empty carries both the initial prompt and the no-results message; Rebuild picks its text.
    /// </summary>
    private readonly Label _taskHeader, _noteHeader, _empty;
    private readonly TaskRowListBox _taskList;
    /// <summary>
    /// Plain box of note cards, emptied by Clear at the start of every rebuild.
    /// </summary>
    private readonly Box _noteList;

    public SearchPane(SearchViewModel vm) : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        _vm = vm;
        BravelyAccountGtk.GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = true;
        Vexpand = true;

        var searchRow = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 8);
        _searchEntry = new Entry { Hexpand = true };
        _searchEntry.AddCssClass("td-input");
        _searchEntry.SetPlaceholderText("Search tasks and notes...");
        // OnNotify fires for every property of the entry, so anything other than "text" is ignored
        // and only edits reach Query.
        _searchEntry.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "text") return;
            _vm.Query = _searchEntry.GetText();
        };
        searchRow.Append(_searchEntry);
        Append(searchRow);

        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);

        var body = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 8);
        _empty = Label.New("Type to search your tasks and notes.");
        _empty.AddCssClass("td-muted");
        _empty.MarginTop = 16;
        _empty.Halign = Align.Start;
        _empty.Xalign = 0f;
        _empty.Wrap = true;
        body.Append(_empty);

        _taskHeader = SectionHeader("Tasks");
        body.Append(_taskHeader);
        // The task list gets the same view model as this pane.
        _taskList = new TaskRowListBox(_vm);
        body.Append(_taskList);

        _noteHeader = SectionHeader("Notes");
        body.Append(_noteHeader);
        _noteList = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 6);
        body.Append(_noteList);

        scroll.SetChild(body);
        Append(scroll);

        // Subscribed before the first Rebuild so no change raised after construction is missed.
        _vm.PropertyChanged += OnVmPropertyChanged;
        Rebuild();
    }

    public void FocusSearch() => _searchEntry.GrabFocus();

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Rebuild touches widgets, so it is posted through UiDispatcher rather than run directly
        // from the PropertyChanged callback.
        Privabex.App.Services.UiDispatcher.Post(() =>
        {
            // Only these two properties trigger a redraw; a Query change alone redraws nothing
            // until the view model updates one of them.
            if (e.PropertyName is nameof(SearchViewModel.ResultCount) or nameof(SearchViewModel.HasResults))
                Rebuild();
        });
    }

    private void Rebuild()
    {
        // Old note cards are removed first, otherwise each rebuild would append a second copy of
        // the results.
        Clear(_noteList);
        var hasQuery = _vm.HasQuery;

        // Tasks render flat and ungrouped through the shared task row list.
        _taskList.Rebuild(_vm.TaskRows);

        foreach (var result in _vm.NoteResults)
        {
            _noteList.Append(ResultRow(result, openable: true));
        }

        // Visibility comes from the raw result lists: with 2 task results and 0 note results, the
        // Tasks header and list show and the Notes section hides.
        var hasTasks = _vm.TaskResults.Count > 0;
        var hasNotes = _vm.NoteResults.Count > 0;
        _taskHeader.Visible = hasTasks;
        _taskList.Visible = hasTasks;
        _noteHeader.Visible = hasNotes;
        _noteList.Visible = hasNotes;

        // No query shows the prompt; a query with no results shows "No results found"; any results
        // hide the label.
        if (!hasQuery)
        {
            _empty.SetText("Type to search your tasks and notes.");
            _empty.Visible = true;
        }
        else if (!_vm.HasResults)
        {
            _empty.SetText("No results found");
            _empty.Visible = true;
        }
        else
        {
            _empty.Visible = false;
        }
    }

    /// <summary>
    /// Builds one note card with a kind pill, a wrapped title and an optional second line; openable
    /// adds a left-click handler.
    /// </summary>
    private Widget ResultRow(SearchResultViewModel r, bool openable)
    {
        var card = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 10);
        card.AddCssClass("td-card");

        var inner = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 10);
        inner.MarginStart = 12;
        inner.MarginEnd = 12;
        inner.MarginTop = 9;
        inner.MarginBottom = 9;
        inner.Hexpand = true;

        var kind = Label.New(r.KindLabel);
        kind.AddCssClass("td-pill");
        kind.Valign = Align.Center;
        inner.Append(kind);

        var text = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        var title = Label.New(r.Title);
        title.Halign = Align.Start;
        title.Xalign = 0f;
        title.Wrap = true;
        text.Append(title);
        // An optional second line built from the snippet and who added it.
        var noteStatus = NoteSecondLine.Create(r.Snippet, r.AddedByLabel);
        if (noteStatus != null) text.Append(noteStatus);
        inner.Append(text);

        card.Append(inner);

        if (openable)
        {
            // The result is copied to a local so each card's handler opens its own result.
            var captured = r;
            var click = GestureClick.New();
            click.SetButton(1);
            // The open command runs on release of the primary button, passing this card's result.
            click.OnReleased += (_, _) => _vm.OpenCommand.Execute(captured);
            card.AddController(click);
        }

        return card;
    }

    private static Label SectionHeader(string text)
    {
        // Header text is upper-cased with the invariant culture, so "Tasks" shows as "TASKS" in
        // any locale.
        var label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.MarginTop = 6;
        return label;
    }

    private static void Clear(Box box)
    {
        // The next sibling is read before Remove, because once removed the child no longer links
        // to the rest of the box.
        for (var child = box.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }
}
