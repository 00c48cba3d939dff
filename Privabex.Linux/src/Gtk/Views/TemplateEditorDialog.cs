/*
 * Builds the template editor window and binds its widgets to a TemplateEditorModel in both
 * directions. Widget events write the name, icon and group into the model, and the model's
 * PropertyChanged events refresh the icon highlights, the Save and Apply sensitivity, the items
 * header and the save error. Save and Apply both persist through SaveAsync and share a busy flag.
 * A leaving flag marks closes that are already settled, so the close-request handler only prompts
 * about unsaved changes for other closes.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

/// <summary>The template editor sheet: name, icon, group, checklist, the Apply action
/// and the optional Sharing section. Closing with unsaved changes asks for confirmation.</summary>
internal static class TemplateEditorDialog
{
    /// <summary>The sharing box of the editor, if it shows one.</summary>
    internal static TemplateSharingBox? SharingBox { get; private set; }

    public static Window Show(
        Widget owner,
        TemplateEditorModel model,
        Func<IEnumerable<Template>> templates,
        Action<Template> onApply)
    {
        ViewsCss.Ensure();

        var dialog = ViewsDialog.Window(owner, model.Heading, 480);

        var content = ViewsDialog.Body();
        content.Append(ViewsDialog.Heading(model.Heading));

        if (model.ReadOnlyNotice is { } notice)
        {
            content.Append(ViewsDialog.Text(notice, muted: true));
        }

        content.Append(Section("Name"));
        var name = new Entry { Hexpand = true };
        name.AddCssClass("td-input");
        name.SetPlaceholderText("Template name");
        name.SetMaxLength(80);
        name.SetText(model.Name);
        name.SetEditable(model.CanEdit);
        content.Append(name);

        content.Append(Section("Icon"));
        var icons = new FlowBox
        {
            SelectionMode = SelectionMode.None,
            MaxChildrenPerLine = 9,
            Homogeneous = true,
        };
        icons.AddCssClass("td-swatchflow");
        // Each icon button mirrors its view model's IsSelected, once now and again on every
        // change. A click only sets model.Icon and leaves the selection flags to the model.
        foreach (var icon in model.Icons)
        {
            var button = Button.NewWithLabel(icon.Emoji);
            button.AddCssClass("td-flat");
            void SyncSelected() { if (icon.IsSelected) button.AddCssClass("td-pill-on"); else button.RemoveCssClass("td-pill-on"); }
            SyncSelected();
            icon.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IconChoiceViewModel.IsSelected)) SyncSelected(); };
            button.OnClicked += (_, _) => model.Icon = icon.Symbol;
            icons.Append(button);
        }
        icons.SetSensitive(model.CanEdit);
        content.Append(icons);

        if (model.ShowsGroup)
        {
            content.Append(Section("Group"));
            var group = DropDown.NewFromStrings(model.GroupChoices.Select(c => c.Name).ToArray());
            // FindIndex gives -1 when GroupId matches no choice, and Math.Max turns that into 0.
            // The first group then shows as selected, but GroupId stays unchanged until the user
            // picks one, because the notify handler is attached afterwards.
            group.SetSelected((uint)Math.Max(0, model.GroupChoices.ToList().FindIndex(c => c.Id == model.GroupId)));
            group.Halign = Align.Start;
            group.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "selected")
                {
                    return;
                }
                var index = (int)group.GetSelected();
                // The bounds check drops values such as GTK's invalid list position, which casts
                // to -1 when nothing is selected.
                if (index >= 0 && index < model.GroupChoices.Count)
                {
                    model.GroupId = model.GroupChoices[index].Id;
                }
            };
            content.Append(group);
        }

        var itemsHeader = Section(model.ItemsHeader);
        content.Append(itemsHeader);
        var checklist = new ChecklistEditorBox(
            model.Checklist,
            showsToggle: false,
            addPlaceholder: "Add item...",
            canEdit: model.CanEdit);
        var checklistScroll = new ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 280 };
        checklistScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        checklistScroll.SetChild(checklist);
        content.Append(checklistScroll);

        // Apply starts with an empty action. Its real click handler is attached further down, once
        // busy and leaving exist.
        var apply = ViewsDialog.Button("Apply to Project...", "td-flat", () => { });
        apply.Halign = Align.Start;
        content.Append(apply);

        if (model.Sharing is { } sharing)
        {
            SharingBox = new TemplateSharingBox(sharing, dialog, templates);
            content.Append(SharingBox.Root);
        }

        var saveError = ViewsDialog.Text("", muted: false);
        saveError.AddCssClass("td-danger");
        saveError.Visible = false;
        content.Append(saveError);

        var buttons = GtkUi.Box();
        if (model.ShowsDelete)
        {
            // Delete asks for confirmation, then runs DeleteAsync on the UI dispatcher and closes
            // the editor when it completes.
            var remove = ViewsDialog.Button("Delete Template", "td-flat", () =>
                ConfirmDialog.Show(dialog, "Delete Template", "This template will be moved to Trash for 7 days.",
                    "Delete", () => UiDispatcher.Post(async () =>
                    {
                        await model.DeleteAsync();
                        dialog.Close();
                    })));
            if (remove.GetChild() is Label removeLabel)
            {
                removeLabel.AddCssClass("td-danger");
            }
            remove.Hexpand = true;
            remove.Halign = Align.Start;
            buttons.Append(remove);
        }
        else
        {
            buttons.Append(new Box { Hexpand = true });
        }

        bool leaving = false;
        bool busy = false;
        buttons.Append(ViewsDialog.Button("Cancel", "td-flat", () =>
        {
            // A clean model closes at once. Otherwise the discard prompt decides, and setting
            // leaving first stops the close-request handler from asking a second time.
            if (!model.IsDirty)
            {
                leaving = true;
                dialog.Close();
                return;
            }
            DiscardChangesDialog.Show(dialog, "You have unsaved changes to this template.", () =>
            {
                leaving = true;
                dialog.Close();
            });
        }));

        var save = ViewsDialog.Button("Save", "td-cta", () => { });
        save.Visible = model.CanEdit;
        buttons.Append(save);
        content.Append(buttons);

        // On a failed save the window stays open so SaveError can show. busy is cleared whatever
        // the result, so the user can retry.
        async Task PersistAndClose()
        {
            var saved = await model.SaveAsync(templates());
            busy = false;
            if (!saved)
            {
                return;
            }
            leaving = true;
            dialog.Close();
        }

        save.OnClicked += (_, _) =>
        {
            if (!model.CanSave || busy)
            {
                return;
            }
            busy = true;
            UiDispatcher.Post(async () => await PersistAndClose());
        };

        apply.OnClicked += (_, _) =>
        {
            if (!model.CanSave || busy)
            {
                return;
            }
            busy = true;
            UiDispatcher.Post(async () =>
            {
                // Apply saves first only when the template is new or dirty. For example, an
                // unchanged existing template skips SaveAsync and applies at once.
                var unsaved = model.IsNew || model.IsDirty;
                var saved = !unsaved || await model.SaveAsync(templates());
                busy = false;
                if (!saved)
                {
                    return;
                }
                leaving = true;
                // The editor closes before onApply runs, and onApply receives model.Draft().
                dialog.Close();
                onApply(model.Draft());
            });
        };

        name.OnNotify += (_, e) => { if (e.Pspec.GetName() == "text") model.Name = name.GetText(); };

        model.PropertyChanged += (_, e) =>
        {
            // A null PropertyName stands for every property, so each block below also runs for it.
            if (e.PropertyName is null or nameof(TemplateEditorModel.CanSave))
            {
                save.Sensitive = model.CanSave;
                apply.Sensitive = model.CanSave;
            }
            if (e.PropertyName is null or nameof(TemplateEditorModel.ItemsHeader))
            {
                itemsHeader.SetText(model.ItemsHeader);
            }
            if (e.PropertyName is null or nameof(TemplateEditorModel.SaveError))
            {
                saveError.SetText(model.SaveError ?? "");
                saveError.Visible = !string.IsNullOrEmpty(model.SaveError);
            }
        };

        // Any change to a checklist item rewrites the header from model.ItemsHeader. Items added
        // later are wired as they arrive through CollectionChanged.
        void WireItem(SubtaskEditItem item) =>
            item.PropertyChanged += (_, _) => itemsHeader.SetText(model.ItemsHeader);
        foreach (var item in model.Items)
        {
            WireItem(item);
        }
        model.Items.CollectionChanged += (_, e) =>
        {
            foreach (var item in e.NewItems?.OfType<SubtaskEditItem>() ?? [])
            {
                WireItem(item);
            }
        };

        // Initial sensitivity is set here because the PropertyChanged handler only reacts to later
        // changes.
        save.Sensitive = apply.Sensitive = model.CanSave;

        // Returning true cancels the close. A settled or clean close disposes the sharing state
        // and goes ahead. A dirty close shows the discard prompt, and its Discard sets leaving and
        // closes again, which then passes.
        dialog.OnCloseRequest += (_, _) =>
        {
            if (leaving || !model.IsDirty)
            {
                model.Sharing?.Dispose();
                return false;
            }
            DiscardChangesDialog.Show(dialog, "You have unsaved changes to this template.", () =>
            {
                leaving = true;
                dialog.Close();
            });
            return true;
        };

        // The whole form scrolls once it exceeds 680 pixels, and the checklist's own 280-pixel
        // scroll area sits inside it.
        var scroll = new ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 680 };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(content);

        dialog.SetChild(scroll);
        dialog.Present();
        name.GrabFocus();
        return dialog;
    }

    private static Label Section(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.Xalign = 0;
        return label;
    }
}
