using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// GTK borrow of the macOS icon/color choosers: an emoji icon grid tied to a view model,
/// and a custom hex row with a live preview dot.
/// </summary>
internal static class ProjectAppearanceRows
{
    /// <summary>
    /// Builds one emoji button for an icon choice; the button's highlight follows IsSelected on the
    /// view model, so selection changes made elsewhere show up without rebuilding.
    /// </summary>
    public static Button IconButton(IconChoiceViewModel icon, Action pick)
    {
        Button button = Button.NewWithLabel(icon.Emoji);
        button.AddCssClass("td-flat");
        // Tooltip is the first keyword of the matching icon entry, or none when the symbol has no
        // entry or no keywords.
        button.TooltipText = ProjectAppearance.IconEntries.FirstOrDefault(e => e.Symbol == icon.Symbol)?.Keywords.FirstOrDefault();
        void Reflect() { if (icon.IsSelected) button.AddCssClass("td-pill-on"); else button.RemoveCssClass("td-pill-on"); }
        Reflect();
        // The handler stays on the view model for its lifetime, so each rebuild adds another
        // subscription holding the new button.
        icon.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IconChoiceViewModel.IsSelected)) Reflect(); };
        button.OnClicked += (_, _) => pick();
        return button;
    }

    /// <summary>
    /// onText receives every raw edit; previewHex decides whether the typed text is shown, so an
    /// incomplete value such as "#12" hides the dot.
    /// </summary>
    public static Box CustomColor(string initialText, Action<string> onText, Func<string?> previewHex)
    {
        Box row = GtkUi.Box(Orientation.Horizontal, 8);
        row.Append(Label.New("Custom"));
        Entry hex = new() { WidthChars = 9 };
        hex.AddCssClass("td-input");
        hex.SetPlaceholderText("#RRGGBB");
        // Seven characters fits "#RRGGBB" exactly.
        hex.SetMaxLength(7);
        hex.SetText(initialText);
        GtkA11y.SetLabel(hex, "Custom");
        row.Append(hex);
        Label preview = Label.New("●");
        void Reflect()
        {
            // Visibility and markup both come from previewHex, so the dot never shows a colour the
            // model did not accept.
            preview.Visible = previewHex() != null;
            string? text = previewHex();
            if (text != null) preview.SetMarkup($"<span foreground=\"{text}\">●</span>");
        }
        Reflect();
        row.Append(preview);
        hex.OnNotify += (_, e) =>
        {
            // Notify fires for every property; only text edits are forwarded.
            if (e.Pspec.GetName() != "text") return;
            // The model must see the new text before Reflect re-reads previewHex.
            onText(hex.GetText());
            Reflect();
        };
        return row;
    }
}

/// <summary>
/// Owned FlowBox reflecting the live suggestions collection; the preview view passes an
/// unbacked collection and sees a permanently hidden row.
/// </summary>
internal sealed class SuggestedIconsBox
{
    private readonly System.Collections.ObjectModel.ObservableCollection<IconChoiceViewModel> _icons;
    private readonly Action<IconChoiceViewModel> _pick;
    private readonly Label _label;
    private readonly FlowBox _row;
    private bool _queued;

    public SuggestedIconsBox(System.Collections.ObjectModel.ObservableCollection<IconChoiceViewModel> icons, Action<IconChoiceViewModel> pick)
    {
        _icons = icons;
        _pick = pick;
        Root = GtkUi.Box(Orientation.Vertical, 4);
        _label = ViewsDialog.Text("Suggested", true);
        Root.Append(_label);
        _row = new FlowBox { SelectionMode = SelectionMode.None, MaxChildrenPerLine = 10, Homogeneous = true };
        _row.AddCssClass("td-swatchflow");
        Root.Append(_row);
        // INotifyCollectionChanged arrives on a worker; rebuilding inside that dispatch
        // removes and appends in one round-trip, which GTK renders as the first suggestion
        // shifting sideways on every debounced update. Rebuild once per UI pass instead.
        icons.CollectionChanged += (_, _) =>
        {
            // Collapses a burst of collection changes into one queued rebuild.
            if (_queued) return;
            _queued = true;
            // The flag is cleared before Rebuild, so a change raised during the rebuild queues
            // another pass instead of being lost.
            UiDispatcher.Post(() => { _queued = false; Rebuild(); });
        };
        Rebuild();
    }

    public Box Root { get; }

    public int Count { get; private set; }

    private void Rebuild()
    {
        // The next sibling is read before removal, because a removed child no longer links to the
        // rest of the list.
        for (Widget? child = _row.GetFirstChild(), next; child != null; child = next)
        {
            next = child.GetNextSibling();
            _row.Remove(child);
        }
        Count = 0;
        foreach (IconChoiceViewModel icon in _icons)
        {
            IconChoiceViewModel captured = icon;
            _row.Append(ProjectAppearanceRows.IconButton(icon, () => _pick(captured)));
            Count++;
        }
        // An empty suggestion list hides the label together with the row.
        Root.Visible = Count > 0;
    }
}
