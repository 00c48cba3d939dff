using BravelyAccountGtk;
using Gdk;
using Gio;
using Gtk;
using GObject;
using Privabex.App.Services;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;
using Key = Gdk.Key;

namespace Privabex.Linux.Gtk.Views;

/// A pooled list row (GTK analogue of the macOS <c>TaskRowView</c>). All
/// handlers read the rebound view model; the per-project colour dot has its own style provider,
/// owned by the row.
internal sealed partial class TaskRowWidget
{
    private readonly TaskRowListBox _list;
    private ITaskRowHost? Host => _list.Host;

    /// The row being rebound: current for clicks and the context-menu capability. Under a
    /// date-grouped order the pooled row can momentarily show a new view model while an old click is
    /// still landing; the macOS `TaskRowView` hit-tests its own frame under the pointer, never a
    /// pooled sibling's.
    public TaskItemViewModel Vm { get; private set; }

    /// The group section header: right-aligned task count, chevron, and a click target that
    /// toggles the category's collapse.
    private readonly Box _wrapper;
    private readonly Box _group;
    private readonly Label _groupLabel, _groupCount, _groupChevron;

    /// The card and its parts. Opening a task is driven by a card-level click — see the
    /// constructor — so this is the whole activation surface, one press handler.
    private readonly Box _card;
    private readonly Label _selectCircle;
    private readonly CheckButton _check;
    private readonly Label _badge;
    private readonly Label _title;
    private readonly Box _meta;
    private readonly Box _waiting;
    private readonly Box _assignees;
    private readonly Label _addedBy;
    private readonly Box _dueChip;
    private readonly Widget _dueIcon;
    private readonly Widget _overdueIcon;
    private readonly Label _dueLabel;
    private readonly Box _projectChip;
    private readonly Box _projectDot;
    private readonly Label _projectName;
    private readonly Box _timeChip;
    private readonly Label _timeLabel;
    private readonly Widget _repeatIcon;
    private readonly Box _checklistChip;
    private readonly Label _checklistLabel;
    private readonly Widget _notesIcon;
    private readonly Button _removeRepeat, _dateButton, _projectButton, _expandButton;

    private readonly Box _expanded;
    private readonly Label _expandedDate;
    private readonly Button _expandedDateAction, _expandedClearDate, _expandedProject;
    private readonly Box _priorityPills;
    private readonly Dictionary<string, Button> _pills = [];

    private bool _suppressToggle;
    private string? _rowClass;
    private readonly CssProvider _dotCss = CssProvider.New();

    public Widget Widget => _wrapper;

