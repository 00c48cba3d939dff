using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using GtkOrientation = Gtk.Orientation;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The incoming friend-request banner across the top of the main window, with a View control that opens
/// the friend requests. Hidden while there are no pending requests.
/// </summary>
internal sealed class FriendRequestBar : Box
{
    private readonly MainWindowViewModel _vm;
    private readonly Label _text;

    public FriendRequestBar(MainWindowViewModel vm) : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        _vm = vm;
        ViewsCss.Ensure();
        BravelyAccountGtk.GtkUi.ConfigureBox(this, GtkOrientation.Horizontal, 8);
        AddCssClass("td-banner");
        Visible = false;

        // Hexpand lets the text take the spare width and push View to the end; Wrap lets long
        // banners grow taller instead of widening the window.
        _text = new Label { Halign = Align.Start, Xalign = 0f, Hexpand = true, Wrap = true };
        Append(_text);
        var view = Button.NewWithLabel("View");
        view.AddCssClass("td-ghost");
        view.OnClicked += (_, _) => _vm.ViewFriendRequests();
        Append(view);

        _vm.PropertyChanged += (_, e) =>
        {
            // Only the two banner properties trigger a render, and it is posted to the UI thread
            // because PropertyChanged may come from elsewhere.
            if (e.PropertyName is nameof(MainWindowViewModel.FriendRequestBanner) or nameof(MainWindowViewModel.ShowsFriendRequestBanner))
                UiDispatcher.Post(Render);
        };
        // The first render sets the initial text and visibility, since no change event has fired
        // yet.
        Render();
    }

    private void Render()
    {
        // A null banner shows as empty text, and visibility follows ShowsFriendRequestBanner
        // rather than whether any text is present.
        _text.SetText(_vm.FriendRequestBanner ?? "");
        Visible = _vm.ShowsFriendRequestBanner;
    }
}
