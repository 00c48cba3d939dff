using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Privabex.App.Services;

/// <summary>
/// User-facing text and the rules behind the Kanban column controls and the
/// rename/add/delete column flows.
///
/// Column identity is the literal string stored on a task: the three stock keys are
/// fixed, and user-defined columns use their name as the key.
/// </summary>
public static class KanbanColumns
{
    public const string TodoKey = "todo";
    public const string InProgressKey = "inProgress";
    public const string DoneKey = "done";

    public const int MaxNameLength = 40;

    public const string DoneLockedHint = "Completed tasks always land here.";

    // Inline errors for the column-name dialog.
    public const string DoneReservedError = "\u201cDone\u201d is reserved for completed tasks.";
    public const string DuplicateNameError = "A column with that name already exists.";
    public const string TooLongError = "Column names can be up to 40 characters.";

    public const string Rename = "Rename";
    public const string MoveLeft = "Move Left";
    public const string MoveRight = "Move Right";
    public const string MoveUp = "Move Up";
    public const string MoveDown = "Move Down";
    public const string DeleteColumn = "Delete Column";
    public const string AddColumn = "Add Column";

    public const string NewColumnTitle = "New Column";
    public const string NewColumnMessage = "Enter a name for the new column.";
    public const string ColumnNamePlaceholder = "Column name";
    public const string Add = "Add";
    public const string Cancel = "Cancel";

    public const string AddTask = "+ Add Task";
    public const string AddTaskPlaceholder = "Task title";
    public const string ShowLess = "Show less";

    /// <summary>How many cards the Done column shows while collapsed.</summary>
    public const int DoneCollapsedCount = 5;

    /// <summary>
    /// The collapsed-Done footer label, with the total count.
    /// </summary>
    public static string ShowAll(int total) => $"Show all ({total})";

    public static string MoveTasksFirst(int openCards) => $"Move tasks first ({openCards})";

    /// <summary>The stock columns, in order.</summary>
    public static readonly IReadOnlyList<string> Defaults = new[] { TodoKey, InProgressKey, DoneKey };

    /// <summary>
    /// The column header title in full caps; other labels stay sentence case.
    /// InvariantCulture, so the result does not depend on the user's locale.
    /// </summary>
    public static string HeaderTitle(string key) => DisplayTitle(key).ToUpper(CultureInfo.InvariantCulture);

    /// <summary>
    /// Column key to sentence-case title ("To Do", "In Progress") for UI labels.
    /// Keys with spaces are user-defined and already display-capable, so they pass
    /// through unchanged. camelCase keys like "inProgress" split at capitals.
    /// </summary>
    public static string DisplayTitle(string key) => key switch
    {
        TodoKey => "To Do",
        InProgressKey => "In Progress",
        DoneKey => "Done",
        _ => string.IsNullOrEmpty(key) || key.Contains(' ')
            ? key ?? ""
            : SentenceCase(key),
    };

    private static string SentenceCase(string key)
    {
        // The extra 4 leaves room for a few inserted spaces without growing the builder.
        var sb = new StringBuilder(key.Length + 4);
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            // Underscores become word breaks, so "in_progress" reads "In Progress" and collides
            // with "inProgress" in the duplicate checks.
            if (c == '_')
            {
                sb.Append(' ');
                continue;
            }

            // A space goes in only at a lower-to-upper boundary, so "inProgress" splits but a run
            // of capitals like "ABC" stays one word.
            if (i > 0 && char.IsUpper(c) && char.IsLower(key[i - 1]))
                sb.Append(' ');
            sb.Append(c);
        }

