/*
 * Shows task statistics as a scrollable column of cards built from the view model's StatsPage
 * snapshot. The pane watches PropertyChanged for three stats properties. It merges bursts of
 * changes into one Refresh posted through UiDispatcher, and it unsubscribes when unrealized.
 * Refresh clears the column and rebuilds every card. Static helpers compose the cards: CardBox
 * adds the title, Figure builds value/label pairs, and Wrap adds the card styling.
 */
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gsk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The Stats page: Today, This Week, This Month, Streak, All Time.</summary>
internal sealed class StatsPane : Box
{
    private readonly MainWindowViewModel _vm;
    private readonly Box _body;
    /// <summary>
    /// True while a posted Refresh is queued but has not run yet.
    /// </summary>
    private bool _pending;

    public StatsPane(MainWindowViewModel vm) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        Hexpand = Vexpand = true;

        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // Never scrolls horizontally and scrolls vertically only when needed; the body keeps a
        // fixed 560-pixel width.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _body = GtkUi.Box(Orientation.Vertical, 12);
        _body.Halign = Align.Start;
        _body.WidthRequest = 560;
        scroll.SetChild(_body);
        Append(scroll);

        _vm.PropertyChanged += OnVmChanged;
        // Stops the view model from calling into this pane after it leaves the screen.
        OnUnrealize += (_, _) => _vm.PropertyChanged -= OnVmChanged;

        // Fills the pane at once, so it is never empty before the first change event.
        Refresh();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to other properties are ignored.
        if (e.PropertyName is not (nameof(MainWindowViewModel.StatsPage)
                               or nameof(MainWindowViewModel.Stats)
                               or nameof(MainWindowViewModel.Streaks)))
            return;
        // Merges changes: if Stats and then Streaks change before the posted call runs, the second
        // event returns here and only one Refresh runs.
        if (_pending) return;
        _pending = true;
        UiDispatcher.Post(() =>
        {
            // Cleared before Refresh, so a change raised during the rebuild schedules a new pass.
            _pending = false;
            Refresh();
        });
    }

    public void Refresh()
    {
        // Removes the first child until none remain, so each refresh starts from an empty body.
        while (_body.GetFirstChild() is { } child)
            _body.Remove(child);

        var s = _vm.StatsPage;
        // Counts use the current culture; the rate, streak and started labels arrive already
        // formatted from the page.
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        _body.Append(Card("Today",
            (s.TodayCompleted.ToString(culture), "Completed"),
            (s.TodayRemaining.ToString(culture), "Remaining")));

        _body.Append(Card("This Week",
            (s.WeekCompleted.ToString(culture), "Completed"),
            (s.WeekRateLabel, "Completion Rate")));

        _body.Append(Card("This Month",
            (s.MonthCompleted.ToString(culture), "Completed"),
            (s.MonthCreated.ToString(culture), "Created"),
            (s.MonthRateLabel, "Completion Rate")));

        // Streak is built by hand because it shows a large number with a unit word beside it,
        // which Card cannot express.
        var streakCard = CardBox("Streak");
        var streakRow = GtkUi.Box(Orientation.Horizontal, 8);
        streakRow.Append(Label.New("🔥"));
        var days = Label.New(s.ShownStreak.ToString(culture));
        days.AddCssClass("td-stat-number");
        streakRow.Append(days);
        var dayWord = Label.New(s.StreakDayWord);
        dayWord.AddCssClass("td-muted");
        dayWord.Valign = Align.End;
        streakRow.Append(dayWord);
        streakCard.Append(streakRow);
        var streakCols = GtkUi.Box(Orientation.Horizontal, 24);
        streakCols.Append(Figure(s.LongestStreakLabel, "Longest Streak", small: true));
        // The Started figure appears only when StartedLabel is non-null.
        if (s.StartedLabel is { } started)
            streakCols.Append(Figure(started, "Started", small: true));
        streakCard.Append(streakCols);
        _body.Append(Wrap(streakCard));

        _body.Append(Card("All Time",
            (s.AllTimeCompleted.ToString(culture), "Tasks Completed"),
            (s.AllTimeCreated.ToString(culture), "Tasks Created"),
            (s.ProjectCount.ToString(culture), "Projects")));
    }

    /// <summary>A card with evenly spaced figures.</summary>
    private static Widget Card(string title, params (string Value, string Label)[] figures)
    {
        var box = CardBox(title);
        var row = GtkUi.Box(Orientation.Horizontal, 24);
        // A homogeneous row gives each figure equal width: halves for two figures, thirds for
        // three.
        row.SetHomogeneous(true);
        foreach (var (value, label) in figures)
            row.Append(Figure(value, label, small: false));
        box.Append(row);
        return Wrap(box);
    }

    private static Box CardBox(string title)
    {
        var box = GtkUi.Box(Orientation.Vertical, 8);
        // The title box's margins act as the card's inner padding, because Wrap puts the td-card
        // class on a separate outer box.
        box.MarginStart = box.MarginEnd = 16;
        box.MarginTop = box.MarginBottom = 14;
        var head = Label.New(title);
        head.AddCssClass("td-h3");
        head.Halign = Align.Start;
        box.Append(head);
        return box;
    }

    private static Widget Wrap(Widget content)
    {
        var card = GtkUi.Box(Orientation.Vertical, 0);
        card.AddCssClass("td-card");
        card.Append(content);
        return card;
    }

    private static Widget Figure(string value, string label, bool small)
    {
        var box = GtkUi.Box(Orientation.Vertical, 2);
        var v = Label.New(value);
        // Small figures reuse the heading style; large ones use the stat-number style.
        v.AddCssClass(small ? "td-h3" : "td-stat-number");
        v.Halign = Align.Start;
        box.Append(v);
        var l = Label.New(label);
        l.AddCssClass("td-muted");
        l.Halign = Align.Start;
        box.Append(l);
        return box;
    }
}
