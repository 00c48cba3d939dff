/*
 * Names thirty-four controls in one enum, numbered from zero in declared order.
 */
namespace Privabex.App.Services;

#region types

public enum SharedControl
{
    /// <summary>
    /// Values are implicit, so inserting a member shifts every later number.
    /// </summary>
    ProjectContent, QuickAdd, AddTask, NewNote, UseTemplate, Duplicate, Destination,
    Reschedule, Priority, MoveToProject, DeleteTask, EditShortcuts, InlineQuickEdit,
    DragReorder, KanbanDragWorking, ChecklistEdit, RemoveRepeat, DeleteNote, EditorSave,
    EditorDelete, EditorFields, NoteEditorFields, Checkbox, CompleteMenu, KanbanDragDone,
    ChecklistTick, SharedSettings,
    PermissionCheckboxes, AddUser, RemoveMember, MakeOwner, StopSharing, DeleteForEveryone,
    LeaveProject,
}
#endregion
