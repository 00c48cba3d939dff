using Gtk;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The small quick-add window the tray and the global shortcut open: the popup form of the
/// quick-add bar over the main window. It closes on Escape and once a task lands; the view model
/// reads it as open while it is shown.
/// </summary>
internal static class QuickAddWindow
{
    private static global::Gtk.Window? _open;

    public static global::Gtk.Window Present(global::Gtk.Window parent, MainWindowViewModel vm)
    {
        // A second request brings the open window forward rather than stacking another.
        if (_open is { } open)
        {
            open.Present();
            return open;
        }

        var window = global::Gtk.Window.New();
        window.SetTransientFor(parent);
        window.SetTitle("Quick Add");
        window.SetDefaultSize(520, -1);
        window.SetResizable(false);
        window.AddCssClass("bravely-root");
        window.AddCssClass("td-root");

        var bar = new QuickAddBar(vm, popup: true);
        bar.MarginStart = bar.MarginEnd = bar.MarginTop = bar.MarginBottom = 14;
        bar.Submitted += added =>
        {
            if (added) window.Close();
        };
        window.SetChild(bar);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            window.Close();
            return true;
        };
        window.AddController(keys);
        window.OnCloseRequest += (_, _) =>
        {
            vm.IsQuickAddPopupOpen = false;
            _open = null;
            return false;
        };

        vm.IsQuickAddPopupOpen = true;
        _open = window;
        window.Present();
        bar.Entry.GrabFocus();
        bar.Entry.SetPosition(-1);
        return window;
    }
}
