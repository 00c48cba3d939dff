/*
 * Eleven shortcut identifiers numbered zero to ten; inserting one shifts every later value.
 */
namespace Privabex.App.Utilities;

#region types

public enum ShortcutId
{
    NewTask,
    Search,
    GoToSection,
    Settings,
    SaveDueDate,
    Close,
    MoveSelection,
    OpenSelected,
    ToggleSelectedComplete,
    DeleteSelected,
    ShowShortcuts,
}
#endregion
