namespace Privabex.App.Services;

#region types

public static class EditorCopy
{
    #region wording
    // "Discard" is what is offered; "Keep Editing" returns to the open editor.
    public const string DiscardTitle = "Discard changes?";
    /// <summary>
    /// The three unsaved lines differ only in the item named; each editor shows the one matching
    /// what it edits, under DiscardTitle.
    /// </summary>
    public const string UnsavedTask = "You have unsaved changes to this task.";
    public const string UnsavedNote = "You have unsaved changes to this note.";
    public const string UnsavedTemplate = "You have unsaved changes to this template.";
    public const string Discard = "Discard";
    public const string KeepEditing = "Keep Editing";
    #endregion
}
#endregion
