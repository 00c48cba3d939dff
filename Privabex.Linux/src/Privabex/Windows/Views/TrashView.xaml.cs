/*
 * Puts a confirmation prompt in front of the Trash view's two destructive commands. Each click
 * handler gets the view model from this control's DataContext and shows a destructive-styled
 * dialog owned by the containing window. The command runs only if the user confirms and the
 * command's CanExecute allows it.
 */
using System.Windows;
using System.Windows.Controls;
using Privabex.App.ViewModels;

namespace Privabex.Windows.Views;

/// <summary>
/// The Trash view. Logic lives in <see cref="TrashViewModel"/>; this code-behind only adds a
/// confirmation prompt in front of the destructive actions.
/// </summary>
public partial class TrashView : UserControl
{
    public TrashView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when the DataContext is not a TrashViewModel, for example before binding.
    /// </summary>
    private TrashViewModel? Vm => DataContext as TrashViewModel;

    /// <summary>
    /// Destructive, so confirm first.
    /// </summary>
    private void PermanentDelete_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext supplies the row's item. If there is no item or no
        // view model, the handler returns without prompting.
        if (sender is not FrameworkElement { DataContext: TrashItemViewModel item } || Vm is not { } vm)
        {
            return;
        }

        var confirmed = PrivabexDialog.Confirm(
            Window.GetWindow(this),
            $"Permanently delete “{item.Title}”?",
            "This can't be undone.",
            confirmLabel: "Delete",
            destructive: true);
        // Checking CanExecute stops Execute from running when the command would refuse this item.
        if (confirmed && vm.PermanentDeleteCommand.CanExecute(item))
        {
            vm.PermanentDeleteCommand.Execute(item);
        }
    }

    private void EmptyTrash_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }

        var confirmed = PrivabexDialog.Confirm(
            Window.GetWindow(this),
            "Empty the Trash?",
            "Permanently delete everything in the Trash? This can't be undone.",
            confirmLabel: "Empty Trash",
            destructive: true);
        // The empty-trash command takes no parameter, so null goes to both calls.
        if (confirmed && vm.EmptyTrashCommand.CanExecute(null))
        {
            vm.EmptyTrashCommand.Execute(null);
        }
    }
}
