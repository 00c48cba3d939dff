using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Privabex.App.Services;
using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.ViewModels;

/// <summary>The New Project sheet.</summary>
///
/// <remarks>
/// There is no Share toggle or Invite Link here; sharing comes afterwards, in its own step, against
/// the project that now exists.
///
/// A group screen passes its own group id, which preselects that group when it exists.
///
/// Create writes the project once; a second Create updates the same record with whatever changed.
/// </remarks>
public sealed class NewProjectSheetModel : ViewModelBase
{
    public const string Title = "New Project";
    public const string NameLabel = "Name";
    public const string NamePlaceholder = "Project name";
    public const string IconLabel = "Icon";
    public const string SuggestedLabel = "Suggested";
    public const string GroupLabel = "Group";
    public const string ColorLabel = "Color";
    public const string NoColorLabel = "No Color";
    public const string CustomColorLabel = "Custom";
    public const string CustomColorPlaceholder = "#RRGGBB";
    public const string CreateLabel = "Create Project";
    public const string CancelLabel = "Cancel";

    public const string DefaultIcon = "folder.fill";

    /// <summary>Raised once Create has written the new project.</summary>
    public event Action<Project>? Created;

    private readonly PrivabexDataService _data;
    private readonly ProjectService _projects;
    private string? _color;
    private string? _groupId;
    private string _name = "", _icon = DefaultIcon, _customColorText = "";
    private readonly SuggestedIconRow _suggested = new SuggestedIconRow();

    public NewProjectSheetModel(PrivabexDataService data, ProjectService projects, string? groupId = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        // Choices start with "Projects" carrying a null id, which means no group.
        Groups = ProjectArrangement.OrderedGroups(_data.ProjectGroups);
        GroupChoices = new[] { ("Projects", (string?)null) }
            .Concat(Groups.Select(g => (g.Name, (string?)g.Id))).ToList();
        // A group id that matches no existing group is dropped, so the sheet opens under no group.
        _groupId = Groups.Any(g => g.Id == groupId) ? groupId : null;
        Colors = ColorChoices();
        Icons = IconChoices();
        SyncSelection();
    }

    /// <summary>No Color, then every named colour (the Project Settings sheet offers the same).</summary>
    internal static ObservableCollection<ColorSwatchViewModel> ColorChoices() =>
        new(new[] { new ColorSwatchViewModel(null, null) }
            .Concat(ProjectAppearance.Colors.Select(c => new ColorSwatchViewModel(c.Name, c.Hex))));

    internal static ObservableCollection<IconChoiceViewModel> IconChoices() =>
        new(ProjectAppearance.Icons.Select(s => new IconChoiceViewModel(s)));

    public string Name
    {
        get => _name;
        set
        {
            // LimitName gets the previous name as well as the new one, so an over-long value can
            // be turned into the previous name or a trimmed one.
            if (!SetField(ref _name, ProjectLimits.LimitName(value, _name))) return;
            OnPropertyChanged(nameof(CanCreate));
            RefreshSuggested();
        }
    }
    public bool CanCreate => !string.IsNullOrWhiteSpace(_name);

    public string Icon
    {
        get => _icon;
        set
        {
            // An icon that cannot be resolved becomes the default folder icon rather than null.
            var symbol = ProjectAppearance.ResolveSymbol(value) ?? DefaultIcon;
            if (SetField(ref _icon, symbol)) SyncSelection();
        }
    }

    /// <summary>The emoji for the chosen icon, shown in the preview.</summary>
    public string IconEmoji => ProjectAppearance.EmojiForIcon(_icon);

    public ObservableCollection<IconChoiceViewModel> Icons { get; }
    public ObservableCollection<IconChoiceViewModel> Suggested => _suggested.Items;
    public bool HasSuggested => _suggested.HasAny;

    public IReadOnlyList<ProjectGroup> Groups { get; }

    /// <summary>The group picker is shown only when there are groups to choose from.</summary>
    public bool ShowsGroup => Groups.Count > 0;
    public IReadOnlyList<(string Name, string? Id)> GroupChoices { get; }
    public string? GroupId
    {
        get => _groupId;
        // Only ids of existing groups are accepted; anything else, including an unknown id, clears
        // the group.
        set => SetField(ref _groupId, Groups.Any(g => g.Id == value) ? value : null);
    }

    public ObservableCollection<ColorSwatchViewModel> Colors { get; }

    /// <summary>The stored value: a named colour in lower case, a normalized custom hex, or null
    /// for No Color.</summary>
    public string? Color
    {
        get => _color;
        set
        {
            if (!SetField(ref _color, NormalizeColor(value))) return;
            OnPropertyChanged(nameof(ColorHex));
            OnPropertyChanged(nameof(IsCustomColor));
            SyncSelection();
        }
    }
    public string? ColorHex => ProjectAppearance.HexForColor(_color);

