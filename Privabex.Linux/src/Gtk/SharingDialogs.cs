using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using Privabex.Linux.Gtk.Views;
using Window = Gtk.Window;

namespace Privabex.Linux.Gtk;

/// <summary>The sharing screens' prompts as modal GTK dialogs: the yes/no confirm every sharing
/// view model asks through, and the display-name prompt shown before a name is published.</summary>
internal static class SharingDialogs
{
    /// <summary>Resolves true only on the confirm button; Cancel, Escape or closing answer false.</summary>
    public static Task<bool> ConfirmAsync(Window? owner, ConfirmRequest request)
    {
        var answer = new TaskCompletionSource<bool>();
        var dialog = Dialog(owner, request.Title);
        var body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading(request.Title));
        body.Append(ViewsDialog.Text(request.Message, true));

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button(request.CancelLabel, "td-flat", dialog.Close));
        buttons.Append(ViewsDialog.Button(request.ConfirmLabel, request.Destructive ? "destructive-action" : "td-cta", () =>
        {
            answer.TrySetResult(true);
            dialog.Close();
        }));
        body.Append(buttons);

        dialog.OnCloseRequest += (_, _) =>
        {
            answer.TrySetResult(false);
            return false;
        };
        dialog.SetChild(body);
        dialog.Present();
        return answer.Task;
    }

    /// <summary>Hooks the signed-in account's prompts to dialogs over the main window.</summary>
    public static void Wire(MainWindowViewModel vm, Window owner)
    {
        if (vm.HeadData is { } data)
            data.DisplayNames.Prompt = prompt => PromptNameAsync(owner, prompt);
        vm.ProjectsVm?.Confirm ??= request => ConfirmAsync(owner, request);
        vm.FriendsVm?.Confirm ??= request => ConfirmAsync(owner, request);
    }

    /// <summary>The name prompt: it closes with true once the name is saved, and with false when
    /// dismissed; a name the save refused stays in the field.</summary>
    private static Task<bool> PromptNameAsync(Window owner, DisplayNamePromptViewModel prompt)
    {
        var answer = new TaskCompletionSource<bool>();
        var dialog = Dialog(owner, prompt.Title);
        var body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading(prompt.Title));
        body.Append(ViewsDialog.Text(prompt.Message, true));

        var entry = new Entry { Hexpand = true };
        entry.AddCssClass("td-input");
        entry.SetPlaceholderText(prompt.Placeholder);
        entry.SetMaxLength(prompt.MaxLength);
        entry.SetText(prompt.Name);
        body.Append(entry);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        buttons.Append(ViewsDialog.Button(prompt.CancelLabel, "td-flat", dialog.Close));
        var confirm = ViewsDialog.Button(prompt.PrimaryLabel, "td-cta", Confirm);
        buttons.Append(confirm);
        body.Append(buttons);

        async void Confirm()
        {
            try
            {
                if (!await prompt.ConfirmAsync()) return;
                answer.TrySetResult(true);
                dialog.Close();
            }
            catch (Exception ex)
            {
                Privabex.App.Logging.AppLog.Warn("sharing", "Saving the display name failed.", ex);
            }
        }

        entry.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "text") prompt.Name = entry.GetText();
        };
        entry.OnActivate += (_, _) => Confirm();
        prompt.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DisplayNamePromptViewModel.CanConfirm))
                UiDispatcher.Post(() => confirm.Sensitive = prompt.CanConfirm);
        };
        confirm.Sensitive = prompt.CanConfirm;
        dialog.OnCloseRequest += (_, _) =>
        {
            answer.TrySetResult(false);
            return false;
        };
        dialog.SetChild(body);
        dialog.Present();
        entry.GrabFocus();
        return answer.Task;
    }

    // A dialog over the owner's window when there is one; Escape closes it like Cancel.
    private static Window Dialog(Window? owner, string title)
    {
        if (owner is not null)
            return ViewsDialog.Window(owner, title, 400);
        var dialog = Window.New();
        dialog.SetModal(true);
        dialog.SetTitle(title);
        dialog.SetDefaultSize(400, -1);
        return dialog;
    }
}
