namespace Privabex.App.Services;

/// <summary>One app that shares the logged-in account, as the Settings screen shows it.</summary>
public sealed record AccountAppRow(string Slug, string DisplayName, bool Owned);

/// <summary>
/// The apps that share the logged-in account, as the Settings screen shows them.
/// </summary>
public sealed record AccountAppsSnapshot(IReadOnlyList<AccountAppRow> Apps)
{
    /// <summary>
    /// A snapshot with no apps, held as one shared instance so every caller gets the same object.
    /// </summary>
    public static AccountAppsSnapshot Empty { get; } = new(Array.Empty<AccountAppRow>());
}
