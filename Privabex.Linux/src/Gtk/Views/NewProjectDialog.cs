/*
 * Builds the new-project window: a name entry, a suggested-icon row with a scrolling icon grid, an
 * optional group drop-down, color swatches and a custom hex row, all writing into the shared
 * NewProjectSheetModel. Create, from the button or Enter, runs CreateSave, which blocks re-entry
 * with a local flag, awaits model.CreateAsync on the UI dispatcher and passes a first success to
 * onCreated. If shareStep yields a model, the same window slides to a share panel in a Stack;
 * otherwise it closes. The model's CanCreate notifications and the creating flag together drive
 * the Create button's sensitivity.
 */
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Sync.Models;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// Port of the macOS new-project sheet: name, the full icon grid driven by a
/// shared <see cref="NewProjectSheetModel"/>, the macOS single-row swatch flow, and the
/// shared Save with its CreateAsync-then-SetIconAsync sequencing.
/// </summary>
internal static class NewProjectDialog
{
    /// <summary>Test seam: the retained share-step box of the last presentation.</summary>
    internal static NewProjectShareStepBox? LastShareStep { get; private set; }

    /// <summary>Test seam: the retained suggested-row box of the last presentation.</summary>
    internal static SuggestedIconsBox? LastSuggested { get; private set; }

