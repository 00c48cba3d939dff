/*
 * Shows project-tag suggestions as a row of chips under the quick-add entry, plus a row naming the
 * pinned project, and redraws both from the view model's property notifications. Rebuild recreates
 * every chip and records each chip's offset and width. SyncHighlight restyles the chips and uses
 * those offsets to scroll the highlighted one into view. A capture-phase key controller on the
 * entry turns arrow, Tab and Escape presses into ProjectTagKey values. The view model's answer
 * decides whether the entry still receives the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Gtk;
using BravelyAccountGtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// Project-tag completion shown beneath the quick-add field: one chip per
/// entry of <see cref="MainWindowViewModel.ProjectTagSuggestions"/>, with
/// the highlighted chip scrolled into view as the keys move it, plus a
/// pinned row naming the project the task will be added to.
/// </summary>
internal sealed class ProjectTagStrip : Box
{
    private readonly MainWindowViewModel _vm;
    private readonly Entry _entry;
    private readonly Box _pinnedRow;
    private readonly Label _pinnedName;
    private readonly Button _clearPin;
    private readonly Box _stripRow;
    private readonly ScrolledWindow _scroll;
    private readonly Box _chips;
    private readonly List<Button> _chipButtons = new();
    /// <summary>
    /// Kept in step with _chipButtons, so index i gives chip i's left edge and natural width inside
    /// _chips. Rebuild clears and refills both lists together.
    /// </summary>
    private readonly List<(int X, int Width)> _chipBounds = new();

    public ProjectTagStrip(MainWindowViewModel vm, Entry entry) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        _entry = entry;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 4);
        Hexpand = true;

        _pinnedRow = GtkUi.Box(Orientation.Horizontal, 6);
        var addingTo = Label.New("Adding to");
        addingTo.AddCssClass("td-muted");
        addingTo.Valign = Align.Center;
        _pinnedRow.Append(addingTo);
        _pinnedName = Label.New(string.Empty);
        _pinnedName.AddCssClass("td-pill");
        _pinnedName.AddCssClass("td-pin");
        _pinnedName.Valign = Align.Center;
        _pinnedRow.Append(_pinnedName);
        _clearPin = Button.NewFromIconName("edit-clear-symbolic");
        _clearPin.AddCssClass("td-flat");
        _clearPin.Valign = Align.Center;
        GtkA11y.Name(_clearPin, vm.QuickAddProjectRemoveLabel);
        _clearPin.OnClicked += (_, _) => vm.ClearQuickAddProject();
        _pinnedRow.Append(_clearPin);
        _pinnedRow.Visible = false;
        Append(_pinnedRow);

        _stripRow = GtkUi.Box(Orientation.Vertical, 2);
        _scroll = new ScrolledWindow(System.Array.Empty<GObject.ConstructArgument>()) { Hexpand = true };
        _scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        _scroll.SetMinContentHeight(40);
        _chips = GtkUi.Box(Orientation.Horizontal, 6);
        _scroll.SetChild(_chips);
        _stripRow.Append(_scroll);
        var hint = Label.New("← → to choose · Tab to pick · Esc to dismiss");
        hint.AddCssClass("td-muted");
        hint.Halign = Align.Start;
        hint.Xalign = 0f;
        _stripRow.Append(hint);
        _stripRow.Visible = false;
        Append(_stripRow);

        vm.PropertyChanged += OnVmChanged;
        // Detaches the handler once the widget is unrealized, so later view-model changes no
        // longer reach this strip.
        OnUnrealize += (_, _) => vm.PropertyChanged -= OnVmChanged;
        WireKeys(entry, vm);
        // Initial sync, so suggestions and a pinned project that exist before any notification are
        // shown at once.
        Rebuild();
        SyncPinned();
    }

    /// <summary>
    /// The work is queued through UiDispatcher.Post instead of running inside the view model's
    /// event. Property names not listed here are ignored. A change to either the project name or
    /// its presence redraws the whole pinned row.
    /// </summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.ProjectTagSuggestions):
                Rebuild();
                break;
            case nameof(MainWindowViewModel.ProjectTagHighlight):
                SyncHighlight();
                break;
            case nameof(MainWindowViewModel.QuickAddProjectName):
            case nameof(MainWindowViewModel.HasQuickAddProject):
                SyncPinned();
                break;
        }
    });

    private void Rebuild()
    {
        Clear(_chips);
        _chipButtons.Clear();
        _chipBounds.Clear();
        var suggestions = _vm.ProjectTagSuggestions;
        // With no suggestions the row hides and _chipBounds stays empty, so a later
        // ScrollHighlightIntoView returns immediately.
        _stripRow.Visible = suggestions.Count > 0;
        if (suggestions.Count == 0) return;

        // Bounds track each chip's natural width plus the box's 6 px
        // spacing, so ScrollHighlightIntoView knows where each chip sits.
        var x = 0;
        foreach (var suggestion in suggestions)
        {
            var captured = suggestion;
            var button = Button.NewWithLabel(suggestion.Emoji + "  " + suggestion.Label);
            button.AddCssClass("td-ghost");
            button.Valign = Align.Center;
            button.TooltipText = suggestion.IsCreate ? "Create this project and use it" : "Add this task to this project";
            button.OnClicked += (_, _) =>
            {
                // viaReturn is false because a click, not the Return key, accepted this
                // suggestion.
                _vm.AcceptProjectTag(captured, viaReturn: false);
                // Hand focus straight back for continued typing.
                _entry.GrabFocus();
                _entry.SetPosition(-1);
            };
            _chips.Append(button);
            _chipButtons.Add(button);
            // Worked example: chips of natural width 80 and 100 give bounds (0, 80) and (86, 100),
            // and x ends at 192.
            button.Measure(Orientation.Horizontal, -1, out _, out var naturalWidth, out _, out _);
            _chipBounds.Add((x, naturalWidth));
            x += naturalWidth + 6;
        }
        // Applies the view model's current highlight index to the new chips.
        SyncHighlight();
    }

    private void SyncHighlight()
    {
        var highlighted = _vm.ProjectTagHighlight;
        for (var i = 0; i < _chipButtons.Count; i++)
        {
            var button = _chipButtons[i];
            // Removing the opposite class before adding keeps exactly one of td-cta or td-ghost on
            // each chip. An index outside the list, such as -1, leaves every chip as td-ghost.
            bool on = i == highlighted;
            button.RemoveCssClass(on ? "td-ghost" : "td-cta");
            button.AddCssClass(on ? "td-cta" : "td-ghost");
        }
        ScrollHighlightIntoView(highlighted);
    }

    /// <summary>
    /// Pull the highlighted chip fully into view, nothing extra beyond
    /// reaching the edge.
    /// </summary>
    private void ScrollHighlightIntoView(int index)
    {
        // An out-of-range index, including -1 for no highlight, causes no scrolling.
        if (index < 0 || index >= _chipBounds.Count) return;
        var adjustment = _scroll.GetHadjustment();
        if (adjustment is null) return;
        var pageSize = adjustment.GetPageSize();
        if (pageSize <= 0) return; // not laid out yet
        var (x, width) = _chipBounds[index];
        var scroll = adjustment.GetValue();
        // Example with a page size of 200: at scroll 0, chip (186, 100) ends at 286, so the value
        // becomes 86 and the chip's right edge meets the viewport's right edge. A chip starting at
        // 50 while the value is 86 sets the value to 50, aligning its left edge.
        if (x < scroll) adjustment.SetValue(x);
        else if (x + width > scroll + pageSize) adjustment.SetValue(x + width - pageSize);
    }

    private void SyncPinned()
    {
        _pinnedRow.Visible = _vm.HasQuickAddProject;
        // A null project name leaves only the emoji and the two spaces.
        _pinnedName.SetText(_vm.HasQuickAddProject
            ? _vm.QuickAddProjectEmoji + "  " + (_vm.QuickAddProjectName ?? string.Empty)
            : string.Empty);
        // The accessible name is re-applied because the remove label can change with the pinned
        // project.
        GtkA11y.Name(_clearPin, _vm.QuickAddProjectRemoveLabel);
    }

    /// <summary>
    /// Reads the next sibling before removing each child, since a removed child no longer links to
    /// the rest.
    /// </summary>
    private static void Clear(Box box)
    {
        var child = box.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }

    /// <summary>
    /// Capture phase, on the entry itself, so the strip sees its keys
    /// before the entry handles them.
    /// </summary>
    private static void WireKeys(Entry entry, MainWindowViewModel vm)
    {
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            // With Ctrl or Alt held the handler returns false, so shortcuts pass through to the
            // entry untouched.
            const Gdk.ModifierType held = Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask;
            if ((e.State & held) != 0) return false;
            // Any mapped key pressed with Shift falls to None. Right and Left act the same as Down
            // and Up.
            bool shift = (e.State & Gdk.ModifierType.ShiftMask) != 0;
            var key = e.Keyval switch
            {
                Gdk.Constants.KEY_Down when !shift => ProjectTagKey.Down,
                Gdk.Constants.KEY_Up when !shift => ProjectTagKey.Up,
                Gdk.Constants.KEY_Right when !shift => ProjectTagKey.Down,
                Gdk.Constants.KEY_Left when !shift => ProjectTagKey.Up,
                Gdk.Constants.KEY_Tab when !shift => ProjectTagKey.Accept,
                Gdk.Constants.KEY_Escape when !shift => ProjectTagKey.Dismiss,
                _ => ProjectTagKey.None,
            };
            // Returning true stops the key there, so the entry never moves its cursor or passes
            // focus on Tab. Unmapped keys still reach the view model as None.
            return vm.HandleProjectTagKey(key) != ProjectTagKeyResult.NotHandled;
        };
        entry.AddController(keys);
    }
}
