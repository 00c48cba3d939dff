/*
 * Shows a delete confirmation by passing a TaskDeletePrompt's title, message and confirm label to
 * ConfirmDialog.Show.
 */
using Gtk;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk.Views;

internal static class TaskDeleteConfirm
{
    public static void Show(Widget owner, TaskDeletePrompt prompt, System.Action onConfirm)
        => ConfirmDialog.Show(owner, prompt.Title, prompt.Message, prompt.ConfirmLabel, onConfirm);
}
