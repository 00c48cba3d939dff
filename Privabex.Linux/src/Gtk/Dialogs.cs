/*
 * Builds the GTK widgets for a project's activity feed and for a yes/no confirmation prompt.
 * ActivityFeedWidget.Fill lays out either an empty-state pair of labels or, for each day, a
 * section header followed by one icon-and-text row per event. Open wraps Fill in a modal window
 * that clears and refills its scrolling body whenever the feed raises Changed, and it unsubscribes
 * from and disposes the feed when the window closes. IconName and ToneClass map each event type to
 * a symbolic icon name and each tone to a CSS class. ConfirmDialog shows a modal window with
 * Cancel and a destructive confirm button that runs the caller's callback before closing.
 */
using BravelyAccountGtk;
using GLib;
using Privabex.App.Services;
using Privabex.App.Services.Reminders;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;
using Button = Gtk.Button;
using Frame = Gtk.Frame;
using Label = Gtk.Label;
using ListBox = Gtk.ListBox;
using Orientation = Gtk.Orientation;
using ScrolledWindow = Gtk.ScrolledWindow;
using SelectionMode = Gtk.SelectionMode;
using Switch = Gtk.Switch;
using Tone = Privabex.App.Services.ActivityFeed.Tone;
using Window = Gtk.Window;

namespace Privabex.Linux.Gtk;

internal static class ActivityFeedWidget
{
    /// <summary>Appends the day sections and one compact row per event.</summary>
    public static void Fill(global::Gtk.Box host, ActivityFeedViewModel feed)
    {
        // A null feed and an empty feed both get the placeholder labels and return early, so the
        // day loop below never runs on a null feed.
        if (feed is null || feed.IsEmpty)
        {
            var empty = Label.New("No activity yet");
            empty.AddCssClass("td-muted");
            empty.Halign = global::Gtk.Align.Start;
            empty.Xalign = 0;
            host.Append(empty);
            var hint = Label.New("Activity will appear here when members make changes.");
            hint.AddCssClass("td-muted");
            hint.Halign = global::Gtk.Align.Start;
            hint.Xalign = 0;
            hint.Wrap = true;
            host.Append(hint);
            return;
        }

        // Fill only appends and never clears host, so a caller that refills the same box must
        // remove its children first, as Rebuild in Open does.
        foreach (var day in feed.Days)
        {
            var section = Label.New(day.Header);
            section.AddCssClass("td-section");
            section.Halign = global::Gtk.Align.Start;
            section.Xalign = 0;
            section.MarginTop = 6;
            host.Append(section);

            foreach (var line in day.Lines)
            {
                var row = GtkUi.Box(Orientation.Horizontal, 10);
                // IconName has a fallback arm, so every event line gets an icon even for event
                // types it does not list.
                var icon = global::Gtk.Image.NewFromIconName(IconName(line.Type));
                icon.Valign = global::Gtk.Align.Start;
                // The tone colours only the icon; the message and time labels keep their own
                // styling.
                var tone = ToneClass(line.Tone);
                if (tone is not null) icon.AddCssClass(tone);
                row.Append(icon);

                var text = GtkUi.Box(Orientation.Vertical, 1);
                // Hexpand lets the text column take all width left beside the icon, so long
                // messages wrap across the row instead of squeezing it.
                text.Hexpand = true;
                var msg = Label.New(line.Message);
                msg.Halign = global::Gtk.Align.Start;
                msg.Xalign = 0;
                msg.Wrap = true;
                text.Append(msg);
                var time = Label.New(line.Time);
                time.AddCssClass("td-muted");
                time.Halign = global::Gtk.Align.Start;
                time.Xalign = 0;
                text.Append(time);
                row.Append(text);
                host.Append(row);
            }
        }
    }

