/*
 * Ten kinds; task completion, deletion and moves each have singular and plural forms.
 */
namespace Privabex.App.Services;

#region types

public enum UndoKind
{
    TaskCompleted,
    TasksCompleted,
    TaskDeleted,
    TasksDeleted,
    TaskMoved,
    TasksMoved,
    RepeatRemoved,
    ProjectDeleted,
    TemplateDeleted,
    NoteDeleted,
}
#endregion
