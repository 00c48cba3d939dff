using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>One deleted item, as the Recently Deleted screen lists it.</summary>
public sealed class TrashItemViewModel : ViewModelBase
{
    public TrashItemViewModel(TrashKind kind, string id, string title,
        DateTimeOffset? deletedAt, string? sharedProjectName = null)
    {
        Kind = kind;
        Id = id;
        Title = title;
        DeletedAt = deletedAt;
        SharedProjectName = sharedProjectName;
    }

    public TrashKind Kind { get; }
    public string Id { get; }
    public string Title { get; }
    public DateTimeOffset? DeletedAt { get; }

    /// <summary>The name of the shared project this item was a member of—set only
    /// for a deleted task one of your own shared projects removed, so the
    /// row can say where it was rather than just that it existed.</summary>
    public string? SharedProjectName { get; }

    /// <summary>
    /// True exactly when a shared project name was given; every other deleted item reads as not
    /// shared.
    /// </summary>
    public bool IsShared => SharedProjectName is not null;

    /// <summary>The caption under a shared item's row; <c>null</c> for any other item.</summary>
    public string? SharedCaption => SharedProjectName is null ? null : $"Shared · {SharedProjectName}";

    /// <summary>
    /// An unrecognised kind gets an empty label rather than throwing.
    /// </summary>
    public string KindLabel => Kind switch
    {
        TrashKind.Task => "Task",
        TrashKind.Project => "Project",
        TrashKind.Template => "Template",
        _ => "",
    };

    /// <summary>
    /// Computed from the current time on each read, so it stays current only if the property is
    /// re-read.
    /// </summary>
    public string DaysLeft => TrashDaysLeft.Label(DeletedAt, DateTimeOffset.Now);
}