    internal static string? NormalizeColor(string? value) =>
        // Blank means No Color. Named colours are stored trimmed and lower case; anything else
        // goes through the custom normaliser, which may give null.
        string.IsNullOrWhiteSpace(value) ? null
            : ProjectAppearance.IsNamedColor(value) ? value.Trim().ToLowerInvariant()
            : ProjectAppearance.NormalizeCustomColor(value);
    /// <summary>
    /// Named colours never start with '#', so this tells a custom hex from a named colour.
    /// </summary>
    public bool IsCustomColor => _color is not null && _color.StartsWith('#');

    /// <summary>Whatever the user has typed into the row after Custom. Typing a valid hex
    /// chooses it, without another button.</summary>
    public string CustomColorText
    {
        get => _customColorText;
        set
        {
            var text = value ?? "";
            if (!SetField(ref _customColorText, text)) return;
            OnPropertyChanged(nameof(CustomColorHex));
            // Text that is not yet a full hex leaves the chosen colour as it was.
            if (CustomColorField.HexOf(_customColorText) is { } committed) Color = committed;
        }
    }
    public string? CustomColorHex => CustomColorField.HexOf(_customColorText);

    /// <summary>Written by <see cref="CreateAsync"/>, null until then.</summary>
    public Project? Written { get; private set; }

    public async Task<Project?> CreateAsync()
    {
        if (!CanCreate) return null;
        var groupIds = Groups.Select(g => g.Id).ToList();
        // The new sort order is the end of the chosen group's list, skipping the project Create
        // already wrote so it does not count itself.
        var end = ProjectArrangement.EndOf(ProjectListVisibility.Listable(_data.Projects)
            .Where(p => Written == null || !string.Equals(p.Id, Written.Id, StringComparison.Ordinal))
            .Where(p => ProjectArrangement.ListedGroupId(p, groupIds) == _groupId)
            .Select(p => p.SortOrder));
        // A second Create writes the record Create already made, it does not write a second project.
        if (Written is { } existing)
        {
            var changed = new Dictionary<string, object?>(StringComparer.Ordinal);
            var name = _name.Trim();
            var icon = _icon;
            var color = _color;
            var groupId = _groupId;
            // The change set is built first; the kept record takes the new values only once the
            // write has succeeded.
            if (!string.Equals(existing.Name, name, StringComparison.Ordinal)) changed["name"] = name;
            if (!string.Equals(existing.Icon, icon, StringComparison.Ordinal)) changed["icon"] = icon;
            if (!string.Equals(existing.Color, color, StringComparison.Ordinal)) changed["color"] = color;
            var groupChanged = !string.Equals(existing.GroupId, groupId, StringComparison.Ordinal);
            if (groupChanged)
            {
                changed["groupId"] = groupId;
                changed["sortOrder"] = end;
            }
            // Nothing changed: no write, and UpdatedAt keeps its old value.
            if (changed.Count == 0) return existing;
            var updatedAt = DateTimeOffset.UtcNow;
            changed["updatedAt"] = updatedAt;
            // Only the fields that really changed are written.
            await _data.MutateAsync(new[] { ProjectService.Merge("projects", existing.Id, changed) })
                .ConfigureAwait(true);
            existing.Name = name;
            existing.Icon = icon;
            existing.Color = color;
            if (groupChanged)
            {
                existing.GroupId = groupId;
                existing.SortOrder = end;
            }
            existing.UpdatedAt = updatedAt;
            return existing;
        }
        var project = new Project
        {
            Id = Guid.NewGuid().ToString(), Name = _name.Trim(), Icon = _icon, Color = _color, GroupId = _groupId,
            SortOrder = end, DefaultView = ProjectViewMode.List, KanbanColumns = KanbanColumns.Defaults.ToList(),
            HideFromToday = false, HideFromInbox = false,
        };
        await _projects.CreateAsync(project).ConfigureAwait(true);
        // Written is set only after the create call returned, so a failed create leaves the next
        // Create making a new project.
        Written = project;
        // Created fires only for the first write, never for a later update.
        Created?.Invoke(project);
        return project;
    }

    private void RefreshSuggested()
    {
        _suggested.Refresh(_name, _icon);
        OnPropertyChanged(nameof(HasSuggested));
    }

    private void SyncSelection()
    {
        MarkSelection(Icons, _suggested, Colors, _icon, _color);
        OnPropertyChanged(nameof(IconEmoji));
    }

    /// <summary>Marks the chosen icon and colour among the choices.</summary>
    internal static void MarkSelection(IEnumerable<IconChoiceViewModel> icons, SuggestedIconRow suggested,
        IEnumerable<ColorSwatchViewModel> colors, string chosenIcon, string? chosenColor)
    {
        foreach (var icon in icons) icon.IsSelected = string.Equals(icon.Symbol, chosenIcon, StringComparison.Ordinal);
        suggested.Mark(chosenIcon);
        foreach (var color in colors)
            color.IsSelected = string.Equals(color.Name, chosenColor, StringComparison.OrdinalIgnoreCase)
                               || (color.IsNone && chosenColor == null);
    }
}
