using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>Turns a shared template entry into a template the picker can show.</summary>
public static class SharedTemplateView
{
    /// <summary>The icon a template gets when none is named.</summary>
    public const string DefaultIcon = "list.clipboard";

    /// <summary>Reads the owner-authored definition out of a shared template entry. The entry's id
    /// is stamped back as the template's SharedTemplateId.</summary>
    public static Template ToTemplate(SharedTemplateEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A missing meta is read as an empty definition, giving an empty name and the default
        // icon.
        var meta = entry.Meta ?? new SharedTemplateMeta();

        // Items are sorted by SortOrder; ties fall back to where the array had them.
        // A null element has no definition to carry, so it is dropped.
        var items = meta.Items
            .Where(i => i is not null)
            .Select((item, index) => (item, index))
            .OrderBy(x => x.item.SortOrder)
            .ThenBy(x => x.index)
            .Select(x => x.item)
            .ToList();

        return new Template
        {
            Id = entry.Id,
            Name = meta.Name ?? "",
            Icon = string.IsNullOrWhiteSpace(meta.Icon) ? DefaultIcon : meta.Icon!,
            Items = items,
            SharedTemplateId = entry.Id,
            OwnerId = meta.OwnerId,
            OwnerName = meta.OwnerName,
        };
    }

    /// <summary>What the picker names a template someone else shared with you.</summary>
    public static string SharedBy(string? ownerName)
        => "Shared by " + (string.IsNullOrWhiteSpace(ownerName) ? "Someone" : ownerName!.Trim());
}
