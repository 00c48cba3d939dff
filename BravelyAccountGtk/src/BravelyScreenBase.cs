using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// <summary>
/// What every account screen shares: a vertical page that carries <c>bravely-root</c>, the
/// app's name and journey, and the small pieces each page is built from (icon header, call-to-
/// action buttons, legal links). Properties arrive after construction (object initializers,
/// then view-model updates), so each setter refreshes the page.
/// </summary>
public abstract class BravelyScreenBase : Gtk.Box
{
    private string _appName = "";

    protected BravelyScreenBase() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Gtk.Orientation.Vertical, 0);
        AddCssClass("bravely-root");
    }

    public string AppName { get => _appName; set => Set(ref _appName, value ?? ""); }

    /// <summary>The account's analytics journey, carried for the host; the page emits nothing itself.</summary>
    public BravelyJourney? Journey { get; set; }

    /// <summary>Brings every widget in line with the current property values.</summary>
    protected abstract void Refresh();

    protected void Set<T>(ref T field, T value)
    {
        field = value;
        Refresh();
    }

    /// <summary>A centred column of the given width that holds the page's content.</summary>
    protected Gtk.Box Column(int width, int spacing = 14)
    {
        var column = GtkUi.Box(Gtk.Orientation.Vertical, spacing);
        column.Halign = Gtk.Align.Center;
        column.Valign = Gtk.Align.Center;
        column.Vexpand = true;
        column.WidthRequest = width;
        column.MarginTop = 32; column.MarginBottom = 32;
        column.MarginStart = 24; column.MarginEnd = 24;
        var scroller = new Gtk.ScrolledWindow(GtkUi.NoArgs) { Hexpand = true, Vexpand = true };
        scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroller.SetChild(column);
        Append(scroller);
        return column;
    }

    /// <summary>The app icon shown above a page's heading; hidden while there is no texture.</summary>
    protected static Gtk.Image Icon(int size)
    {
        var image = Gtk.Image.New();
        image.SetPixelSize(size);
        image.Halign = Gtk.Align.Center;
        return image;
    }

    protected static void ShowIcon(Gtk.Image image, Gdk.Texture? texture)
    {
        if (texture is null) image.Clear(); else image.SetFromPaintable(texture);
        image.Visible = texture is not null;
    }

    protected static Gtk.Label Text(string cssClass, bool center = true)
    {
        var label = Gtk.Label.New(null);
        label.AddCssClass(cssClass);
        label.Wrap = true;
        label.Justify = center ? Gtk.Justification.Center : Gtk.Justification.Left;
        label.Xalign = center ? 0.5f : 0f;
        return label;
    }

    /// <summary>Sets a label's text and hides it while the text is empty.</summary>
    protected static void Show(Gtk.Label label, string? text)
    {
        label.SetText(text ?? "");
        label.Visible = !string.IsNullOrEmpty(text);
    }

    /// <summary>A call-to-action button; classes such as cta-loud and cta-ghost are what the host styles.</summary>
    protected static Gtk.Button Cta(string label, string cssClass, Action onClick)
    {
        var button = Gtk.Button.NewWithLabel(label);
        button.AddCssClass(cssClass);
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>Privacy and terms links under a page; a link whose address is missing is hidden.</summary>
    protected static (Gtk.Box Row, Gtk.LinkButton Privacy, Gtk.LinkButton Terms) LegalLinks()
    {
        var row = GtkUi.Box(Gtk.Orientation.Horizontal, 12);
        row.Halign = Gtk.Align.Center;
        var privacy = Gtk.LinkButton.NewWithLabel("about:blank", "Privacy Policy");
        var terms = Gtk.LinkButton.NewWithLabel("about:blank", "Terms of Use");
        privacy.AddCssClass("muted");
        terms.AddCssClass("muted");
        row.Append(privacy);
        row.Append(terms);
        return (row, privacy, terms);
    }

    protected static void ShowLink(Gtk.LinkButton link, string? uri)
    {
        link.SetUri(uri ?? "about:blank");
        link.Visible = !string.IsNullOrWhiteSpace(uri);
    }
}
