using Gtk;
using Privabex.App.ViewModels;
using GtkOrientation = Gtk.Orientation;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The "Permission Denied" notice over the task list: why a change to a shared project was refused,
/// with a dismiss control. Hidden while there is no notice.
/// </summary>
internal sealed class PermissionNoticeBar : Box
{
    private readonly MainWindowViewModel _vm;
    private readonly Label _title;
    private readonly Label _text;

    public PermissionNoticeBar(MainWindowViewModel vm) : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        _vm = vm;
        ViewsCss.Ensure();
        BravelyAccountGtk.GtkUi.ConfigureBox(this, GtkOrientation.Horizontal, 8);
        AddCssClass("td-toast");
        MarginBottom = 8;
        Visible = false;

        var texts = BravelyAccountGtk.GtkUi.Box(GtkOrientation.Vertical, 2);
        texts.Hexpand = true;
        _title = new Label { Halign = Align.Start, Xalign = 0f };
        _title.AddCssClass("td-h3");
        texts.Append(_title);
        _text = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        _text.AddCssClass("td-muted");
        texts.Append(_text);
        Append(texts);

        var dismiss = ViewsCss.IconButton("✕", "Dismiss", "window-close-symbolic");
        dismiss.Valign = Align.Center;
        dismiss.OnClicked += (_, _) => _vm.DismissPermissionNoticeCommand.Execute(null);
        Append(dismiss);

        _vm.PropertyChanged += (_, e) =>
        {
            // The notice may be set from a sync continuation, so the render is posted to the UI thread.
            if (e.PropertyName is nameof(MainWindowViewModel.PermissionNotice) or nameof(MainWindowViewModel.HasPermissionNotice))
                UiDispatcher.Post(Render);
        };
        Render();
    }

    private void Render()
    {
        _title.SetText(_vm.PermissionNoticeTitle);
        _text.SetText(_vm.PermissionNotice ?? "");
        Visible = _vm.HasPermissionNotice;
    }
}
