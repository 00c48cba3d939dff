/*
 * Builds the quick-add row and keeps it mirrored to the shared view model. Typing writes
 * QuickAddText, and view-model notifications are posted to the UI dispatcher and routed to one
 * Sync method per property. Subscriptions to the view model, the quick-add command's
 * CanExecuteChanged and TimeFormatting.FormatChanged are made in the constructor and on realize,
 * and dropped on unrealize. A _subscribed flag keeps them from being added twice. Enter or the Add
 * button calls Submit, which awaits the view model and raises Submitted. In the popup form the
 * target button, Add button and toast are null, and every method that uses them checks for that.
 */
using System;
using System.ComponentModel;
using Gtk;
using BravelyAccountGtk;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The natural-language quick-add input: a field with a project-target
/// picker, an Add button, parsed-detail chips, the project-tag strip and
/// the Inbox toast. The popup form (<c>popup = true</c>) leaves out the
/// picker, the Add button and the toast. The shared view model handles the
/// text; this view only collects it and projects the state onto Gtk controls.
/// </summary>
internal sealed class QuickAddBar : Box
{
    private readonly MainWindowViewModel _vm;
    private readonly bool _popup;
    private readonly Entry _entry;
    private readonly Button _clear;
    private readonly Button? _target;
    private readonly Button? _add;
    private readonly ScrolledWindow _chipScroll;
    private readonly Box _chips;
    private readonly Box? _toast;
    private readonly Box _row;
    private readonly Widget _tagStrip;
    /// <summary>
    /// Set only while SyncEntry writes the field, so the notify handler does not copy that write
    /// back into the view model.
    /// </summary>
    private bool _suppressEntrySync;
    /// <summary>
    /// True while handlers are attached. It also lets OnVmChanged drop work that was queued before
    /// Unsubscribe.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// The last project popover, kept so that reopening the menu can pop down and unparent it
    /// before a new one is made.
    /// </summary>
    private Popover? _targetMenu;

    /// <summary>A submission was attempted; true when the task landed.</summary>
    public event Action<bool>? Submitted;

    public Entry Entry => _entry;