    public static Window Show(Widget owner, NewProjectSheetModel model, Action<Project> onCreated, Func<Project, NewProjectShareStepModel?>? shareStep = null)
    {
        ViewsCss.Ensure();
        Window dialog = ViewsDialog.Window(owner, "New Project", 460);
        Box content = ViewsDialog.Body();
        content.Append(ViewsDialog.Heading("New Project"));

        content.Append(Section("Name"));
        Entry name = new() { Hexpand = true };
        name.AddCssClass("td-input");
        name.SetPlaceholderText("Project name");
        name.SetMaxLength(1000);
        content.Append(name);

        content.Append(Section("Icon"));
        // A suggested icon sets model.Icon to its symbol, the same as picking it in the full grid.
        SuggestedIconsBox suggested = new(model.Suggested, icon => model.Icon = icon.Symbol);
        LastSuggested = suggested;
        content.Append(suggested.Root);
        FlowBox iconRow = new() { SelectionMode = SelectionMode.None, MaxChildrenPerLine = 10, Homogeneous = true };
        iconRow.AddCssClass("td-swatchflow");
        foreach (IconChoiceViewModel icon in model.Icons)
        {
            IconChoiceViewModel captured = icon;
            iconRow.Append(ProjectAppearanceRows.IconButton(icon, () => model.Icon = captured.Symbol));
        }
        // The grid scrolls vertically only, and its viewport grows with the content between 150
        // and 170 pixels before scrolling.
        ScrolledWindow iconScroll = new() { MinContentHeight = 150, MaxContentHeight = 170, PropagateNaturalHeight = true };
        iconScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        iconScroll.SetChild(iconRow);
        content.Append(iconScroll);

        if (model.ShowsGroup)
        {
            content.Append(Section("Group"));
            // Bound positionally to GroupChoices, which the host rebuilds on group-set
            // notifications (ShareProjectDialog pattern); GroupId mirrors the selection.
            DropDown group = DropDown.NewFromStrings(model.GroupChoices.Select(c => c.Name).ToArray());
            // FindIndex returns -1 when GroupId is not among GroupChoices, and Math.Max clamps
            // that to 0. The first choice then shows as selected, but GroupId is left unchanged
            // because the notify handler is attached afterwards.
            group.SetSelected((uint)Math.Max(0, model.GroupChoices.Select(c => c.Id).ToList().FindIndex(id => id == model.GroupId)));
            group.Halign = Align.Start;
            group.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "selected") return;
                int index = (int)group.GetSelected();
                // The bounds check drops GTK's invalid-position value, which is -1 after the cast.
                // It also drops an index past the end if GroupChoices has shrunk since the list
                // was built.
                if (index >= 0 && index < model.GroupChoices.Count) model.GroupId = model.GroupChoices[index].Id;
            };
            content.Append(group);
        }

        content.Append(Section("Color"));
        FlowBox swatchRow = new() { SelectionMode = SelectionMode.None, MaxChildrenPerLine = 14 };
        swatchRow.AddCssClass("td-swatchflow");
        foreach (ColorSwatchViewModel swatch in model.Colors) swatchRow.Append(SwatchButton(model, swatch));
        content.Append(swatchRow);
        // Custom hex text goes into the model, and the preview dot reads model.CustomColorHex
        // back.
        content.Append(ProjectAppearanceRows.CustomColor(model.CustomColorText, text => model.CustomColorText = text, () => model.CustomColorHex));

        Box buttonRow = GtkUi.Box(Orientation.Horizontal, 8);
        buttonRow.Halign = Align.End;
        buttonRow.Append(ViewsDialog.Button("Cancel", "td-flat", () => dialog.Close()));
        Button create = ViewsDialog.Button("Create Project", "td-cta", () => { });
        buttonRow.Append(create);
        content.Append(buttonRow);

        // The creating flag is shared by CreateSave, its async continuation and the CanCreate
        // handler, and it keeps Create disabled while a request is awaited.
        bool creating = false;
        // The share step reuses this window (macOS continues in the sheet): one Stack
        // child swap instead of a second dialog, matching EditProjectsDialog's pattern.
        Stack stack = new();
        stack.SetTransitionType(StackTransitionType.SlideLeftRight);

        void CreateSave()
        {
            // A second Enter or click during a create returns here, so only one request is in
            // flight.
            if (!model.CanCreate || creating) return;
            creating = true;
            create.Sensitive = false;
            // First save goes through OnCreated (document save + reload); an accepted
            // Retry re-POSTs with the remembered id instead of writing a duplicate.
            bool first = model.Written == null;
            UiDispatcher.Post(async () =>
            {
                Project? created = await model.CreateAsync();
                creating = false;
                // Sensitivity comes back from CanCreate after the await, whether the create
                // succeeded or not.
                create.Sensitive = model.CanCreate;
                // A null result leaves the window on the details page, so the user can press
                // Create again.
                if (created == null) return;
                if (first) onCreated(created);
                // With no shareStep callback, or when it returns null, the window closes right
                // after creation.
                NewProjectShareStepModel? step = shareStep?.Invoke(created);
                if (step != null) ShowShareStep(step);
                else dialog.Close();
            });
        }

        void ShowShareStep(NewProjectShareStepModel step)
        {
            // Any earlier share panel is removed first, so only one child holds the name "share".
            if (stack.GetChildByName("share") is { } old) stack.Remove(old);
            NewProjectShareStepBox share = new(step, () =>
            {
                // Back returns to the details page and restores the title and focus; the share
                // panel stays in the stack until it is replaced.
                stack.SetVisibleChildName("details");
                dialog.SetTitle("New Project");
                name.GrabFocus();
            }, () => dialog.Close());
            LastShareStep = share;
            stack.AddNamed(share.Root, "share");
            stack.SetVisibleChildName("share");
            dialog.SetTitle("Share Project");
            share.Done.GrabFocus();
        }

        // Model.Name follows every keystroke, so CanCreate is re-evaluated as the user types.
        name.OnNotify += (_, e) => { if (e.Pspec.GetName() == "text") model.Name = name.GetText(); };
        name.OnActivate += (_, _) => CreateSave();
        create.OnClicked += (_, _) => CreateSave();
        model.PropertyChanged += (_, e) =>
        {
            // A null PropertyName means all properties changed, so it also refreshes the button;
            // the creating flag keeps the button disabled during a create.
            if (e.PropertyName is nameof(NewProjectSheetModel.CanCreate) or null) create.Sensitive = model.CanCreate && !creating;
        };
        create.Sensitive = model.CanCreate;

        // The details page scrolls once its content is taller than 640 pixels.
        ScrolledWindow details = new() { PropagateNaturalHeight = true, MaxContentHeight = 640 };
        details.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        details.SetChild(content);
        stack.AddNamed(details, "details");
        dialog.SetChild(stack);
        dialog.Present();
        name.GrabFocus();
        return dialog;
    }

    private static Label Section(string text)
    {
        Label label = Label.New(text);
        label.AddCssClass("td-section");
        label.Halign = Align.Start;
        label.Xalign = 0;
        return label;
    }

    private static Button SwatchButton(NewProjectSheetModel model, ColorSwatchViewModel swatch)
    {
        // The first letter is capitalized for the tooltip, so "red" becomes "Red"; the none swatch
        // reads "No Color".
        string name = swatch.IsNone ? "No Color" : char.ToUpperInvariant(swatch.Name[0]) + swatch.Name.Substring(1);
        Button button = Button.New();
        Label glyph = Label.New(null);
        // A swatch with a hex shows a large dot in that color; one without shows ∅.
        glyph.SetMarkup(swatch.Hex != null ? $"<span foreground=\"{swatch.Hex}\" size=\"x-large\">●</span>" : "<span size=\"x-large\">∅</span>");
        button.SetChild(glyph);
        button.AddCssClass("td-flat");
        button.TooltipText = name;
        // The highlight follows the view model's IsSelected, applied now and on each change, not
        // the click itself.
        void Reflect() { if (swatch.IsSelected) button.AddCssClass("td-pill-on"); else button.RemoveCssClass("td-pill-on"); }
        Reflect();
        swatch.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ColorSwatchViewModel.IsSelected)) Reflect(); };
        // A click only sets model.Color by name; the model decides which swatches report
        // IsSelected.
        button.OnClicked += (_, _) => model.Color = swatch.Name;
        return button;
    }
}
