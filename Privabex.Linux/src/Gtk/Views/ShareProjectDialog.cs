/*
 * Opens a modal sharing window for one project and rebuilds its whole body from
 * ShareProjectViewModel state whenever a property or either the Members or AddableFriends
 * collection changes. The view model is given a confirmation callback tied to this dialog and a
 * CloseRequested hook that closes it through UiDispatcher. Render clears the body and recreates
 * the title, guidance, optional status and share button, and, only for a shared project, member
 * cards with permission checkboxes, friends to add and the stop or leave buttons. On close, a
 * once-only cleanup unhooks the handlers and disposes the view model; the Done footer sits outside
 * the rebuilt body.
 */
using System;

using Gtk;

using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

// Phone parity: the project-sharing manager — status, share action, members with their
// permissions, friends to add, and stop sharing / leave.
internal static class ShareProjectDialog
{
    public static void Open(Window parent, ShareProjectViewModel vm)
    {
        var dialog = Window.New();
        dialog.SetModal(true);
        dialog.SetTransientFor(parent);
        dialog.SetTitle("Sharing");
        dialog.SetDefaultSize(460, 580);

        // Confirmation prompts raised by the view model are shown against this dialog.
        vm.Confirm = request => SharingDialogs.ConfirmAsync(dialog, request);
        // The close is posted through UiDispatcher; closing the window raises close-request, so
        // Cleanup still runs.
        vm.CloseRequested += () => Privabex.App.Services.UiDispatcher.Post(dialog.Close);

        var root = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 0);
        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);

        // Only this box is cleared and refilled by Render; the scroll window and the footer are
        // built once.
        var body = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 10);
        body.MarginStart = 18;
        body.MarginEnd = 18;
        body.MarginTop = 18;
        body.MarginBottom = 12;
        scroll.SetChild(body);
        root.Append(scroll);

        var footer = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 8);
        footer.MarginStart = 18;
        footer.MarginEnd = 18;
        footer.MarginTop = 8;
        footer.MarginBottom = 14;
        footer.Halign = Align.End;

        var done = Button.NewWithLabel("Done");
        done.AddCssClass("td-cta");
        // Closing here also goes through OnCloseRequest, which unhooks the handlers and disposes
        // the view model.
        done.OnClicked += (_, _) => dialog.Close();
        footer.Append(done);
        root.Append(footer);

        // Rebuilds the body from scratch on every call, in a fixed order: title, guidance, status,
        // share action, then the shared-only sections.
        void Render()
        {
            // Clearing first keeps widgets from the previous render from piling up.
            Clear(body);

            var title = Label.New(vm.ProjectName);
            title.AddCssClass("td-h2");
            title.Halign = Align.Start;
            title.Xalign = 0f;
            title.Wrap = true;
            body.Append(title);

            var guidance = Label.New(vm.GuidanceText);
            guidance.AddCssClass("td-muted");
            guidance.Halign = Align.Start;
            guidance.Xalign = 0f;
            guidance.Wrap = true;
            body.Append(guidance);

            // The status line appears only when the view model reports a message.
            if (vm.HasStatusMessage)
            {
                var status = Label.New(vm.StatusMessage);
                status.AddCssClass("td-muted");
                status.Halign = Align.Start;
                status.Xalign = 0f;
                status.Wrap = true;
                status.MarginTop = 2;
                body.Append(status);
            }

            // The share button's label comes from the view model and it runs ShareNowCommand with
            // no parameter.
            if (vm.ShowShareAction)
            {
                var share = Button.NewWithLabel(vm.ShareActionLabel);
                share.AddCssClass("td-cta");
                share.Halign = Align.Start;
                share.MarginTop = 8;
                share.OnClicked += (_, _) => vm.ShareNowCommand.Execute(null);
                body.Append(share);
            }

            // For a project that is not shared, rendering stops here, so members, the add section
            // and the stop and leave buttons never show.
            if (!vm.IsShared) return;

            if (vm.HasMembers)
            {
                body.Append(Section("Members"));
                foreach (var member in vm.Members)
                    body.Append(MemberRow(member, vm.NotBusy));
            }

            if (vm.CanInvite)
            {
                body.Append(Section("Add user"));
                // The empty-state text is shown when there are no addable friends; the loop below
                // then adds nothing.
                if (!vm.HasAddableFriends)
                {
                    var none = Label.New(vm.AddUserEmptyText);
                    none.AddCssClass("td-muted");
                    none.Halign = Align.Start;
                    none.Xalign = 0f;
                    none.Wrap = true;
                    body.Append(none);
                }

                foreach (var friend in vm.AddableFriends)
                    body.Append(InviteRow(vm, friend));
            }

            // Stop Sharing and Leave Project are shown separately by their own flags and are
            // disabled while busy.
            if (vm.ShowStopSharing)
            {
                var stop = Button.NewWithLabel("Stop Sharing");
                stop.AddCssClass("td-ghost");
                stop.Halign = Align.Start;
                stop.MarginTop = 14;
                stop.SetSensitive(vm.NotBusy);
                stop.OnClicked += (_, _) => vm.StopSharingCommand.Execute(null);
                body.Append(stop);
            }

            if (vm.ShowLeave)
            {
                var leave = Button.NewWithLabel("Leave Project");
                leave.AddCssClass("td-ghost");
                leave.Halign = Align.Start;
                leave.MarginTop = 14;
                leave.SetSensitive(vm.NotBusy);
                leave.OnClicked += (_, _) => vm.LeaveCommand.Execute(null);
                body.Append(leave);
            }
        }

        // Both handlers post a full Render, so every property or collection change rebuilds the
        // body; they are kept in variables so the same delegates can be removed later.
        System.ComponentModel.PropertyChangedEventHandler onProp = (_, _) => Privabex.App.Services.UiDispatcher.Post(Render);
        System.Collections.Specialized.NotifyCollectionChangedEventHandler onColl = (_, _) => Privabex.App.Services.UiDispatcher.Post(Render);
        vm.PropertyChanged += onProp;
        vm.Members.CollectionChanged += onColl;
        vm.AddableFriends.CollectionChanged += onColl;

        // The flag makes Cleanup run once even if the dialog gets more than one close request, so
        // handlers are removed and the view model disposed a single time.
        var cleaned = false;
        void Cleanup()
        {
            if (cleaned) return;
            cleaned = true;
            vm.PropertyChanged -= onProp;
            vm.Members.CollectionChanged -= onColl;
            vm.AddableFriends.CollectionChanged -= onColl;
            vm.Dispose();
        }

        // Returning false lets the window go ahead and close after cleanup.
        dialog.OnCloseRequest += (_, _) => { Cleanup(); return false; };

        // The first render runs before the window is shown, so it appears already filled.
        Render();
        dialog.SetChild(root);
        dialog.Present();
    }

    /// <summary>
    /// Builds one member card: name, role label, optional permission checkboxes and, for editable
    /// members, Make Owner and remove buttons.
    /// </summary>
    private static Widget MemberRow(ShareMemberRow m, bool enabled)
    {
        var row = Row();
        var inner = Pad(row);

        var texts = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 2);
        texts.Hexpand = true;
        var name = Label.New(m.DisplayName);
        name.Halign = Align.Start;
        name.Xalign = 0f;
        texts.Append(name);
        var role = Label.New(m.RoleLabel);
        role.AddCssClass("td-muted");
        role.Halign = Align.Start;
        role.Xalign = 0f;
        texts.Append(role);

        if (m.ShowPermissions)
        {
            // A checkbox can only be changed when the member is editable and the view model is not
            // busy.
            var editable = m.Editable && enabled;
            var perms = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 12);
            perms.MarginTop = 2;
            // Each toggle writes straight to the member's property; the member row object decides
            // what follows.
            perms.Append(PermCheck("View", m.CanView, editable, v => m.CanView = v));
            perms.Append(PermCheck("Add", m.CanAdd, editable, v => m.CanAdd = v));
            perms.Append(PermCheck("Edit", m.CanEdit, editable, v => m.CanEdit = v));
            perms.Append(PermCheck("Mark Done", m.CanComplete, editable, v => m.CanComplete = v));
            texts.Append(perms);
        }

        inner.Append(texts);

        // Make Owner and remove appear only for editable members, and are greyed out while the
        // view model is busy.
        if (m.Editable)
        {
            // Local copy of the member row for the button handlers.
            var captured = m;
            var owner = Button.NewWithLabel("Make Owner");
            owner.AddCssClass("td-flat");
            owner.Valign = Align.Center;
            owner.SetSensitive(enabled);
            owner.OnClicked += (_, _) => captured.MakeOwnerCommand.Execute(null);
            inner.Append(owner);

            var remove = Button.NewFromIconName("user-trash-symbolic");
            remove.AddCssClass("td-flat");
            remove.Valign = Align.Center;
            remove.SetTooltipText("Remove member");
            remove.SetSensitive(enabled);
            remove.OnClicked += (_, _) => captured.RemoveCommand.Execute(null);
            inner.Append(remove);
        }

        return row;
    }

    private static Widget InviteRow(ShareProjectViewModel vm, Friend f)
    {
        var row = Row();
        var inner = Pad(row);

        var texts = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 1);
        texts.Hexpand = true;
        // The name is DisplayName when it is non-empty, else Email, else "Friend"; a friend with
        // only an email shows it as the name.
        var name = Label.New(!string.IsNullOrEmpty(f.DisplayName) ? f.DisplayName : (f.Email ?? "Friend"));
        name.Halign = Align.Start;
        name.Xalign = 0f;
        texts.Append(name);
        // The email line is added only when both fields are present, so an email-only friend does
        // not show it twice.
        if (!string.IsNullOrEmpty(f.Email) && !string.IsNullOrEmpty(f.DisplayName))
        {
            var email = Label.New(f.Email);
            email.AddCssClass("td-muted");
            email.Halign = Align.Start;
            email.Xalign = 0f;
            texts.Append(email);
        }
        inner.Append(texts);

        var add = Button.NewWithLabel("Add");
        add.AddCssClass("td-cta");
        add.Valign = Align.Center;
        // The friend itself is passed as the parameter to AddMemberCommand.
        add.OnClicked += (_, _) => vm.AddMemberCommand.Execute(f);
        inner.Append(add);

        return row;
    }

    private static CheckButton PermCheck(string label, bool initial, bool enabled, Action<bool> onToggle)
    {
        var check = CheckButton.NewWithLabel(label);
        // The initial state is set before the handler is attached, so setting it never calls
        // onToggle.
        check.SetActive(initial);
        check.SetSensitive(enabled);
        check.OnToggled += (_, _) => onToggle(check.GetActive());
        return check;
    }

    private static Widget Section(string text)
    {
        Widget label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.MarginTop = 8;
        return label;
    }

    private static Box Row()
    {
        var row = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 10);
        row.AddCssClass("td-card");
        return row;
    }

    /// <summary>
    /// Appends a padded inner box to the card and returns it; callers add content to the inner box,
    /// not to the card.
    /// </summary>
    private static Box Pad(Box card)
    {
        var inner = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 10);
        inner.MarginStart = 12;
        inner.MarginEnd = 12;
        inner.MarginTop = 9;
        inner.MarginBottom = 9;
        inner.Hexpand = true;
        card.Append(inner);
        return inner;
    }

    /// <summary>
    /// Removes every child, reading the next sibling before each removal so the walk is not lost.
    /// </summary>
    private static void Clear(Box box)
    {
        for (var child = box.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }
}
