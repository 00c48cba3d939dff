using System.Collections.Generic;
using System.Linq;
using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>
/// One app shown in the Settings Account card’s "Your apps" list. Pure mapper +
/// display strings, no view state: each row links to its product page
/// (<see cref="ProductUrl"/>).
/// </summary>
public sealed record AccountAppItem(string Slug, string DisplayName, bool Owned)
{
    /// <summary>Status text: "active" for an owned app, empty for an unowned app.</summary>
    public string StatusText => Owned ? "active" : string.Empty;

    /// <summary>This product's landing page, built from the escaped <see cref="Slug"/>.</summary>
    public string ProductUrl => "https://products.example/" + System.Uri.EscapeDataString(Slug);

    /// <summary>
    /// Only an unowned row is a link. Owned rows show the ✓ mark and "active" status instead, while
    /// unowned rows show neither, so the link is their only cue. ProductUrl is still built for
    /// every row, owned or not. This flag, not the URL, decides whether it is offered.
    /// </summary>
    public bool IsLink => !Owned;

    /// <summary>Mark column text: a plain ✓ for owned rows, empty for unowned.</summary>
    public string Mark => Owned ? "✓" : string.Empty;

    /// <summary>Maps the account's app rows into display rows: rows without a slug are skipped,
    /// a duplicate slug collapses to the first occurrence, and a missing display name falls back
    /// to the slug. `Owned` comes from the row, EXCEPT for `thisAppSlug`, the build’s own product,
    /// whose ownership comes from `ownsThisApp`.</summary>
    public static IReadOnlyList<AccountAppItem> FromSnapshot(
        IReadOnlyList<AccountAppRow> apps, string thisAppSlug, bool ownsThisApp) =>
        apps
            .Where(a => !string.IsNullOrWhiteSpace(a.Slug))
            .GroupBy(a => a.Slug, System.StringComparer.Ordinal)
            .Select(g => g.First())
            .Select(a => new AccountAppItem(
                a.Slug,
                string.IsNullOrWhiteSpace(a.DisplayName) ? a.Slug : a.DisplayName,
                System.StringComparer.Ordinal.Equals(a.Slug, thisAppSlug) ? ownsThisApp : a.Owned))
            .ToList();
}