        // RemoveEmptyEntries drops the empty pieces left by doubled or leading underscores, so
        // words[i][0] below always has a character to read.
        var words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
            words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
        return string.Join(' ', words);
    }

    /// <summary>Single-line, trimmed, 40-character cap used for display and comparison.</summary>
    public static string NormalizeName(string? name)
    {
        // Whitespace is collapsed before the cap, so "a\n\n b" counts as "a b" (3 characters). The
        // TrimEnd after the cut drops a space left at position 40.
        var collapsed = Regex.Replace(name ?? "", @"\s+", " ").Trim();
        return collapsed.Length <= MaxNameLength
            ? collapsed
            : collapsed[..MaxNameLength].TrimEnd();
    }

    /// <summary>
    /// Validation against the rest of the board: "Done" is reserved, names must be
    /// unique case-insensitively, and non-empty. <paramref name="otherKeys"/> should
    /// exclude the column being renamed so it does not collide with itself.
    /// </summary>
    public static string? NameError(string normalizedName, IEnumerable<string> otherKeys)
    {
        // A blank name returns the prompt text itself rather than a separate error string.
        if (normalizedName.Length == 0)
            return NewColumnMessage;

        // Compares against the title "Done", not the key "done". Any casing of "done" is refused.
        if (string.Equals(normalizedName, DisplayTitle(DoneKey), StringComparison.OrdinalIgnoreCase))
            return DoneReservedError;

        if (otherKeys.Any(k => string.Equals(DisplayTitle(k), normalizedName, StringComparison.OrdinalIgnoreCase)))
            return DuplicateNameError;

        return null;
    }

    /// <summary>
    /// The key a custom column gets when created with the given name: the name with
    /// whitespace collapsed and trimmed.
    /// </summary>
    public static string KeyForNewColumn(string? name)
        => Regex.Replace(name ?? "", @"\s+", " ").Trim();

    /// <summary>What is wrong with a name the user just typed, or <see cref="NameCheck.Ok"/>.</summary>
    public enum NameCheck { Ok, Blank, Reserved, Duplicate, TooLong }

    /// <summary>
    /// Checked against the workspace's existing column keys.
    /// <paramref name="renamingKey"/> is the column being renamed, exempt from its own check.
    /// </summary>
    public static NameCheck ValidateName(string? name, IEnumerable<string> existingKeys,
        string? renamingKey = null)
    {
        // Unlike NormalizeName, this does not cap the length, so an over-long name reaches the
        // TooLong check instead of being silently cut to 40.
        var key = KeyForNewColumn(name);
        if (key.Length == 0)
            return NameCheck.Blank;
        if (key.Length > MaxNameLength)
            return NameCheck.TooLong;
        if (string.Equals(key, DisplayTitle(DoneKey), StringComparison.OrdinalIgnoreCase))
            return NameCheck.Reserved;

        foreach (var existing in existingKeys)
        {
            // The exemption uses an ordinal key match, so renaming a column to a different casing
            // of its own title does not count as a duplicate.
            if (renamingKey != null && string.Equals(existing, renamingKey))
                continue;
            // Compare the TITLES, not the raw keys: "todo" and "To Do" are the same column,
            // and two keys that read identically are not two column names the user can tell
            // apart. "inProgress" and "in_progress" already collide for the same reason.
            if (string.Equals(DisplayTitle(existing), key, StringComparison.OrdinalIgnoreCase))
                return NameCheck.Duplicate;
        }

        return NameCheck.Ok;
    }

    /// <summary>The inline error for a <see cref="NameCheck"/>, or null when it is fine.</summary>
    public static string? Message(NameCheck check) => check switch
    {
        NameCheck.Reserved => DoneReservedError,
        NameCheck.Duplicate => DuplicateNameError,
        NameCheck.TooLong => TooLongError,
        _ => null,
    };

    /// <summary>
    /// The workspace's columns, in the order they are STORED, without empty or repeated
    /// keys; the stock three when none are stored.
    /// </summary>
    public static List<string> BoardColumns(IEnumerable<string>? stored)
    {
        // Distinct keeps the first occurrence, so the stored order survives. Only exact duplicates
        // are removed; keys that share a title are kept.
        var columns = (stored ?? Array.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
        // An empty or all-blank store gives a fresh copy of Defaults, so callers can insert into
        // it without touching the shared list.
        return columns.Count > 0 ? columns : [.. Defaults];
    }

    /// <summary>
    /// Where a new column is inserted into the STORED order: just before Done when Done is
    /// the last one, otherwise at the end.
    /// </summary>
    public static int InsertIndex(IReadOnlyList<string> columns)
        => columns.Count > 0 && columns[^1] == DoneKey ? columns.Count - 1 : columns.Count;

    public static List<string> WithNewColumn(IEnumerable<string>? stored, string key)
    {
        var columns = BoardColumns(stored);
        columns.Insert(InsertIndex(columns), key);
        return columns;
    }

    /// <summary>
    /// The first working column, never Done unless nothing else exists, so every
    /// refusal has a home.
    /// </summary>
    public static string FirstWorkingColumn(IReadOnlyList<string> columns)
        => columns.FirstOrDefault(c => c != DoneKey) ?? (columns.Count > 0 ? columns[0] : TodoKey);

    /// <summary>
    /// A rename rewrites the column key, so the tasks standing under it must follow -
    /// otherwise they vanish from the board.
    /// </summary>
    public static (List<string> Columns, List<string> MovedTaskIds) RenamePlan(
        IReadOnlyList<string> columns, string oldKey, string newKey,
        IEnumerable<(string TaskId, string? Column)> tasks)
        => (columns.Select(c => c == oldKey ? newKey : c).ToList(),
            tasks.Where(t => string.Equals(t.Column, oldKey, StringComparison.Ordinal))
                .Select(t => t.TaskId).ToList());

    /// <summary>
    /// Plans deleting a column. Done and columns off the board are refused as hidden, and so
    /// is the last working column. A column with open tasks is refused with their count.
    /// Otherwise the column goes, and done tasks stored under it are refiled to the first
    /// remaining working column.
    /// </summary>
    public static DeletePlan PlanDelete(IReadOnlyList<string> columns, string key,
        IEnumerable<(string TaskId, string? Column, bool IsDone)> tasks)
    {
        // A column off this board was never on screen, so there is nothing to move
        // and nothing to delete.
        if (key == DoneKey || !columns.Contains(key))
            return DeletePlan.Refused(0, hidden: true);
        // Refuses when at most one non-Done column exists, so the board always keeps a working
        // column to refile into.
        if (columns.Where(c => c != DoneKey).Count() <= 1)
            return DeletePlan.Refused(0, hidden: true);

        var list = tasks.ToList();
        var first = FirstWorkingColumn(columns);

        // Shown-column membership, not exact match: ShownColumn folds a stored key this board
        // does not have into the first working column, so such a task counts toward that column.
        int open = list.Count(t => !t.IsDone && ShownColumn(t.Column, columns, first) == key);
        // The plan refuses while open tasks remain; they are never moved automatically. Only done
        // tasks get refiled.
        if (open > 0)
            return DeletePlan.Refused(open, hidden: false);

        var remaining = columns.Where(c => c != key).ToList();
        // The refile target is chosen after removal, so it can never be the deleted column.
        var refileTo = FirstWorkingColumn(remaining);
        return new DeletePlan(true, false, 0, remaining,
            list.Where(t => t.IsDone && string.Equals(t.Column, key, StringComparison.Ordinal))
                .Select(t => t.TaskId).ToList(), refileTo);
    }

    /// <summary>
    /// The column a task with this stored key shows under: the key itself when it is a
    /// working column of this board, otherwise the first working column.
    /// </summary>
    internal static string ShownColumn(string? stored, IReadOnlyList<string> columns, string firstWorking)
        => string.IsNullOrEmpty(stored) || stored == DoneKey || !columns.Contains(stored)
            ? firstWorking
            : stored;

    /// <summary>
    /// Moves a column one place left or right in the STORED order, touching nothing
    /// else. The caller persists the result; this does not.
    /// </summary>
    public static List<string> Moved(IReadOnlyList<string> columns, string key, int delta)
    {
        var list = columns.ToList();
        int from = list.IndexOf(key);
        // Math.Sign limits any delta to one step, so a delta of 5 still moves only one place and a
        // delta of 0 swaps the column with itself.
        int to = from + Math.Sign(delta);
        if (from < 0 || to < 0 || to >= list.Count)
            return list;

        (list[from], list[to]) = (list[to], list[from]);
        return list;
    }

    /// <summary>Whether the move control should be live for this column and delta.</summary>
    public static bool CanMove(IReadOnlyList<string> columns, string key, int delta)
    {
        int from = -1;
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i] == key)
            {
                from = i;
                break;
            }
        }

        // Same bounds rule as Moved, so the control is live exactly when Moved would change the
        // list. A delta of 0 reports true even though nothing would change.
        int to = from + Math.Sign(delta);
        return from >= 0 && to >= 0 && to < columns.Count;
    }
}

/// <param name="OpenCards">How many open tasks stand under a refused column - the count
/// the button's "Move tasks first (n)" rule reads.</param>
public sealed record DeletePlan(bool Allowed, bool Hidden, int OpenCards,
    IReadOnlyList<string> Columns, IReadOnlyList<string> TaskIdsToRefile, string? RefileTo)
{
    /// <summary>The refusals carry no new columns or refile list - those mean "delete".</summary>
    public static DeletePlan Refused(int openCards, bool hidden)
        => new(false, hidden, openCards, Array.Empty<string>(), Array.Empty<string>(), null);
}
