/*
 * Seven write kinds numbered zero to six; Add is the default.
 */
namespace Privabex.App.Services;

#region types

public enum RefusedWrite
{
    Add,
    Edit,
    Delete,
    Complete,
    Uncomplete,
    NoteAdd,
    NoteEdit,
}
#endregion
