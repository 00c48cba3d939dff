using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// <summary>
/// Presents the account library's first-run experience over the main window's overlay: card
/// steps in a centred card over a scrim, guided steps as a coach mark beside a spotlight on a
/// registered anchor widget (the window stays usable so the step can be done), the
/// cross-device step with its "email me the app" buttons, and the success beat.
/// </summary>
public sealed class BravelyGtkOnboardingHost : IOnboardingHost
{
    private static readonly TimeSpan SuccessBeat = TimeSpan.FromMilliseconds(1600);

    private readonly Gtk.Overlay _overlay;
    private readonly Gtk.Widget? _dimTarget;
    private readonly OfferTheme _theme;
    private readonly Dictionary<string, Gtk.Widget> _anchors = new(StringComparer.Ordinal);
    private readonly List<Gtk.Widget> _layers = new();
    private TaskCompletionSource<ExperienceStepOutcome>? _pending;

    /// <param name="overlay">The main window's overlay the steps are laid over.</param>
    /// <param name="dimTarget">A widget to dim under card steps; null dims nothing but the scrim.</param>
    public BravelyGtkOnboardingHost(Gtk.Overlay overlay, Gtk.Widget? dimTarget, OfferTheme theme)
    {
        _overlay = overlay;
        _dimTarget = dimTarget;
        _theme = theme;
    }

    /// <summary>The host window is light; the scrim is lighter over a light window.</summary>
    public bool HostIsLight { get; set; }

    /// <summary>Sends the app's download link by email; true when it went out.</summary>
    public Func<CrossDeviceExperienceStep, DesktopPlatform, CancellationToken, Task<bool>>? RequestDownloadEmailForPlatformAsync { get; set; }

    /// <summary>Names a widget that guided steps can point at; a later call with the same id replaces it.</summary>
    public void RegisterAnchor(string id, Gtk.Widget widget) => _anchors[id] = widget;