    public TaskRowWidget(TaskRowListBox list, TaskItemViewModel vm)
    {
        _list = list;
        Vm = vm;
        _wrapper = GtkUi.Box(Orientation.Vertical, 0);

        // Group section header: title plus count (+ chevron), a click target that expands or
        // collapses the category.
        _group = GtkUi.Box(Orientation.Horizontal, 6);
        _group.MarginTop = 4;
        _group.MarginBottom = 6;
        _group.MarginStart = 2;

        _groupLabel = new Label([]) { Halign = Align.Start, Xalign = 0 };
        _groupLabel.AddCssClass("td-section");
        _group.Append(_groupLabel);

        _groupCount = Label.New("");
        _groupCount.AddCssClass("td-section");
        _group.Append(_groupCount);

        _groupChevron = Label.New("▾");   // collapse arrow
        _groupChevron.AddCssClass("td-section");
        _group.Append(_groupChevron);

        var groupClick = GestureClick.New();
        groupClick.SetButton(1);
        // Release, not press, flips the collapse state. Vm is read at click time, so a rebound
        // header toggles its current group.
        groupClick.OnReleased += (_, _) => Vm.GroupToggle?.Invoke();
        _group.AddController(groupClick);

        _wrapper.Append(_group);

        // Card: checkbox leading, title + metadata chips in the middle, inline actions trailing.
        _card = GtkUi.Box(Orientation.Vertical, 0);
        _card.AddCssClass("td-card");
        // The card is focusable so key events reach the EventControllerKey attached to it.
        _card.Focusable = true;
        _card.FocusOnClick = true;

        var main = GtkUi.Box(Orientation.Horizontal, 10);
        main.MarginStart = 12; main.MarginEnd = 8; main.MarginTop = 9; main.MarginBottom = 9;
        main.Hexpand = true;

        _selectCircle = Label.New("○");
        _selectCircle.AddCssClass("td-h2");
        _selectCircle.Valign = Align.Center;
        main.Append(_selectCircle);

        _check = new CheckButton { Valign = Align.Start };
        _check.OnToggled += (_, _) =>
        {
            // Binding sets the check state in code. This flag stops that programmatic toggle from
            // being taken as a user completing the task.
            if (_suppressToggle) { return; }
            Host?.Rows?.ToggleCompleteAsync(Vm.Model);
        };
        main.Append(_check);

        var text = GtkUi.Box(Orientation.Vertical, 3); text.Hexpand = true;

        var line = GtkUi.Box(Orientation.Horizontal, 5);
        _badge = new Label([]) { Valign = Align.Start };
        line.Append(_badge);
        _title = new Label([])
        {
            Halign = Align.Start, Xalign = 0, Wrap = true,
            WrapMode = Pango.WrapMode.WordChar, Ellipsize = Pango.EllipsizeMode.End, Hexpand = true,
        };
        // Links in task text: the title opens the links it carries.
        TaskTitleMarkup.WireOpen(_title);
        line.Append(_title);
        text.Append(line);

        _meta = GtkUi.Box(Orientation.Horizontal, 10);

        _waiting = GtkUi.Box(Orientation.Horizontal, 4);
        _waiting.Visible = false;
        var wifi = Image.NewFromIconName("network-offline-symbolic"); wifi.AddCssClass("td-muted"); wifi.PixelSize = 12;
        _waiting.Append(wifi);
        var wifiLabel = Label.New("Waiting to sync");
        wifiLabel.AddCssClass("td-muted");
        _waiting.Append(wifiLabel);
        _meta.Append(_waiting);

        _dueChip = GtkUi.Box(Orientation.Horizontal, 4);
        _dueIcon = ViewsCss.Icon("📅", 12, "x-office-calendar-symbolic", "view-calendar-symbolic");
        _dueIcon.AddCssClass("td-muted");
        _overdueIcon = ViewsCss.Icon("⚠", 12, "dialog-warning-symbolic");
        _overdueIcon.AddCssClass("td-overdue");
        _dueLabel = Label.New("");
        _dueChip.Append(_dueIcon); _dueChip.Append(_overdueIcon); _dueChip.Append(_dueLabel);
        _meta.Append(_dueChip);

        _addedBy = Label.New("");
        _addedBy.AddCssClass("td-muted");
        _addedBy.Ellipsize = Pango.EllipsizeMode.End;
        _addedBy.MaxWidthChars = 28;
        _meta.Append(_addedBy);

        _projectChip = GtkUi.Box(Orientation.Horizontal, 4);
        _projectDot = GtkUi.Box(Orientation.Vertical, 0);
        _projectDot.Valign = Align.Center;
        _projectDot.WidthRequest = 6; _projectDot.HeightRequest = 6;
        // This provider belongs to this dot alone. Priority 600 is GTK's application level, so the
        // per-project rule beats theme rules but not user CSS.
        _projectDot.GetStyleContext().AddProvider(_dotCss, 600);
        _projectChip.Append(_projectDot);
        _projectName = new Label([]) { Halign = Align.Start, Xalign = 0, MaxWidthChars = 24, Ellipsize = Pango.EllipsizeMode.End };
        _projectName.AddCssClass("td-muted");
        _projectChip.Append(_projectName);
        _meta.Append(_projectChip);

        _timeChip = GtkUi.Box(Orientation.Horizontal, 4);
        var timeIcon = ViewsCss.Icon("🕒", 12, "alarm-symbolic", "preferences-system-time-symbolic"); timeIcon.AddCssClass("td-muted");
        _timeChip.Append(timeIcon);
        _timeLabel = Label.New(""); _timeLabel.AddCssClass("td-muted");
        _timeChip.Append(_timeLabel);
        _meta.Append(_timeChip);

        _repeatIcon = ViewsCss.Icon("↻", 12, "media-playlist-repeat-symbolic", "view-refresh-symbolic");
        _repeatIcon.AddCssClass("td-accent-60");
        _repeatIcon.TooltipText = "Repeats";
        _meta.Append(_repeatIcon);

        _checklistChip = GtkUi.Box(Orientation.Horizontal, 3);
        _checklistChip.Append(ViewsCss.Icon("☑", 12, "checkbox-checked-symbolic", "object-select-symbolic"));
        _checklistLabel = Label.New("");
        _checklistChip.Append(_checklistLabel);
        _meta.Append(_checklistChip);

        _notesIcon = ViewsCss.Icon("📝", 12, "text-x-generic-symbolic", "document-edit-symbolic");
        _notesIcon.AddCssClass("td-muted");
        _notesIcon.TooltipText = "Has notes";
        _meta.Append(_notesIcon);

        text.Append(_meta);
        main.Append(text);

        // Assignee avatars: read-only under the right edge (macOS), never buttons.
        _assignees = GtkUi.Box(Orientation.Horizontal, 2);
        _assignees.Valign = Align.Center;
        _assignees.Visible = false;
        main.Append(_assignees);

        var actions = GtkUi.Box(Orientation.Horizontal, 2);
        actions.Valign = Align.Start;
        _removeRepeat = ViewsCss.IconButton("↻", "Remove recurring rule", "media-playlist-repeat-symbolic", "view-refresh-symbolic");
        _removeRepeat.AddCssClass("td-accent-fg");
        _removeRepeat.OnClicked += (_, _) => Host?.Rows?.RemoveRepeatAsync(Vm.Model);
        actions.Append(_removeRepeat);
        _dateButton = ViewsCss.IconButton("📅", "Pick a Date", "x-office-calendar-symbolic", "view-calendar-symbolic");
        _dateButton.OnClicked += (_, _) => Host?.Rows?.RequestPickDate(Vm.Model);
        actions.Append(_dateButton);
        _projectButton = ViewsCss.IconButton("📁", "Move to Project", "folder-symbolic");
        _projectButton.OnClicked += (_, _) => ShowProjectPicker(_projectButton);
        actions.Append(_projectButton);
        _expandButton = ViewsCss.IconButton("▾", "Show details", "pan-down-symbolic");
        _expandButton.OnClicked += (_, _) => Host?.Rows?.ToggleExpanded(Vm.Id);
        actions.Append(_expandButton);
        var more = ViewsCss.IconButton("…", "More actions", "view-more-symbolic", "open-menu-symbolic");
        // The menu anchors at the bottom centre of the "more" button.
        more.OnClicked += (_, _) => ShowMenu(more, more.GetWidth() / 2d, more.GetHeight());
        actions.Append(more);
        main.Append(actions);
        _card.Append(main);

        _expanded = GtkUi.Box(Orientation.Vertical, 6);
        // The 46-pixel start margin lines the details up with the title text, past the select
        // circle and checkbox.
        _expanded.MarginStart = 46; _expanded.MarginEnd = 12; _expanded.MarginBottom = 10;
        _expanded.Append(Separator.New(Orientation.Horizontal));
        var dateLine = GtkUi.Box(Orientation.Horizontal, 8);
        var dateIcon = ViewsCss.Icon("📅", 12, "x-office-calendar-symbolic", "view-calendar-symbolic"); dateIcon.AddCssClass("td-muted");
        dateLine.Append(dateIcon);
        _expandedDate = Label.New("");
        dateLine.Append(_expandedDate);
        _expandedDateAction = Button.NewWithLabel("");
        _expandedDateAction.AddCssClass("td-flat"); _expandedDateAction.AddCssClass("td-accent-fg");
        _expandedDateAction.OnClicked += (_, _) => Host?.Rows?.RequestPickDate(Vm.Model);
        dateLine.Append(_expandedDateAction);
        _expandedClearDate = ViewsCss.IconButton("✕", "Remove Date", "window-close-symbolic");
        _expandedClearDate.OnClicked += (_, _) => Host?.Rows?.RemoveDateAsync(Vm.Model);
        dateLine.Append(_expandedClearDate);
        _expanded.Append(dateLine);
        var projectLine = GtkUi.Box(Orientation.Horizontal, 8);
        var projectIcon = ViewsCss.Icon("📁", 12, "folder-symbolic"); projectIcon.AddCssClass("td-muted");
        projectLine.Append(projectIcon);
        _expandedProject = Button.NewWithLabel("");
        _expandedProject.AddCssClass("td-flat"); _expandedProject.AddCssClass("td-accent-fg");
        _expandedProject.OnClicked += (_, _) => ShowProjectPicker(_expandedProject);
        projectLine.Append(_expandedProject);
        _expanded.Append(projectLine);
        _priorityPills = GtkUi.Box(Orientation.Horizontal, 6);
        foreach (var (label, value) in new[] { ("None", "none"), ("Low", "low"), ("Med", "medium"), ("High", "high") })
        {
            var pill = Button.NewWithLabel(label);
            pill.AddCssClass("td-ppill"); pill.AddCssClass("td-ppill-" + value);
            var captured = value;
            // Each pill's handler uses its own value from this loop. The priority is looked up
            // when the click happens, against the currently bound task.
            pill.OnClicked += (_, _) => Host?.Rows?.SetPriorityAsync(Vm.Model, TaskRowMenu.PriorityFor(captured));
            _pills[value] = pill;
            _priorityPills.Append(pill);
        }
        _expanded.Append(_priorityPills);
        _card.Append(_expanded);

        // One activation path for the card: a primary click either drives the selection or opens the task.
        var click = GestureClick.New();
        click.SetButton(1);
        // Every press is recorded so that the release handler can ask RowDrag.MayOpen whether the
        // press became a drag.
        click.OnPressed += (_, _) => RowDrag.Pressed();
        click.OnReleased += (_, e) =>
        {
            // Only a single press, never a header, and not the end of a drag.
            if (e.NPress != 1 || Vm.IsHeaderOnly || !RowDrag.MayOpen) { return; }
            var state = click.GetCurrentEventState();
            var shift = (state & ModifierType.ShiftMask) != 0;
            var control = (state & ModifierType.ControlMask) != 0;
            // Focus moves to the card before any branch runs, so keyboard shortcuts follow the row
            // that was clicked.
            _card.GrabFocus();
            var host = Host;
            var selection = host?.Selection;
            // Click returns true when the selection consumed the press, for example in selecting
            // mode or with Shift/Ctrl held. Only an unconsumed click opens the task.
            if (selection is not null && selection.Click(Vm.Id, shift, control, host!.DisplayOrder))
            {
                return;
            }
            Host?.Rows?.Open(Vm.Model);
        };
        _card.AddController(click);

        var rightClick = GestureClick.New();
        rightClick.SetButton(3);
        // The menu appears at the pointer position, in card coordinates.
        rightClick.OnPressed += (_, e) => ShowMenu(_card, e.X, e.Y);
        _card.AddController(rightClick);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) => OnKey(e.Keyval, e.State);
        _card.AddController(keys);

