namespace Privabex.App.Services;

/// <summary>What a Trash entry is.</summary>
public enum TrashKind
{
    Task,
    Project,
    Template,
}
