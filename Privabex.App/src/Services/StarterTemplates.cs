using System.Reflection;
using System.Text.Json;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// The built-in starter templates, shipped with the app as data (StarterTemplates.json). A
/// starter is never edited itself: using one makes a plain copy of its own.
/// </summary>
public static class StarterTemplates
{
    /// <summary>Every starter id carries this prefix; a copy never does.</summary>
    public const string IdPrefix = "starter-";

    private static readonly Lazy<IReadOnlyList<Template>> _catalog = new(Load);

    /// <summary>The whole catalogue, in its shipped order.</summary>
    public static IReadOnlyList<Template> All => _catalog.Value;

    public static bool IsStarterId(string? id) =>
        id is not null && id.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>A new, ordinary template with the starter's name, icon and items and fresh ids.</summary>
    public static Template Copy(Template starter)
    {
        ArgumentNullException.ThrowIfNull(starter);
        var now = DateTimeOffset.UtcNow;
        return new Template
        {
            Id = Guid.NewGuid().ToString(),
            Name = starter.Name,
            Icon = starter.Icon,
            Items = starter.Items
                .Select(i => new TemplateItem { Id = Guid.NewGuid().ToString(), Title = i.Title, SortOrder = i.SortOrder })
                .ToList(),
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    private sealed record Entry(string Id, string Name, string? Icon, List<string> Items);

    private static IReadOnlyList<Template> Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Privabex.App.Services.StarterTemplates.json")
            ?? throw new InvalidOperationException("The starter template catalogue is missing from the build.");
        var entries = JsonSerializer.Deserialize<List<Entry>>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        return entries.Select((e, n) => new Template
        {
            Id = e.Id,
            Name = e.Name,
            Icon = e.Icon,
            SortOrder = n,
            Items = e.Items.Select((title, k) => new TemplateItem { Id = $"{e.Id}-{k}", Title = title, SortOrder = k }).ToList(),
        }).ToList();
    }
}