    /// <summary>The project activity popup: a modal window with its own
    /// scrolling list.</summary>
    public static void Open(Window parent, ActivityFeedViewModel feed, string projectName)
    {
        var dialog = Window.New();
        dialog.SetModal(true);
        dialog.SetTransientFor(parent);
        // The feed title serves twice: as the window title here and as the small caption above the
        // project name below.
        dialog.SetTitle(feed.Title);
        dialog.SetDefaultSize(440, 520);

        var root = GtkUi.Box(Orientation.Vertical, 0);

        var header = GtkUi.Box(Orientation.Vertical, 2);
        header.MarginStart = 18;
        header.MarginEnd = 18;
        header.MarginTop = 16;
        header.MarginBottom = 6;
        var caption = Label.New(feed.Title);
        caption.AddCssClass("td-muted");
        caption.Halign = global::Gtk.Align.Start;
        caption.Xalign = 0;
        header.Append(caption);
        var project = Label.New(projectName);
        project.AddCssClass("td-h2");
        project.Halign = global::Gtk.Align.Start;
        project.Xalign = 0;
        header.Append(project);
        root.Append(header);

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // Horizontal scrolling is off, so wrapped labels reflow to the window width; a vertical
        // bar appears only when the list is taller than the window.
        scroller.SetPolicy(global::Gtk.PolicyType.Never, global::Gtk.PolicyType.Automatic);
        var body = GtkUi.Box(Orientation.Vertical, 8);
        body.MarginStart = 18;
        body.MarginEnd = 18;
        body.MarginBottom = 12;
        scroller.SetChild(body);
        root.Append(scroller);

        // Every child of body is removed before refilling, because Fill only appends; without the
        // loop each change would stack a second copy of the list under the first.
        void Rebuild()
        {
            while (body.GetFirstChild() is { } child) body.Remove(child);
            Fill(body, feed);
        }

        // The rebuild is posted through UiDispatcher instead of running inside the Changed
        // handler, so widget changes are made from the dispatcher's queue rather than from
        // whatever code raised the event.
        void OnChanged() => UiDispatcher.Post(Rebuild);

        // Rebuilt whenever the feed changes.
        feed.Changed += OnChanged;
        // The first fill happens right after subscribing, so the window opens with current content
        // and later changes refill it.
        Rebuild();

        var footer = GtkUi.Box(Orientation.Horizontal, 8);
        footer.MarginStart = 18;
        footer.MarginEnd = 18;
        footer.MarginTop = 8;
        footer.MarginBottom = 14;
        footer.Halign = global::Gtk.Align.End;
        var done = Button.NewWithLabel("Done");
        done.AddCssClass("td-cta");
        done.OnClicked += (_, _) => dialog.Close();
        footer.Append(done);
        root.Append(footer);

        // Closing, whether by the Done button or the window manager, detaches the handler and
        // disposes the feed, so Open takes ownership of the feed and callers must not reuse it
        // afterwards; returning false lets the close go ahead.
        dialog.OnCloseRequest += (_, _) => { feed.Changed -= OnChanged; feed.Dispose(); return false; };
        dialog.SetChild(root);
        dialog.Present();
    }

    /// <summary>
    /// MemberAdded and OwnershipChanged share one icon, and any value not listed falls through to
    /// the information icon.
    /// </summary>
    internal static string IconName(ActivityEventType type) => type switch
    {
        ActivityEventType.TaskCreated     => "list-add-symbolic",
        ActivityEventType.TaskCompleted   => "object-select-symbolic",
        ActivityEventType.TaskReopened    => "edit-undo-symbolic",
        ActivityEventType.TaskRenamed     => "document-edit-symbolic",
        ActivityEventType.TaskDeleted     => "user-trash-symbolic",
        ActivityEventType.MemberAdded     => "contact-new-symbolic",
        ActivityEventType.OwnershipChanged => "contact-new-symbolic",
        ActivityEventType.MemberRemoved   => "system-log-out-symbolic",
        ActivityEventType.UpdateRequired  => "action-unavailable-symbolic",
        ActivityEventType.SpaceJoined     => "system-users-symbolic",
        _                                  => "dialog-information-symbolic"
    };

    /// <summary>
    /// Destructive and Accent use app classes, Positive and Warning use stock GTK style classes,
    /// and anything else is muted.
    /// </summary>
    private static string? ToneClass(Tone tone) => tone switch
    {
        Tone.Destructive => "td-danger",
        Tone.Accent => "td-accent",
        Tone.Positive  => "success",
        Tone.Warning   => "warning",
        _              => "td-muted"
    };
}

internal static class ConfirmDialog
{
    /// <summary>
    /// The owner's root becomes the transient parent only when it is a Window; otherwise the
    /// as-cast yields null and the dialog opens unattached.
    /// </summary>
    public static void Show(global::Gtk.Widget owner, string heading, string body, string confirmLabel, Action onConfirm)
    {
        var dialog = Window.New();
        dialog.SetModal(true);
        dialog.SetTransientFor(owner.GetRoot() as Window);
        dialog.SetTitle(heading);
        dialog.SetDefaultSize(420, 200);

        var box = GtkUi.Box(Orientation.Vertical, 12);
        box.MarginStart = 20;
        box.MarginEnd = 20;
        box.MarginTop = 20;
        box.MarginBottom = 20;

        var title = Label.New(heading);
        title.AddCssClass("td-h2");
        title.Halign = global::Gtk.Align.Start;
        box.Append(title);

        var text = Label.New(body);
        text.Wrap = true;
        text.Xalign = 0;
        text.Halign = global::Gtk.Align.Start;
        text.AddCssClass("td-muted");
        box.Append(text);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = global::Gtk.Align.End;
        // Vexpand with Valign.End keeps the buttons pinned to the bottom when the window is taller
        // than its text.
        actions.Vexpand = true;
        actions.Valign = global::Gtk.Align.End;

        var cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("td-flat");
        cancel.OnClicked += (_, _) => dialog.Close();
        var confirm = Button.NewWithLabel(confirmLabel);
        confirm.AddCssClass("destructive-action");
        // onConfirm runs before Close, so if the callback throws, Close is not reached and the
        // dialog stays open.
        confirm.OnClicked += (_, _) => { onConfirm(); dialog.Close(); };

        actions.Append(cancel);
        actions.Append(confirm);
        box.Append(actions);
        dialog.SetChild(box);
        dialog.Present();
    }
}
