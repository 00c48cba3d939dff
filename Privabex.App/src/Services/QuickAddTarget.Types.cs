namespace Privabex.App.Services;

using System.Collections.Generic;
using Privabex.Sync.Models;

#region types

/// <summary>
/// Where a quick add goes: the default project, a named project, a project to create,
/// or nowhere because it is refused.
/// </summary>
public enum QuickAddTargetKind
{
    /// <summary>
    /// Default is the zero value, so an unset target sends the quick add to the default project.
    /// </summary>
    Default,
    Project,
    Create,
    Refuse,
}

/// <summary>
/// Lets row handling reach the list's rows, selection, shown order and reordering without knowing
/// the page type.
/// </summary>
public interface ITaskRowHost
{
    TaskRowController Rows { get; }
    TaskSelection Selection { get; }
    IReadOnlyList<string> DisplayOrder { get; }
    bool CanReorder { get; }
    /// <summary>
    /// DropAt takes a task id and a target index; CanReorder tells whether reordering is offered at
    /// all.
    /// </summary>
    void MoveStep(TLTask task, int delta);
    void DropAt(string movedId, int targetIndex);
}
#endregion
