using BravelyAccountGtk;
using Gdk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using GtkOrientation = Gtk.Orientation;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The "optimistic undo" toast: a centred strip led by an undo glyph, with the message label, an "Undo"
/// control (and "Undo All" when the batch lists actions), and ctrl+Z as the keyboard equivalent
/// (window-scoped, skipping text controls so ctrl+z still undoes a field edit).
/// </summary>
internal sealed class UndoToastBar : Box
{
    private readonly MainWindowViewModel _vm;
    private readonly Label _message;
    private readonly Button _undoAll;

    /// <summary>The window the ctrl+Z controller is attached to.</summary>
    private Window? _window;

    public UndoToastBar(MainWindowViewModel vm) : base(GtkUi.NoArgs)
    {
        _vm = vm;
        ViewsCss.Ensure();
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 8);
        Halign = Align.Center;
        MarginTop = 4;
        MarginBottom = 6;
        AddCssClass("td-toast");
        Visible = false;

        var icon = Image.NewFromIconName("edit-undo-symbolic");
        icon.AddCssClass("td-accent-fg");
        Append(icon);

        _message = new Label { Halign = Align.Start, Xalign = 0f };
        _message.Ellipsize = Pango.EllipsizeMode.End;
        _message.MaxWidthChars = 48;
        Append(_message);

        var undo = Button.NewWithLabel("Undo");
        undo.AddCssClass("td-flat");
        undo.OnClicked += (_, _) => _vm.Undo();
        Append(undo);

        _undoAll = Button.NewWithLabel("Undo All");
        _undoAll.AddCssClass("td-flat");
        _undoAll.OnClicked += (_, _) => _vm.UndoAll();
        Append(_undoAll);

        // View-model events can arrive off the UI thread, so every render is posted through
        // UiDispatcher.
        _vm.PropertyChanged += OnVmChanged;
        _vm.UndoChanged += message => UiDispatcher.Post(() =>
        {
            Render();
            ViewsCss.Announce(_message, message);
        });
        _vm.PickDateRequested += task => UiDispatcher.Post(() => OnPickDate(task));
        _vm.InboxExplainerRequested += () => UiDispatcher.Post(() => OnInboxExplainer());

        // Attach once realised: a window-scoped ctrl+Z so the toast is the keyboard equivalent of its
        // Undo control.
        OnRealize += (_, _) => AttachWindow();

        // Hidden until the view model reports a visible undo, because Visible is taken from
        // IsUndoVisible.
        Render();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.UndoMessage) or nameof(MainWindowViewModel.IsUndoVisible) or nameof(MainWindowViewModel.UndoShowsAll))
            UiDispatcher.Post(Render);
    }

    private void Render()
    {
        _message.SetText(_vm.UndoMessage ?? "");
        Visible = _vm.IsUndoVisible;
        _undoAll.Visible = _vm.UndoShowsAll;
    }

    /// <summary>
    /// GetRoot only returns the window once the bar is realised, and a realise can repeat, so this
    /// attaches at most once.
    /// </summary>
    private void AttachWindow()
    {
        if (_window is not null)
            return;
        if (GetRoot() is not Window window)
            return;
        _window = window;

        // Ctrl+Z undoes — but leave ctrl+z to a text view so it still undoes a field edit. Window-scoped,
        // so it doesn't shadow another editor view's own ctrl+z (and defensively skips text controls).
        var keys = EventControllerKey.New();
        // The capture phase sees ctrl+Z before the focused widget does, so text controls must be
        // skipped by hand below.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            // Only the Control bit is tested, so ctrl+shift+Z also triggers undo here.
            var ctrl = (e.State & ModifierType.ControlMask) != 0;
            var isZ = e.Keyval == 'z' || e.Keyval == 'Z';
            // Returning false lets the key go on to other handlers whenever no undo toast is
            // showing.
            if (!ctrl || !isZ || !_vm.IsUndoVisible)
                return false;
            var focus = window.GetFocus();
            // A focused TextView, Entry or Text keeps ctrl+z for undoing its own edits.
            if (focus is TextView or Entry or Text)
                return false;
            _vm.Undo();
            return true;
        };
        window.AddController(keys);

        // Settle on focus return, using GtkWindow's is-active notification.
        window.OnNotify += (_, e) =>
        {
            // Fires only on the inactive-to-active change, not when the window loses focus.
            if (e.Pspec.GetName() == "is-active" && window.IsActive)
                _vm.OnWindowActivated();
        };
    }

    private void OnPickDate(Privabex.Sync.Models.TLTask task)
    {
        var rows = _vm.Rows;
        // No rows controller means nowhere to save a date, so the request is dropped.
        if (rows is null)
            return;
        // The row controller's SetDueDay/RemoveDate persist the date.
        PickDateDialog.Show(this, Privabex.App.Services.TaskRowController.DueDayOf(task),
            day => rows.SetDueDayAsync(task, day), () => rows.RemoveDateAsync(task));
    }

    private void OnInboxExplainer()
    {
        InboxExplainerDialog.Show(this, _vm.OpenInboxFromExplainer);
    }
}
