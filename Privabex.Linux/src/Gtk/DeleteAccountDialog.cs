using System.ComponentModel;
using Gtk;
using BravelyAccountGtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk;

/// <summary>
/// The GTK4-side of Delete Account: a modal typed-confirmation sheet. The
/// state logic lives in <c>DeleteAccountViewModel</c>; this file is only the
/// layout that draws it. GTK4 dialogs are windows, so the sheet is a modal
/// window transient to the window it was opened from.
/// </summary>
internal static class DeleteAccountDialog
{
    /// <summary>
    /// Builds and shows the sheet, wiring it to the view model until the window closes; the model
    /// must outlive the window, since the close handler detaches from it.
    /// </summary>
    public static void Show(global::Gtk.Widget owner, DeleteAccountViewModel vm)
    {
        var dialog = global::Gtk.Window.New();
        dialog.SetModal(true);
        // GetRoot is not always a Window, so the cast may yield null and the sheet is then shown
        // with no parent.
        dialog.SetTransientFor(owner.GetRoot() as global::Gtk.Window);
        dialog.SetTitle(vm.Title);
        // Height -1 leaves the height to the content; only the width is fixed.
        dialog.SetDefaultSize(460, -1);
        dialog.SetResizable(false);
        dialog.AddCssClass("bravely-root");
        dialog.AddCssClass("td-root");

        var root = GtkUi.Box(global::Gtk.Orientation.Vertical, 10);
        root.MarginStart = 20; root.MarginEnd = 20;
        root.MarginTop = 20; root.MarginBottom = 20;

        var heading = global::Gtk.Label.New(vm.Title);
        heading.AddCssClass("td-h2");
        heading.Halign = Align.Start;
        root.Append(heading);
        root.Append(Wrapped(vm.Body, muted: true));
        var instruction = Wrapped(vm.Instruction, muted: false);
        root.Append(instruction);

        var entry = new global::Gtk.Entry { Hexpand = true };
        entry.AddCssClass("td-input");
        entry.SetPlaceholderText(vm.Placeholder);
        entry.SetInputHints(InputHints.NoSpellcheck | InputHints.Lowercase);
        // accessibility: the placeholder alone is not a stable accessible name.
        entry.TooltipText = vm.Instruction;
        root.Append(entry);
        root.Append(Wrapped(vm.Note, muted: true));

        var error = new global::Gtk.Label
        {
            Halign = Align.Start, Xalign = 0f, Wrap = true, Visible = false,
        };
        error.AddCssClass("td-danger");
        // The Alert role lets a screen reader speak the error as soon as it becomes visible.
        error.AccessibleRole = AccessibleRole.Alert;
        root.Append(error);

        var buttons = GtkUi.Box(global::Gtk.Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        var cancel = global::Gtk.Button.NewWithLabel(vm.CancelLabel);
        cancel.AddCssClass("td-flat");
        var confirm = global::Gtk.Button.NewWithLabel(vm.ConfirmLabel);
        confirm.AddCssClass("destructive-action");
        buttons.Append(cancel);
        buttons.Append(confirm);
        root.Append(buttons);

        dialog.SetChild(root);

        // Set once the window has closed; posted refreshes that are already queued then skip
        // widgets that no longer matter.
        bool closed = false;
        void Refresh()
        {
            if (closed) return;
            confirm.SetLabel(vm.ConfirmLabel);
            confirm.Sensitive = vm.CanDelete;
            cancel.Sensitive = vm.CanCancel;
            entry.Sensitive = !vm.IsBusy;
            error.SetText(vm.Error ?? string.Empty);
            error.Visible = vm.HasError;
        }

        // Model events may be raised off the UI thread, so every widget update is posted to it.
        void OnPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(Refresh);
        void OnCanExecuteChanged(object? sender, EventArgs e) => UiDispatcher.Post(Refresh);
        // Deleted may come after the user has closed the sheet; the flag keeps Close from running
        // twice.
        void OnDeleted() => UiDispatcher.Post(() => { if (!closed) dialog.Close(); });

        vm.PropertyChanged += OnPropertyChanged;
        vm.DeleteCommand.CanExecuteChanged += OnCanExecuteChanged;
        vm.Deleted += OnDeleted;
        entry.OnNotify += (_, args) =>
        {
            // Only the text property is forwarded; the entry raises notify for focus, cursor and
            // other changes as well.
            if (args.Pspec.GetName() == "text") vm.Typed = entry.GetText();
        };
        confirm.OnClicked += (_, _) => vm.DeleteCommand.Execute(null);
        cancel.OnClicked += (_, _) => dialog.Close();
        dialog.OnCloseRequest += (_, _) =>
        {
            // Not closable while in flight: the request needs its response, and closing the
            // window undoes none of the work done server-side.
            if (vm.IsBusy) return true;
            closed = true;
            // Detaching keeps the model from holding a closed dialog alive.
            vm.PropertyChanged -= OnPropertyChanged;
            vm.DeleteCommand.CanExecuteChanged -= OnCanExecuteChanged;
            vm.Deleted -= OnDeleted;
            return false;
        };
        // The first Refresh runs before Present, so the buttons open with the right enabled state
        // and not the GTK defaults.
        Refresh();
        dialog.Present();
        // Focus goes to the entry after Present; before the window is mapped there is nothing to
        // take focus.
        entry.GrabFocus();
    }

    /// <summary>
    /// MaxWidthChars caps the natural width, so the long body text wraps inside the 460-pixel sheet
    /// instead of widening it.
    /// </summary>
    private static global::Gtk.Label Wrapped(string text, bool muted)
    {
        var label = new global::Gtk.Label
        {
            Halign = Align.Start, Xalign = 0f, Wrap = true, MaxWidthChars = 54,
        };
        if (muted) label.AddCssClass("td-muted");
        label.SetText(text);
        return label;
    }
}
