using System;

namespace Privabex.App.ViewModels;

/// <summary>One row in the Edit-Project sheet's read-only Members list.</summary>
public sealed record ProjectSettingsMember(string Name, string Access)
{
    /// <summary>Avatar letter: the name's first character upper-cased, or "?" for an empty name.</summary>
    public string Initial => Name.Length > 0 ? char.ToUpperInvariant(Name[0]).ToString() : "?";
}
