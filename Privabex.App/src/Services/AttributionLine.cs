using System.Collections.Generic;
using System.Linq;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Picks the name shown for a person, never exposing a full email address.
/// </summary>
public static class ActorNameRule
{
    public static string? For(string? displayName, string? email) =>
        Usable(displayName) ?? LocalPart(email);

    public static string? WithoutAddress(string? name) =>
        name is not null && name.Contains('@') ? LocalPart(name) : name;

    private static string? Usable(string? displayName)
    {
        var trimmed = displayName?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // "Unknown" in any case counts as no name, so the email fallback can apply.
        return string.Equals(trimmed, "Unknown", System.StringComparison.OrdinalIgnoreCase)
            ? null
            : WithoutAddress(trimmed);
    }

    private static string? LocalPart(string? email)
    {
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        var at  = trimmed.IndexOf('@');
        // With no '@' the whole trimmed text is kept; "@x.io" leaves an empty part and so returns
        // null.
        var raw = at < 0 ? trimmed : trimmed[..at];
        var part = raw.Trim();
        return part.Length > 0 ? part : null;
    }
}

/// <summary>
/// The byline a shared row carries about its creator, worded as attribution rather than as
/// an assignment.
/// </summary>
public static class AddedBy
{
    public const string You = "Added by you";

    /// <summary>"Added by &lt;name&gt;" — the byline every attributed row shows.</summary>
    public static string Named(string name) => "Added by " + name;

    /// <summary>
    /// The creator's name: the name stored on the task when usable, else the roster's entry
    /// for the creator. Null when neither is known.
    /// </summary>
    public static string? NameOf(TLTask task, IEnumerable<SharedProjectMember>? members) =>
        NameOf(task.CreatedByName, task.CreatedBy, members);

    /// <summary>
    /// The creator's name from a stored name, falling back to the roster.
    /// </summary>
    private static string? NameOf(
        string? storedName,
        string? createdBy,
        IEnumerable<SharedProjectMember>? members)
    {
        // Passing no email means a stored name that is blank or "Unknown" falls through to the
        // roster rather than to an address.
        if (ActorNameRule.For(storedName, null) is { } name) return name;

        // Ordinal match on user id; the first roster entry with that id wins, and a null roster
        // gives null.
        var member = members?.FirstOrDefault(m =>
            string.Equals(m.UserId, createdBy, System.StringComparison.Ordinal));
        return member is null ? null : ActorNameRule.For(member.DisplayName, member.Email);
    }


    /// <summary>
    /// What shows as the head of a shared row's details: who added it. <see cref="You"/> when
    /// the caller did; null when the row is not shared, its creator is unknown, or its name is
    /// not on hand.
    /// </summary>
    public static string? EditorLine(
        TLTask task,
        bool inSharedTree,
        System.Func<string, bool> isViewer,
        IEnumerable<SharedProjectMember>? members)
    {
        return EditorLine(task.CreatedBy, task.CreatedByName, inSharedTree, isViewer, members);
    }

    private static string? EditorLine(
        string? createdBy,
        string? storedName,
        bool inSharedTree,
        System.Func<string, bool> isViewer,
        IEnumerable<SharedProjectMember>? members)
    {
        // Unshared rows and rows with no recorded creator carry no byline.
        if (!inSharedTree || string.IsNullOrEmpty(createdBy)) return null;
        // The viewer check runs before any name lookup, so the caller's own rows read "Added by
        // you" even without a stored name.
        if (isViewer(createdBy)) return You;

        // The stored name beats the roster; the roster covers rows written without one.
        if (NameOf(storedName, createdBy, members) is not { } name) return null;
        return Named(name);
    }

    /// <summary>
    /// The byline at the top of a shared list row: attribution, not an assignee slot. Null for
    /// the caller's own rows.
    /// </summary>
    public static string? RowLine(
        TLTask task,
        bool inSharedTree,
        System.Func<string, bool> isViewer,
        IEnumerable<SharedProjectMember>? members)
    {
        // The list row drops the caller's own byline; only others' attribution is shown there.
        return EditorLine(task, inSharedTree, isViewer, members) is { } line && line != You ? line : null;
    }

    /// <summary>
    /// Resolver-backed form: whether the row lives in a shared project, and the project's
    /// roster. Call this and bind — it's the single source of truth for the editor line.
    /// </summary>
    public static string? EditorLine(PrivabexDataService data, TLTask task)
    {
        // The shared-project id both decides whether a byline applies and selects the roster to
        // look names up in.
        var tree = TreeOf(data, task);
        return EditorLine(task, tree != null, data.IsCallerUid, MembersOf(data, tree));
    }

    /// <summary>
    /// Resolver-backed form of <see cref="RowLine(TLTask,bool,System.Func{string,bool},System.Collections.Generic.IEnumerable{SharedProjectMember}?)"/>.
    /// Call this and bind — it's the single source of truth for the row byline.
    /// </summary>
    public static string? RowLine(PrivabexDataService data, TLTask task)
    {
        var tree = TreeOf(data, task);
        return RowLine(task, tree != null, data.IsCallerUid, MembersOf(data, tree));
    }

    /// <summary>
    /// The note's creator line — the same rule as for tasks, resolved from the roster alone.
    /// </summary>
    public static string? EditorLine(
        TLNote note,
        bool inSharedTree,
        System.Func<string, bool> isViewer,
        IEnumerable<SharedProjectMember>? members)
    {
        // Notes pass no stored name, so their creator is named only through the roster.
        return EditorLine(note.CreatedBy, null, inSharedTree, isViewer, members);
    }

    public static string? RowLine(
        TLNote note,
        bool inSharedTree,
        System.Func<string, bool> isViewer,
        IEnumerable<SharedProjectMember>? members)
    {
        return EditorLine(note, inSharedTree, isViewer, members) is { } line && line != You ? line : null;
    }

    /// <summary>Resolver-backed note form, symmetric with the task form.</summary>
    public static string? EditorLine(PrivabexDataService data, TLNote note)
    {
        var tree = TreeOf(data, note);
        return EditorLine(note, tree != null, data.IsCallerUid, MembersOf(data, tree));
    }

    public static string? RowLine(PrivabexDataService data, TLNote note)
    {
        var tree = TreeOf(data, note);
        return RowLine(note, tree != null, data.IsCallerUid, MembersOf(data, tree));
    }

    /// <summary>
    /// The shared project the note hangs off — directly or through its project.
    /// </summary>
    private static string? TreeOf(PrivabexDataService data, TLNote note)
        => data.SharedProjectIdForNote(note.Id) ?? data.SharedProjectIdForProject(note.ProjectId);

    /// <summary>
    /// The task's located position takes precedence; its project's share is the fallback when the
    /// task is not found.
    /// </summary>
    private static string? TreeOf(PrivabexDataService data, TLTask task)
        => data.LocateTask(task.Id)?.SharedProjectId ?? data.SharedProjectIdForProject(task.ProjectId);

    /// <summary>
    /// Null when the row is not shared or its project is not in the loaded list; callers then get
    /// no roster name.
    /// </summary>
    private static IEnumerable<SharedProjectMember>? MembersOf(PrivabexDataService data, string? tree) =>
        tree == null
            ? null
            : data.SharedProjects.FirstOrDefault(s =>
                string.Equals(s.Id, tree, System.StringComparison.Ordinal))?.Members;
}
