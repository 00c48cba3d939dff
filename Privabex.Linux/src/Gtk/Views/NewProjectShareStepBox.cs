/*
 * Builds the share step of the new-project flow as one vertical body bound to a
 * NewProjectShareStepModel. The constructor lays out the created card, then either a friends list
 * or an empty-state card, then two initially empty labels and a Back/Done row. Back and Done call
 * back to the owner only when the model allows it at click time. Each model property change is
 * posted to the UI dispatcher and funnels into Refresh, which recomputes every dynamic text,
 * visibility and sensitivity from the model, so the layout itself is built once. Each friend row
 * binds to its own row model the same way and starts a share through the step model's AddAsync.
 */
using BravelyAccount;
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The new-project flow's share step: the created header, the friends share list,
/// the post-share confirmation, and the Back/Done row.
/// </summary>
internal sealed class NewProjectShareStepBox
{
    /// <summary>
    /// Kept so Refresh and the button callbacks read the model's current state rather than values
    /// captured when the step was built.
    /// </summary>
    private readonly NewProjectShareStepModel _model;
    private readonly Label _added;
    private readonly Label _status;
    private readonly Button _back;

    public NewProjectShareStepBox(NewProjectShareStepModel model, Action onBack, Action onDone)
    {
        _model = model;
        Root = ViewsDialog.Body();
        Root.Append(ViewsDialog.Heading("Share Project"));
        Root.Append(CreatedCard(model));

        // The choice between the list and the empty card is made only here; later model changes
        // adjust labels and buttons but never swap this layout.
        if (model.HasFriends)
        {
            Root.Append(Section("Share with Friends"));
            Box list = GtkUi.Box(Orientation.Vertical, 2);
            list.AddCssClass("td-card");
            foreach (NewProjectFriendRow row in model.Friends)
            {
                list.Append(FriendRow(row));
                // Counts appended rows, e.g. three friends give 3; the empty-state branch leaves
                // it at 0.
                FriendRowCount++;
            }
            Root.Append(list);
        }
        else
        {
            Box empty = GtkUi.Box(Orientation.Vertical, 2);
            empty.AddCssClass("td-card");
            Label title = ViewsDialog.Text("No friends yet");
            title.AddCssClass("td-col-title");
            empty.Append(title);
            empty.Append(ViewsDialog.Text("Add friends from Friends in the sidebar to share projects.", muted: true));
            Root.Append(empty);
        }

        // Both labels start empty; the Refresh call at the end of the constructor gives them their
        // first text and visibility.
        _added = ViewsDialog.Text("", muted: true);
        Root.Append(_added);
        _status = ViewsDialog.Text("");
        _status.AddCssClass("td-header-danger");
        Root.Append(_status);

        Box actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;
        // CanGoBack is checked again at click time as well as through Sensitive in Refresh, since
        // Refresh runs only after a posted callback.
        _back = ViewsDialog.Button("‹ Back", "td-flat", () =>
        {
            if (_model.CanGoBack)
            {
                onBack();
            }
        });
        GtkA11y.Name(_back, "Back");
        actions.Append(_back);
        // Done ignores clicks while the model is busy, matching the sensitivity Refresh derives
        // from IsBusy.
        Done = ViewsDialog.Button("Done", "td-cta", () =>
        {
            if (!_model.IsBusy)
            {
                onDone();
            }
        });
        actions.Append(Done);
        Root.Append(actions);

        // Any property change triggers a full Refresh, posted through the UI dispatcher instead of
        // running inside the event handler.
        model.PropertyChanged += (_, _) => UiDispatcher.Post(Refresh);
        Refresh();
    }

    /// <summary>The step's root (a ViewsDialog body).</summary>
    public Box Root { get; }

    /// <summary>The Done button.</summary>
    public Button Done { get; }

    /// <summary>Friend rows added.</summary>
    public int FriendRowCount { get; }

    /// <summary>Whether Back is shown.</summary>
    public bool BackVisible => _back.Visible;

    /// <summary>
    /// Derives all dynamic widget state from the model each time, so calling it repeatedly is
    /// harmless and the order of property changes does not matter.
    /// </summary>
    private void Refresh()
    {
        _added.SetText(_model.AddedText ?? "");
        // Visibility follows null rather than emptiness: an empty AddedText still shows a blank
        // label.
        _added.Visible = _model.AddedText is not null;
        _status.SetText(_model.StatusMessage ?? "");
        _status.Visible = _model.HasStatusMessage;
        // Once the project is shared Back is hidden; before that it is shown and enabled only
        // while CanGoBack holds.
        _back.Visible = !_model.IsShared;
        _back.Sensitive = _model.CanGoBack;
        Done.Sensitive = !_model.IsBusy;
    }

    /// <summary>
    /// Reads the icon and name once; this card is not refreshed when the model changes.
    /// </summary>
    private static Widget CreatedCard(NewProjectShareStepModel model)
    {
        Box card = GtkUi.Box(Orientation.Horizontal, 12);
        card.AddCssClass("td-card");
        Label icon = Label.New(model.IconEmoji);
        GtkUi.AddInlineCss(icon, "label { font-size: 26px; }");
        icon.Valign = Align.Center;
        card.Append(icon);

        Box details = GtkUi.Box(Orientation.Vertical, 2);
        details.Valign = Align.Center;
        Label name = ViewsDialog.Text(model.ProjectName);
        name.AddCssClass("td-col-title");
        details.Append(name);
        details.Append(ViewsDialog.Text("Project created", muted: true));
        card.Append(details);
        return card;
    }

    /// <summary>One friend row: initial, name + email, and a clickable share control.</summary>
    private Widget FriendRow(NewProjectFriendRow row)
    {
        Box content = GtkUi.Box(Orientation.Horizontal, 10);
        Label mark = Label.New(row.Initial);
        mark.AddCssClass("td-pill");
        mark.Valign = Align.Center;
        content.Append(mark);

        Box text = GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        text.Append(ViewsDialog.Text(row.Name));
        if (row.Email is { } email)
        {
            text.Append(ViewsDialog.Text(email, muted: true));
        }
        content.Append(text);

        Label trail = Label.New(row.Glyph);
        trail.AddCssClass("td-accent-fg");
        trail.Valign = Align.Center;
        content.Append(trail);

        Button button = new();
        button.AddCssClass("td-flat");
        button.SetChild(content);
        ApplyRow();
        row.PropertyChanged += (_, _) => UiDispatcher.Post(ApplyRow);
        // Each click posts AddAsync for this row; repeat clicks are held off only by the Sensitive
        // value ApplyRow takes from CanAdd.
        button.OnClicked += (_, _) => UiDispatcher.Post(async () => await _model.AddAsync(row));
        return button;

        // Runs once when the row is built and again after each row change, updating the glyph, the
        // enabled state and the accessible name together.
        void ApplyRow()
        {
            trail.SetText(row.Glyph);
            button.Sensitive = row.CanAdd;
            GtkA11y.Name(button, row.AccessibleName);
        }
    }

    /// <summary>
    /// Halign places the label at the start of its parent, and Xalign 0 left-aligns the text inside
    /// the label.
    /// </summary>
    private static Label Section(string text)
    {
        Label label = Label.New(text);
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.Xalign = 0;
        return label;
    }
}