        _wrapper.Append(_card);
        Bind(vm);
    }

    /// A drag source on the card body, live only in the user's own order and never on a header or
    /// completed row. The payload is read through this widget's `Vm` when the drag asks for it.
    private DragSource? _drag;

    /// The user's own order: reorder on, not a header, not completed.
    private void SyncDragSource()
    {
        // The source exists only while all three conditions hold. It is added or removed on each
        // sync, so a card never carries two drag controllers.
        var enabled = Host is { CanReorder: true } && !Vm.IsHeaderOnly && !Vm.IsCompleted;
        if (enabled && _drag is null)
        {
            // The payload lambda reads Vm when the drag asks for it, not when the source is
            // created. A pooled row rebound to another task therefore drags the new id.
            _drag = RowDrag.Source(() => Vm.Id);
            _card.AddController(_drag);
        }
        else if (!enabled && _drag is not null)
        {
            _card.RemoveController(_drag);
            _drag = null;
        }
    }

    /// Drop markers: the destination mark drawn BEFORE or AFTER this row.
    public void SetDropMark(bool before, bool after)
    {
        // The before and after marks are set independently, so both can be on at once or both
        // cleared.
        if (before) { _wrapper.AddCssClass("td-drop-before"); }
        else { _wrapper.RemoveCssClass("td-drop-before"); }
        if (after) { _wrapper.AddCssClass("td-drop-after"); }
        else { _wrapper.RemoveCssClass("td-drop-after"); }
    }

    // ── Binding ──

    public void ApplySelection()
    {
        // Header rows have no selection state, so the circle and highlight are left untouched.
        if (Vm.IsHeaderOnly) { return; }
        var selecting = Host?.Selection?.IsSelecting ?? false;
        var selected = Host?.Selection?.Contains(Vm.Id) ?? false;
        _selectCircle.Visible = selecting;
        _selectCircle.SetText(selected ? "●" : "○");
        if (selected) { _selectCircle.AddCssClass("td-accent-fg"); } else { _selectCircle.RemoveCssClass("td-accent-fg"); }
        if (selected) { _card.AddCssClass("td-selected"); } else { _card.RemoveCssClass("td-selected"); }
    }

    private static void Accent(Widget widget, bool on)
    {
        if (on) { widget.AddCssClass("td-accent-fg"); } else { widget.RemoveCssClass("td-accent-fg"); }
    }

    /// Pulls the themed symbolic first (theme parity), the emoji glyph where the theme has none.
    private static void SetIcon(Button button, string iconName, string glyph)
    {
        // When the theme lacks the symbolic icon, the button shows the glyph as its label instead.
        if (ViewsCss.HasIcon(iconName)) { button.SetIconName(iconName); } else { button.SetLabel(glyph); }
    }

    private void BindProjectChip(TaskItemViewModel vm)
    {
        // The chip is hidden when the row does not show projects or has no label. In that case the
        // dot's stylesheet is left as it was.
        if (!vm.ShowProject || vm.ProjectLabel is null)
        {
            _projectChip.Visible = false;
            return;
        }
        _projectName.SetText(vm.ProjectLabel);
        var color = vm.ProjectColorHex;
        // Only a "#rrggbb" value is used, exactly 7 characters (e.g. "#3a7bd5"). Anything else,
        // including null or shorthand like "#abc", falls back to the theme accent.
        var sheet = color is { Length: 7 } && color[0] == '#'
            ? $"* {{ background-color: {PrivabexTheme.Css(color)}; border-radius: 999px; min-width: 6px; min-height: 6px; }}"
            : "* { background-color: @accent; border-radius: 999px; min-width: 6px; min-height: 6px; }";
        // LoadFromData takes a byte length, not a character count. Colour names or glyphs outside
        // ASCII would make the two differ.
        _dotCss.LoadFromData(sheet, System.Text.Encoding.UTF8.GetByteCount(sheet));
        _projectChip.Visible = true;
    }

    // ── Menus ──

    private void ShowMenu(Widget anchor, double x, double y)
    {
        // Headers have no task behind them, so they get no menu. The menu is also skipped when the
        // host has no row controller.
        if (Vm.IsHeaderOnly || Host?.Rows is not { } c) { return; }
        RowMenuPopover.Show(anchor, x, y, c, Vm.Model, null, null, null, "row");
    }

    /// Every move target from the owning controller (`MoveTargets`), plus the Inbox first.
    private void ShowProjectPicker(Widget anchor)
    {
        if (Host?.Rows is not { } c) { return; }
        var task = Vm.Model;
        var pop = Popover.New();
        pop.SetParent(anchor);
        pop.SetHasArrow(false);
        var menu = GtkUi.Box(Orientation.Vertical, 2);
        menu.MarginStart = 6; menu.MarginEnd = 6; menu.MarginTop = 6; menu.MarginBottom = 6;
        // Each row closes the picker before its move; the Inbox is targeted by a null project id.
        foreach (var target in new MoveTarget[] { new(null, "Inbox") }.Concat(c.MoveTargets()))
        {
            // A null id on either side compares as "", so a task with no project puts the tick on
            // the synthetic Inbox row. The comparison is ordinal because project ids are matched
            // exactly.
            var current = string.Equals(target.ProjectId ?? "", task.ProjectId ?? "", StringComparison.Ordinal);
            var captured = target;
            var row = Button.NewWithLabel((current ? "✓ " : "    ") + target.Name);
            row.AddCssClass("td-flat");
            if (row.GetChild() is Label rowLabel)
            {
                rowLabel.Halign = Align.Start;
                rowLabel.Xalign = 0;
            }
            row.OnClicked += (_, _) =>
            {
                // The picker closes first, so the popover is already down when the move starts and
                // rebinding runs.
                pop.Popdown();
                c.MoveAsync(task, captured.ProjectId);
            };
            menu.Append(row);
        }
        // A long picker scrolls inside a bounded height — the macOS submenu's behaviour.
        var scroller = new ScrolledWindow
        {
            PropagateNaturalHeight = true,
            MaxContentHeight = 420,
        };
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(menu);
        pop.SetChild(scroller);
        // A new popover is built and parented on every open, so unparenting it on close keeps them
        // from piling up on the anchor.
        pop.OnClosed += (_, _) => pop.Unparent();
        pop.Popup();
    }

    /// Moves keyboard focus onto the card so the accelerators below drive this row.
    public void FocusCard() => _card.GrabFocus();

    // ── Keyboard ──

    /// The focused row's key contract: one resolver with the macOS
    /// `KeyboardShortcutHandler` where the keys coincide.
    private bool OnKey(uint key, ModifierType state)
    {
        if (Vm.IsHeaderOnly || Host?.Rows is not { } c) { return false; }
        var control = (state & ModifierType.ControlMask) != 0;
        var shift = (state & ModifierType.ShiftMask) != 0;
        // Alt+Up/Down: reorder the focused row in the user's own order only.
        if ((state & ModifierType.AltMask) != 0 && !control && !shift && (key is Key.Up or Key.Down))
        {
            // When reordering is not allowed the key is still consumed and returns true. The chord
            // then does nothing instead of falling through to list navigation.
            if (Host is { } h && h.CanReorder && !Vm.IsCompleted)
            {
                h.MoveStep(Vm.Model, key == Key.Up ? -1 : 1);
            }
            return true;
        }
        // Ctrl+D: duplicate the focused row under the row's add capability.
        if (control && !shift && key is Key.d or Key.D)
        {
            // Without add rights the key is still swallowed, so Ctrl+D never reaches other
            // handlers from a focused card.
            if (Vm.RowRights.CanAdd)
            {
                c.DuplicateAsync(Vm.Model, "row");
            }
            return true;
        }
        // Bare Backspace, only with the card itself focused: deletes the task when it may be edited.
        if (!control && !shift && key == Key.BackSpace)
        {
            // Backspace is consumed even when the task cannot be edited.
            if (Vm.CanEdit) { c.DeleteAsync(Vm.Model); }
            return true;
        }
        var chord = RowChord(key, state);
        if (chord is null) { return false; }
        // The menu keys are checked before the general resolver, so they always open the row menu
        // at a fixed point near the card's top-left.
        if (KeyboardShortcuts.IsRowMenuKey(chord.Value))
        {
            // The keyboard spelling of the context menu, at a card-local anchor.
            ShowMenu(_card, 24, 24);
            return true;
        }
        var match = KeyboardShortcuts.Resolve(chord.Value, new ShortcutContext(false, true));
        if (match is null) { return false; }
        switch (match.Value.Id)
        {
            case ShortcutId.MoveSelection:
                _list.FocusNeighbour(this, match.Value.Argument);
                return true;
            case ShortcutId.OpenSelected:
                c.Open(Vm.Model);
                return true;
            case ShortcutId.ToggleSelectedComplete:
                var selection = Host?.Selection;
                // In selecting mode, the check key toggles membership in the selection instead of
                // completing the task.
                if (selection is { IsSelecting: true }) { selection.Toggle(Vm.Id); }
                else if (Vm.CanCheck) { c.ToggleCompleteAsync(Vm.Model); }
                return true;
            case ShortcutId.DeleteSelected:
                if (Vm.CanEdit) { c.DeleteAsync(Vm.Model); }
                return true;
            default:
                return false;
        }
    }

    /// GTK's key → chord. Only the keys a card handler stops propagation for are chorded;
    /// chords with Super or Alt are left alone.
    internal static KeyChord? RowChord(uint keyval, ModifierType state)
    {
        // Returning null lets the event propagate, so Super and Alt combinations stay free for the
        // window and desktop.
        if ((state & (ModifierType.SuperMask | ModifierType.AltMask)) != 0) { return null; }
        var control = (state & ModifierType.ControlMask) != 0;
        var shift = (state & ModifierType.ShiftMask) != 0;
        // Keypad variants map to the same names, so both key sets resolve to one shortcut. Keys
        // not listed produce no chord and are not handled.
        string? name = keyval switch
        {
            Key.Up or Key.KP_Up => "Up",
            Key.Down or Key.KP_Down => "Down",
            Key.Return or Key.KP_Enter => "Enter",
            Key.e or Key.E => "E",
            Key.space => "Space",
            Key.Delete or Key.KP_Delete => "Delete",
            Key.Escape => "Escape",
            Key.Menu => "Menu",
            Key.F10 => "F10",
            _ => null,
        };
        return name is null ? null : new KeyChord(name, control, shift);
    }
}
