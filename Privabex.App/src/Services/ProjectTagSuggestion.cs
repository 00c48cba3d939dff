using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>What the add/remove-tag affordance offers for a typed name.</summary>
public sealed record ProjectTagSuggestion(string Id, string Name, string Emoji, bool IsCreate)
{
    /// <summary>
    /// Reserved id for the row that creates a new tag instead of picking an existing one.
    /// </summary>
    public const string CreateId = "__create__";

    /// <summary>The row's label, including the create-action form.</summary>
    public string Label => IsCreate ? $"Create “{Name}”" : Name;
}
