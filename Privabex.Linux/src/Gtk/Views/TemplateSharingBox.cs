/*
 * Shows a template's sharing panel by throwing away and rebuilding its whole widget tree from the
 * current state of a TemplateSharingModel. Property changes and changes to the model's Members or
 * AddableFriends collections schedule a single posted rebuild rather than patching widgets in
 * place. Buttons only forward to the model, posting its async actions through UiDispatcher, and
 * the model's Confirm delegate is routed to SharingDialogs using the dialog passed in.
 * MemberRowCount and PickerShown report what the most recent rebuild produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// GTK host for the shared template-sharing panel.
/// Owner and recipient share UI; confirmation questions go through sharing dialogs.
/// The shared ViewModel carries presentation state and all mutations.
/// </summary>
internal sealed class TemplateSharingBox
{
    public Box Root { get; }
    /// <summary>
    /// Reset to 0 at the start of every Rebuild and incremented once per member row, so it counts
    /// only rows actually appended.
    /// </summary>
    public int MemberRowCount { get; private set; }
    public bool PickerShown { get; private set; }

    private readonly TemplateSharingModel _model;
    private readonly Func<IEnumerable<Template>> _templates;
    /// <summary>
    /// True while a rebuild has been posted but has not yet run, which merges a burst of change
    /// events into one rebuild.
    /// </summary>
    private bool _queued;

    public TemplateSharingBox(
        TemplateSharingModel model,
        Window dialog,
        Func<IEnumerable<Template>> templates)
    {
        _model = model;
        _templates = templates;

        Root = GtkUi.Box(Orientation.Vertical, 6);
        // Confirmation requests raised by the model open a dialog on the window passed in here.
        model.Confirm = request => SharingDialogs.ConfirmAsync(dialog, request);

        model.PropertyChanged += (_, _) => Queue();
        model.Members.CollectionChanged += (_, _) => Queue();
        model.AddableFriends.CollectionChanged += (_, _) => Queue();

        // The first build runs synchronously, so Root has content as soon as the constructor
        // returns.
        Rebuild();
    }

    private void Queue()
    {
        // For example, a PropertyChanged followed by two CollectionChanged events before the
        // dispatcher runs posts only one rebuild.
        if (_queued)
        {
            return;
        }

        _queued = true;
        UiDispatcher.Post(() =>
        {
            // Cleared before rebuilding so that changes raised after this point schedule a fresh
            // rebuild instead of being dropped.
            _queued = false;
            Rebuild();
        });
    }

    private void Rebuild()
    {
        Widget? next;
        for (var child = Root.GetFirstChild(); child is not null; child = next)
        {
            // The next sibling is read before Remove, so the walk does not rely on links of a
            // child already detached.
            next = child.GetNextSibling();
            Root.Remove(child);
        }

        MemberRowCount = 0;
        PickerShown = false;
        // When the model is unavailable the panel stays empty and hidden.
        Root.Visible = _model.IsAvailable;
        if (!_model.IsAvailable)
        {
            return;
        }

        Root.Append(Section("Sharing"));
        var title = ViewsDialog.Text(_model.Title, false);
        title.AddCssClass("td-col-title");
        Root.Append(title);

        Root.Append(ViewsDialog.Text(_model.Detail, true));

        if (_model.ShowsOwnerControls)
        {
            if (_model.ShowsNoOneElse)
            {
                Root.Append(ViewsDialog.Text("No one else has access yet.", true));
            }

            foreach (var member in _model.Members)
            {
                Root.Append(MemberRow(member));
                MemberRowCount++;
            }
        }

        var actions = GtkUi.Box(Orientation.Horizontal, 8);

        // Share needs both the flag and a non-null label.
        if (_model.ShowsShare && _model.ShareLabel is { } shareLabel)
        {
            var share = ViewsDialog.Button(shareLabel, "td-ghost", () =>
                UiDispatcher.Post(async () => await _model.ShareAsync(_templates())));
            share.Sensitive = !_model.IsBusy;
            actions.Append(share);
        }

        if (_model.ShowsOwnerControls)
        {
            var addUser = ViewsDialog.Button(
                _model.IsBusy ? "Working..." : "Add User",
                "td-ghost",
                () =>
                {
                    // The button only flips the model's picker state; the picker appears or
                    // disappears on the rebuild that the resulting model change schedules.
                    if (_model.IsPickerOpen)
                    {
                        _model.ClosePicker();
                    }
                    else
                    {
                        _model.OpenPicker();
                    }
                });
            addUser.Sensitive = !_model.IsBusy;
            actions.Append(addUser);

            var stop = ViewsDialog.Button("Stop Sharing", "td-flat",
                () => UiDispatcher.Post(async () => await _model.StopSharingAsync()));
            // The danger style is applied only when the button's child is a Label.
            if (stop.GetChild() is Label stopLabel)
            {
                stopLabel.AddCssClass("td-danger");
            }

            stop.Sensitive = !_model.IsBusy;
            actions.Append(stop);
        }

        // The actions row is added only if at least one button went into it, so no empty box is
        // left.
        if (actions.GetFirstChild() is not null)
        {
            Root.Append(actions);
        }

        // The picker needs both an open picker and owner controls.
        if (_model.IsPickerOpen && _model.ShowsOwnerControls)
        {
            AppendPicker();
        }

        if (_model.HasStatusMessage)
        {
            // A null message is shown as empty text.
            var warning = ViewsDialog.Text(_model.StatusMessage ?? "", false);
            warning.AddCssClass("td-danger");
            Root.Append(warning);
        }
    }

    private Widget MemberRow(TemplateMemberRow member)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 10);

        var texts = GtkUi.Box(Orientation.Vertical, 1);
        texts.Hexpand = true;
        texts.Append(ViewsDialog.Text(member.Name, false));
        if (member.Email is { } email)
        {
            texts.Append(ViewsDialog.Text(email, true));
        }

        row.Append(texts);

        var access = ViewsDialog.Text(member.Access, true);
        access.Valign = Align.Center;
        row.Append(access);

        var remove = Button.NewFromIconName("list-remove-symbolic");
        remove.AddCssClass("td-flat");
        remove.Valign = Align.Center;
        remove.Sensitive = !_model.IsBusy;
        GtkA11y.Name(remove, member.RemoveLabel);
        // The handler captures this row's member, so removal targets exactly the row that was
        // clicked.
        remove.OnClicked += (_, _) =>
            UiDispatcher.Post(async () => await _model.RemoveAsync(member));

        row.Append(remove);

        return row;
    }

    private void AppendPicker()
    {
        PickerShown = true;

        Root.Append(Section("Permission Level"));

        var scope = GtkUi.Box(Orientation.Horizontal, 0);
        scope.AddCssClass("linked");
        scope.Halign = Align.Start;

        ToggleButton full = ToggleButton.NewWithLabel("Full Access");
        ToggleButton view = ToggleButton.NewWithLabel("Read Only");
        // Grouping makes the two toggles mutually exclusive.
        view.SetGroup(full);
        full.SetActive(_model.GrantsFullAccess);
        view.SetActive(!_model.GrantsFullAccess);
        full.OnToggled += (_, _) =>
        {
            // Toggled fires on both activation and deactivation; writing only on activation stops
            // the deactivated button from overwriting the choice.
            if (full.GetActive())
            {
                _model.GrantsFullAccess = true;
            }
        };
        view.OnToggled += (_, _) =>
        {
            if (view.GetActive())
            {
                _model.GrantsFullAccess = false;
            }
        };
        scope.Append(full);
        scope.Append(view);
        Root.Append(scope);
        Root.Append(ViewsDialog.Text(_model.GrantsFullAccess
            ? "Can edit template items"
            : "Can apply template only", true));

        Root.Append(Section("Friends"));

        // With no addable friends the empty text replaces the list and nothing further is
        // appended.
        if (_model.AddableFriends.Count == 0)
        {
            Root.Append(ViewsDialog.Text(_model.AddUserEmptyText, true));
            return;
        }

        foreach (var friend in _model.AddableFriends)
        {
            Friend captured = friend;
            var line = GtkUi.Box(Orientation.Horizontal, 10);
            var texts = GtkUi.Box(Orientation.Vertical, 1);
            texts.Hexpand = true;
            // The name falls back from DisplayName to Email to "Friend"; for example, a blank
            // DisplayName and null Email give "Friend".
            var name = string.IsNullOrWhiteSpace(friend.DisplayName)
                ? friend.Email ?? "Friend"
                : friend.DisplayName!;
            texts.Append(ViewsDialog.Text(name, false));
            // The email is shown as a second line only when the display name is used, so it never
            // appears twice.
            if (!string.IsNullOrWhiteSpace(friend.DisplayName) &&
                !string.IsNullOrWhiteSpace(friend.Email))
            {
                texts.Append(ViewsDialog.Text(friend.Email!, true));
            }

            line.Append(texts);
            var add = ViewsDialog.Button("Add", "td-ghost",
                () => UiDispatcher.Post(async () => await _model.AddAsync(captured)));
            add.Valign = Align.Center;
            add.Sensitive = !_model.IsBusy;
            // The accessible name includes the friend's name so that each Add button can be told
            // apart.
            GtkA11y.Name(add, "Add " + name);
            line.Append(add);
            Root.Append(line);
        }
    }

    /// <summary>
    /// Section headings are left-aligned labels with the section style.
    /// </summary>
    private static Label Section(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.Xalign = 0f;
        return label;
    }
}