    public QuickAddBar(MainWindowViewModel vm, bool popup = false) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        _popup = popup;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 6);
        Hexpand = true;

        var row = GtkUi.Box(Orientation.Horizontal, 8);
        _row = row;

        if (!popup)
        {
            _target = Button.NewFromIconName("folder-symbolic");
            _target.AddCssClass("td-flat");
            _target.Valign = Align.Center;
            _target.TooltipText = "Choose project";
            _target.OnClicked += (_, _) => ShowTargetMenu();
            row.Append(_target);
        }

        _entry = new Entry(System.Array.Empty<GObject.ConstructArgument>()) { Hexpand = true };
        _entry.AddCssClass("td-input");
        _entry.SetPlaceholderText("Add a task...");
        // Seeded before the notify handler is attached, so this initial text is not written back
        // to the view model.
        _entry.SetText(vm.QuickAddText);
        // User typing flows into the view model; programmatic updates made
        // by SyncEntry are not echoed back.
        _entry.OnNotify += (_, e) =>
        {
            // Notify fires for every property change on the entry, so anything other than "text"
            // is skipped.
            if (e.Pspec.GetName() != "text" || _suppressEntrySync) return;
            _vm.QuickAddText = _entry.GetText();
        };
        // Enter submits through the same path as the Add button.
        _entry.OnActivate += (_, _) => Submit();
        row.Append(_entry);

        _clear = Button.NewFromIconName("edit-clear-symbolic");
        _clear.AddCssClass("td-flat");
        _clear.Valign = Align.Center;
        _clear.TooltipText = "Clear input";
        _clear.OnClicked += (_, _) => { _vm.ClearQuickAdd(); _entry.GrabFocus(); };
        row.Append(_clear);

        if (!popup)
        {
            _add = Button.NewWithLabel("Add");
            _add.AddCssClass("td-cta");
            _add.TooltipText = "Add task";
            _add.OnClicked += (_, _) => Submit();
            row.Append(_add);
        }

        Append(row);

        // The strip receives this entry so its key controller sits on the same field the user
        // types in.
        _tagStrip = new ProjectTagStrip(vm, _entry);
        Append(_tagStrip);

        _chipScroll = new ScrolledWindow(System.Array.Empty<GObject.ConstructArgument>()) { Hexpand = true };
        _chipScroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        _chipScroll.SetMinContentHeight(30);
        _chips = GtkUi.Box(Orientation.Horizontal, 6);
        _chipScroll.SetChild(_chips);
        _chipScroll.Visible = false;
        Append(_chipScroll);

        if (!popup)
        {
            _toast = GtkUi.Box(Orientation.Horizontal, 8);
            _toast.AddCssClass("td-card");
            var toastLabel = Label.New("📥  Added to Inbox");
            toastLabel.Halign = Align.Start;
            toastLabel.Xalign = 0f;
            toastLabel.Hexpand = true;
            toastLabel.MarginStart = 12;
            toastLabel.MarginTop = 6;
            toastLabel.MarginBottom = 6;
            _toast.Append(toastLabel);
            var closeToast = Button.NewFromIconName("window-close-symbolic");
            closeToast.AddCssClass("td-flat");
            closeToast.Valign = Align.Center;
            closeToast.MarginEnd = 4;
            closeToast.TooltipText = "Dismiss";
            closeToast.OnClicked += (_, _) => _vm.DismissInboxToast();
            _toast.Append(closeToast);
            _toast.Visible = false;
            Append(_toast);
        }

        // Realize after an unrealize resubscribes, and SyncAll then catches up on changes made
        // while detached. The constructor's own Subscribe makes the first realize a no-op.
        OnRealize += (_, _) => Subscribe();
        OnUnrealize += (_, _) => Unsubscribe();
        Subscribe();
        SyncAll();
    }

    /// <summary>
    /// Reorder the children so the accessories (toast, chips, tag strip)
    /// sit above the input row, outermost first, for a surface that grows
    /// upward and should keep the input where the user left it.
    /// </summary>
    public void OpenAccessoriesAbove()
    {
        // Each widget is removed and re-appended, moving it to the end in array order. Starting
        // from row, tag strip, chips, toast, the result is toast, chips, tag strip, row, leaving
        // the input at the bottom. A null toast in the popup form is skipped.
        foreach (var accessory in new Widget?[] { _toast, _chipScroll, _tagStrip, _row })
        {
            if (accessory is not null)
            {
                Remove(accessory);
                Append(accessory);
            }
        }
    }

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        _vm.PropertyChanged += OnVmChanged;
        _vm.QuickAddCommand.CanExecuteChanged += OnCanAddChanged;
        TimeFormatting.FormatChanged += OnTimeFormatChanged;
        SyncAll();
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        _vm.PropertyChanged -= OnVmChanged;
        _vm.QuickAddCommand.CanExecuteChanged -= OnCanAddChanged;
        TimeFormatting.FormatChanged -= OnTimeFormatChanged;
    }

    /// <summary>
    /// Only asks the view model to refresh. The chip buttons themselves are redrawn when a
    /// QuickAddChips notification arrives.
    /// </summary>
    private void OnTimeFormatChanged() => UiDispatcher.Post(_vm.RefreshQuickAddChips);

    private void OnCanAddChanged(object? sender, EventArgs e) => UiDispatcher.Post(SyncAdd);

    private void SyncAdd()
    {
        // The popup form has no Add button. Otherwise the button's sensitivity follows the
        // quick-add command's CanExecute(null).
        if (_add is not null) _add.Sensitive = _vm.QuickAddCommand.CanExecute(null);
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(() =>
    {
        // A posted callback can run after Unsubscribe, and this check discards it.
        if (!_subscribed) return;
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.QuickAddText):
                SyncEntry();
                break;
            case nameof(MainWindowViewModel.QuickAddChips):
                SyncChips();
                break;
            case nameof(MainWindowViewModel.QuickAddHasContent):
                SyncGlow();
                break;
            case nameof(MainWindowViewModel.CanClearQuickAdd):
                SyncClear();
                break;
            case nameof(MainWindowViewModel.HasQuickAddProject):
                SyncTarget();
                break;
            case nameof(MainWindowViewModel.InboxToastVisible):
                SyncToast();
                break;
        }
    });

    private void SyncAll()
    {
        SyncEntry();
        SyncChips();
        SyncGlow();
        SyncClear();
        SyncTarget();
        SyncToast();
        SyncAdd();
    }

    /// Push the view-model text into the field only when it actually differs
    /// (and only out of the field's own change notify) so the response to a
    /// typed character never spins.
    private void SyncEntry()
    {
        // Skipping equal text stops a redundant SetText. That write would raise notify again and
        // move the cursor under the user's typing.
        if (_entry.GetText() == _vm.QuickAddText) return;
        _suppressEntrySync = true;
        try
        {
            _entry.SetText(_vm.QuickAddText);
            // The cursor jumps to the end only when the field has focus.
            if (_entry.HasFocus) _entry.SetPosition(-1);
        }
        finally { _suppressEntrySync = false; }
    }

    private void SyncGlow()
    {
        if (_vm.QuickAddHasContent) _entry.AddCssClass("td-glow");
        else _entry.RemoveCssClass("td-glow");
    }

    private void SyncClear() => _clear.Visible = _vm.CanClearQuickAdd;

    private void SyncTarget()
    {
        if (_target is null) return;
        if (_vm.HasQuickAddProject) _target.AddCssClass("td-accent");
        else _target.RemoveCssClass("td-accent");
    }

    private void SyncToast()
    {
        if (_toast is not null) _toast.Visible = _vm.InboxToastVisible;
    }

    private void SyncChips()
    {
        // Removes all old chips, taking each next sibling before the removal unlinks it.
        var child = _chips.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            _chips.Remove(child);
            child = next;
        }

        var chips = _vm.QuickAddChips;
        // The chip scroller is hidden whenever the view model has no chips.
        _chipScroll.Visible = chips.Count > 0;
        foreach (var chip in chips)
        {
            var captured = chip;
            // The explicit × is the dismissal affordance.
            var button = Button.NewWithLabel(chip.Text + "  ×");
            button.AddCssClass("td-chip");
            button.Valign = Align.Center;
            button.TooltipText = chip.RemoveLabel;
            // After a chip is dismissed, focus returns to the entry with the cursor at the end, so
            // typing can continue.
            button.OnClicked += (_, _) => { _vm.DismissQuickAddChip(captured); _entry.GrabFocus(); _entry.SetPosition(-1); };
            _chips.Append(button);
        }
    }

    private void ShowTargetMenu()
    {
        if (_target is null) return;
        // Tears down the previous popover so only one stays attached to the target button.
        if (_targetMenu is not null)
        {
            _targetMenu.Popdown();
            _targetMenu.Unparent();
        }

        var popover = Popover.New();
        popover.SetParent(_target);
        popover.SetHasArrow(false);

        var stack = GtkUi.Box(Orientation.Vertical, 2);
        stack.MarginStart = 6;
        stack.MarginEnd = 6;
        stack.MarginTop = 6;
        stack.MarginBottom = 6;

        foreach (var option in _vm.QuickAddTargetOptions)
        {
            var captured = option;
            // Inbox counts as selected when no project is set. Any other option is selected when
            // its ProjectId matches QuickAddProjectId exactly under ordinal comparison. For
            // example, a current id "p1" puts "✓ " only before the option whose id is "p1".
            bool selected = option.IsInbox
                ? !_vm.HasQuickAddProject
                : string.Equals(option.ProjectId, _vm.QuickAddProjectId, StringComparison.Ordinal);
            var label = (selected ? "✓ " : string.Empty) + option.Emoji + "  " + option.Name;
            var item = Button.NewWithLabel(label);
            item.AddCssClass("td-flat");
            item.Halign = Align.Fill;
            // Left-aligns the option text inside the full-width button.
            if (item.GetChild() is Label optionLabel)
            {
                optionLabel.Halign = Align.Start;
                optionLabel.Xalign = 0f;
            }
            item.OnClicked += (_, _) =>
            {
                // The popover closes before the choice is applied and focus moves back to the
                // entry.
                popover.Popdown();
                _vm.ChooseQuickAddTarget(captured.ProjectId);
                // Hand focus straight back to the input for continued typing.
                _entry.GrabFocus();
                _entry.SetPosition(-1);
            };
            stack.Append(item);
        }

        popover.SetChild(stack);
        _targetMenu = popover;
        popover.Popup();
    }

    /// <summary>
    /// Because this method is async void, no caller can observe its failures. A fault from
    /// SubmitQuickAddAsync is logged and reported as false, and a listener's fault is logged too,
    /// so focus handling below still runs.
    /// </summary>
    private async void Submit()
    {
        bool added;
        try
        {
            added = await _vm.SubmitQuickAddAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("tasks", "Quick add from the bar faulted; the draft is kept.", ex);
            added = false;
        }
        try { Submitted?.Invoke(added); } catch (Exception ex) { AppLog.Warn("tasks", "A quick-add listener faulted.", ex); }
        // The popup form leaves focus to its host. A null root means the entry is no longer inside
        // a window, so focus is not grabbed.
        if (!_popup && _entry.GetRoot() is not null)
        {
            _entry.GrabFocus();
            _entry.SetPosition(-1);
        }
    }
}
