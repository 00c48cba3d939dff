using System.Text.Json;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>What the owner's name, icon, colour, default view and Kanban columns mean once they are
/// carried by the shared project record rather than a private project.</summary>
public static class SharedSettings
{
    /// <summary>The meta keys, which are the field names on Project.</summary>
    public const string Name = "name";
    public const string Icon = "icon";
    public const string Color = "color";
    public const string DefaultView = "defaultView";
    public const string KanbanColumns = "kanbanColumns";

    /// <summary>Every field a shared project record may carry.</summary>
    public static readonly IReadOnlyList<string> SharedFields =
        [Name, Icon, Color, DefaultView, KanbanColumns];

    /// <summary>Overlays the shared name, icon, colour, default view and Kanban columns onto the
    /// project and returns it. A field with no meta - or a shape we do not recognise - leaves what
    /// it is.</summary>
    public static Project Resolve(Project reference, IReadOnlyDictionary<string, JsonElement>? meta)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // With no meta the project comes back untouched, so every local value stands.
        if (meta is null || meta.Count == 0) return reference;

        // A blank or whitespace name is ignored rather than wiping the local name.
        if (meta.TryGetValue(Name, out var name) && name.ValueKind == JsonValueKind.String
            && name.GetString() is { } n && !string.IsNullOrWhiteSpace(n))
            reference.Name = n;

        if (meta.TryGetValue(Icon, out var icon) && icon.ValueKind == JsonValueKind.String
            && icon.GetString() is { } i && !string.IsNullOrWhiteSpace(i))
            reference.Icon = i;

        if (meta.TryGetValue(Color, out var color))
        {
            // Null is a real value the owner can share - the project really is uncoloured - and
            // has to clear the local one rather than read as "no setting from the owner".
            if (color.ValueKind == JsonValueKind.Null) reference.Color = null;
            else if (color.ValueKind == JsonValueKind.String) reference.Color = color.GetString();
        }

        // default view - only list / kanban are values of ProjectViewMode, anything else is not
        // ours to carry into it.
        if (meta.TryGetValue(DefaultView, out var view) && view.ValueKind == JsonValueKind.String)
        {
            // Any other string, including a different case such as "Kanban", leaves the current
            // view.
            switch (view.GetString())
            {
                case "kanban": reference.DefaultView = ProjectViewMode.Kanban; break;
                case "list":   reference.DefaultView = ProjectViewMode.List;   break;
            }
        }

        // Kanban columns - order matters and is carried whole.
        // An empty list is not a column set the app can use and leaves what it has.
        if (meta.TryGetValue(KanbanColumns, out var cols) && cols.ValueKind == JsonValueKind.Array)
        {
            // Blank or non-string entries are dropped but the rest keep their order, so ["A", "",
            // 3, "B"] becomes ["A", "B"].
            var kept = cols.EnumerateArray()
                .Where(c => c.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(c.GetString()))
                .Select(c => c.GetString()!)
                .ToList();
            if (kept.Count > 0) reference.KanbanColumns = kept;
        }

        return reference;
    }

    /// <summary>The shared fields of a project, keyed by the meta keys a shared record carries.</summary>
    public static Dictionary<string, object?> Fields(Project project)
        => new(StringComparer.Ordinal)
        {
            [Name] = project.Name,
            [Icon] = project.Icon,
            [Color] = project.Color,
            [DefaultView] = project.DefaultView == ProjectViewMode.Kanban ? "kanban" : "list",
            [KanbanColumns] = project.KanbanColumns.ToList(),
        };

    /// <summary>The fields whose value in one snapshot differs from the other's, with the value
    /// from the second.</summary>
    public static Dictionary<string, object?> Changed(
        IReadOnlyDictionary<string, object?> before, IReadOnlyDictionary<string, object?> after)
    {
        var changed = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var field in SharedFields)
        {
            // A field missing from a snapshot reads as null, so a field present only in after with
            // a non-null value counts as changed.
            before.TryGetValue(field, out var was);
            after.TryGetValue(field, out var now);
            // The value recorded is the one from after, which may be null.
            if (!SameValue(was, now)) changed[field] = now;
        }
        return changed;
    }

    // Column names are lists, and List<string> does not compare with Equals - that would report a
    // change on every save and send columns the owner never touched.
    private static bool SameValue(object? a, object? b)
        => a is IEnumerable<string> ca && b is IEnumerable<string> cb
            ? ca.SequenceEqual(cb, StringComparer.Ordinal)
            : Equals(a, b);
}
