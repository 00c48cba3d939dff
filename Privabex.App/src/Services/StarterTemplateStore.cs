/*
 * Keeps this device's set of hidden starter template ids and an optional group name, read once
 * from a JSON file and rewritten whole after each change. Visible and AnyHidden check the shipped
 * catalogue against the hidden set under the lock. Every change goes through Update, which edits
 * the state and saves it under the lock, then raises Changed.
 */
using System.IO;
using System.Text.Json;
using Privabex.App.Logging;
using Privabex.Sync.Models;

namespace Privabex.App.Services;

/// <summary>
/// Which starters this device shows and what their group is called: the hidden ids and the
/// group name, kept in starter-templates.json under <see cref="AppPaths.ConfigDir"/>.
/// </summary>
public sealed class StarterTemplateStore
{
    public const string DefaultGroupName = "Starter Templates";

    /// <summary>
    /// Lazy reads the file only on the first use of Device; after that, state comes from this
    /// instance's memory.
    /// </summary>
    private static readonly Lazy<StarterTemplateStore> _device = new(() => Load(FilePath));

    /// <summary>This device's store.</summary>
    public static StarterTemplateStore Device => _device.Value;

    private static string FilePath => Path.Combine(AppPaths.ConfigDir, "starter-templates.json");

    private readonly string _path;
    private readonly object _gate = new();
    private HashSet<string> _hidden;
    private string? _groupName;

    private StarterTemplateStore(string path, IEnumerable<string> hidden, string? groupName)
    {
        _path = path;
        // Ordinal matching means ids must match exactly, case included; saved ids not in the
        // catalogue are kept but never count.
        _hidden = new HashSet<string>(hidden, StringComparer.Ordinal);
        _groupName = groupName;
    }

    public event Action? Changed;

    public IReadOnlyList<Template> Visible
    {
        get { lock (_gate) return StarterTemplates.All.Where(t => !_hidden.Contains(t.Id)).ToList(); }
    }

    /// <summary>
    /// A stored name of null or blank, such as "  ", reads as DefaultGroupName.
    /// </summary>
    public string GroupName => string.IsNullOrWhiteSpace(_groupName) ? DefaultGroupName : _groupName!;

    public bool AnyHidden
    {
        get { lock (_gate) return StarterTemplates.All.Any(t => _hidden.Contains(t.Id)); }
    }

    public void Hide(string templateId) => Update(() => _hidden.Add(templateId));

    /// <summary>
    /// Swaps in a new set holding every catalogue id, so Visible becomes empty.
    /// </summary>
    public void HideAll() => Update(() => _hidden = StarterTemplates.All.Select(t => t.Id).ToHashSet(StringComparer.Ordinal));

    public void ShowAll() => Update(() => _hidden.Clear());

    /// <summary>Renames the starter group; null or blank restores the default name.</summary>
    public void Rename(string? name) => Update(() => _groupName = string.IsNullOrWhiteSpace(name) ? null : name.Trim());

    private void Update(Action change)
    {
        lock (_gate)
        {
            change();
            Save();
        }
        // Raised after the lock is released, so handlers never run while it is held.
        Changed?.Invoke();
    }

    private sealed record Stored(List<string>? Hidden, string? GroupName);

    private static StarterTemplateStore Load(string path)
    {
        try
        {
            // A file that parses to JSON null falls through to the defaults below.
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) is { } stored)
                return new StarterTemplateStore(path, stored.Hidden ?? [], stored.GroupName);
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(StarterTemplateStore), "Could not read the starter settings; showing every starter.", ex);
        }
        return new StarterTemplateStore(path, [], null);
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // On a failed write the in-memory change stays and Changed still fires.
            File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(_hidden.ToList(), _groupName)));
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(StarterTemplateStore), "Could not save the starter settings.", ex);
        }
    }
}