    /// <summary>Sizes the window for the step, through the library's per-step window sizer.</summary>
    public void Resize(OnboardingStepSize size) => UiDispatcher.Post(() =>
    {
        if (_overlay.GetRoot() is not Gtk.Window window) return;
        double workWidth = 0, workHeight = 0;
        if (window.GetSurface() is { } surface && window.GetDisplay().GetMonitorAtSurface(surface) is { } monitor)
        {
            monitor.GetGeometry(out var geometry);
            workWidth = geometry.Width;
            workHeight = geometry.Height;
        }
        var preferred = BravelyOfferWindowSizer.Preferred(workWidth, workHeight, size.ToWindowStep());
        window.SetDefaultSize((int)preferred.Width, (int)preferred.Height);
    });

    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        var done = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcher.Post(() =>
        {
            // A step still showing is answered as skipped before the next one replaces it.
            _pending?.TrySetResult(ExperienceStepOutcome.Skipped);
            _pending = done;
            ClearLayers();
            var step = context.Step;
            if (step is GuidedExperienceStep guided && AnchorFrame(guided.Anchor) is { IsEmpty: false } frame)
                ShowGuided(step, frame, done, ct);
            else
                ShowCard(step, done, ct);
        });
        ct.Register(() => UiDispatcher.Post(() =>
        {
            if (done.TrySetResult(ExperienceStepOutcome.Aborted) || _pending == done) ClearLayers();
        }));
        return done.Task;
    }

    public async Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        string line = (context.Step as GuidedExperienceStep)?.SuccessLine ?? "Nice work.";
        Gtk.Widget? toast = null;
        UiDispatcher.Post(() =>
        {
            var box = Card();
            box.Halign = Gtk.Align.Center;
            box.Valign = Gtk.Align.End;
            box.MarginBottom = 48;
            box.Append(Label("ok-text", line));
            toast = box;
            AddLayer(box);
        });
        try { await Task.Delay(SuccessBeat, ct); }
        catch (OperationCanceledException) { }
        UiDispatcher.Post(() => { if (toast is not null) RemoveLayer(toast); });
    }

    /// <summary>
    /// The anchor's frame in the overlay's coordinates; null while the widget is unknown,
    /// unmapped or has no size.
    /// </summary>
    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        if (!_anchors.TryGetValue(anchor.Id, out var widget) || !widget.GetMapped()) return null;
        if (!widget.ComputeBounds(_overlay, out var bounds)) return null;
        var rect = new AnchorRect(bounds.GetX(), bounds.GetY(), bounds.GetWidth(), bounds.GetHeight());
        return rect.IsEmpty ? null : rect;
    }

    public void Dismiss() => UiDispatcher.Post(() =>
    {
        _pending?.TrySetResult(ExperienceStepOutcome.Aborted);
        _pending = null;
        ClearLayers();
    });

    private void ShowCard(ExperienceStep step, TaskCompletionSource<ExperienceStepOutcome> done, CancellationToken ct)
    {
        var scrim = GtkUi.Box(Gtk.Orientation.Vertical, 0);
        scrim.AddCssClass("bravely-scrim");
        GtkUi.AddInlineCss(scrim, HostIsLight
            ? "* { background-color: rgba(255,255,255,0.55); }"
            : "* { background-color: rgba(0,0,0,0.45); }");
        scrim.Hexpand = true;
        scrim.Vexpand = true;
        var card = Card();
        card.Halign = Gtk.Align.Center;
        card.Valign = Gtk.Align.Center;
        card.Vexpand = true;
        card.WidthRequest = 440;
        card.Append(Label("h2", step.Title));
        if (step is CrossDeviceExperienceStep crossDevice)
        {
            card.Append(Label("muted", crossDevice.Detail));
            AppendEmailButtons(card, crossDevice, ct);
        }
        else
        {
            card.Append(Label("muted", step.Body));
        }
        card.Append(Buttons(done, "Got it"));
        scrim.Append(card);
        AddLayer(scrim);
        _dimTarget?.SetOpacity(0.6);
    }

    /// <summary>
    /// The spotlight frames the anchor and lets clicks through, so the step can be done in the
    /// window itself; the coach mark sits under the anchor, or above it near the bottom.
    /// </summary>
    private void ShowGuided(ExperienceStep step, AnchorRect frame, TaskCompletionSource<ExperienceStepOutcome> done, CancellationToken ct)
    {
        const int pad = 6;
        // An anchor near the bottom is measured from the bottom and right edges, so the frame and
        // its mark stay on it when the window is resized for the step after they are placed.
        double width = _overlay.GetWidth(), height = _overlay.GetHeight();
        var spotlight = GtkUi.Box();
        spotlight.AddCssClass("bravely-spotlight");
        spotlight.CanTarget = false;
        Place(spotlight, frame.X - pad, frame.Y - pad);
        spotlight.Halign = Gtk.Align.Fill;
        spotlight.MarginEnd = Math.Max(0, (int)(width - frame.X - frame.Width - pad));
        spotlight.HeightRequest = (int)frame.Height + 2 * pad;
        AddLayer(spotlight);

        var mark = Card();
        mark.WidthRequest = 340;
        mark.Append(Label("h2", step.Title));
        mark.Append(Label("muted", step.Body));
        mark.Append(Buttons(done, "Next"));
        double below = frame.Y + frame.Height + 2 * pad;
        Place(mark, Math.Max(12, frame.X), below);
        if (below + 220 >= height)
        {
            spotlight.Valign = mark.Valign = Gtk.Align.End;
            spotlight.MarginTop = mark.MarginTop = 0;
            spotlight.MarginBottom = Math.Max(0, (int)(height - below + pad));
            mark.MarginBottom = Math.Max(12, (int)(height - frame.Y + 2 * pad));
        }
        AddLayer(mark);
    }

    private void AppendEmailButtons(Gtk.Box card, CrossDeviceExperienceStep step, CancellationToken ct)
    {
        var status = Label("status", null);
        var row = GtkUi.Box();
        row.Halign = Gtk.Align.Center;
        // A desktop target means another computer, so this Linux app offers the other two.
        var platforms = step.Target == CrossDeviceTarget.Desktop
            ? new[] { (DesktopPlatform.Mac, "Email me the Mac app"), (DesktopPlatform.Windows, "Email me the Windows app") }
            : new[] { (DesktopPlatform.Unspecified, "Email me the app") };
        foreach (var (platform, text) in platforms)
        {
            var button = Gtk.Button.NewWithLabel(text);
            button.AddCssClass("cta-ghost");
            GtkUi.TintCta(button, _theme);
            button.OnClicked += async (_, _) =>
            {
                if (RequestDownloadEmailForPlatformAsync is not { } send) return;
                row.Sensitive = false;
                bool sent;
                try { sent = await send(step, platform, ct); }
                catch (Exception) { sent = false; }
                UiDispatcher.Post(() =>
                {
                    row.Sensitive = true;
                    status.SetText(sent ? "Sent. Check your inbox on that device." : "We couldn't send the email. Try again in a moment.");
                    status.Visible = true;
                });
            };
            row.Append(button);
        }
        row.Visible = step.OffersDownloadEmail && RequestDownloadEmailForPlatformAsync is not null;
        card.Append(row);
        card.Append(status);
    }

    private Gtk.Box Buttons(TaskCompletionSource<ExperienceStepOutcome> done, string next)
    {
        var row = GtkUi.Box();
        row.Halign = Gtk.Align.End;
        var skip = Gtk.Button.NewWithLabel("Skip");
        skip.AddCssClass("btn-secondary");
        skip.OnClicked += (_, _) => Finish(done, ExperienceStepOutcome.Skipped);
        var go = Gtk.Button.NewWithLabel(next);
        go.AddCssClass("cta-loud");
        GtkUi.TintCta(go, _theme);
        go.OnClicked += (_, _) => Finish(done, ExperienceStepOutcome.Completed);
        row.Append(skip);
        row.Append(go);
        return row;
    }

    private void Finish(TaskCompletionSource<ExperienceStepOutcome> done, ExperienceStepOutcome outcome)
    {
        if (_pending == done) _pending = null;
        ClearLayers();
        done.TrySetResult(outcome);
    }

    private static Gtk.Box Card()
    {
        var card = GtkUi.Box(Gtk.Orientation.Vertical, 10);
        card.AddCssClass("card");
        card.AddCssClass("bravely-offer-card");
        return card;
    }

    private static Gtk.Label Label(string cssClass, string? text)
    {
        var label = Gtk.Label.New(text);
        label.AddCssClass(cssClass);
        label.Wrap = true;
        label.Xalign = 0;
        label.Visible = !string.IsNullOrEmpty(text);
        return label;
    }

    private static void Place(Gtk.Widget widget, double x, double y)
    {
        widget.Halign = Gtk.Align.Start;
        widget.Valign = Gtk.Align.Start;
        widget.MarginStart = Math.Max(0, (int)x);
        widget.MarginTop = Math.Max(0, (int)y);
    }

    private void AddLayer(Gtk.Widget layer)
    {
        _overlay.AddOverlay(layer);
        _layers.Add(layer);
    }

    private void RemoveLayer(Gtk.Widget layer)
    {
        if (_layers.Remove(layer)) _overlay.RemoveOverlay(layer);
    }

    private void ClearLayers()
    {
        foreach (var layer in _layers) _overlay.RemoveOverlay(layer);
        _layers.Clear();
        _dimTarget?.SetOpacity(1);
    }
}
