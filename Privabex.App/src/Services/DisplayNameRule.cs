namespace Privabex.App.Services;

/// <summary>
/// Pure display-name resolution. <c>Unknown</c> is the legacy cache sentinel, never a name.
/// The compatibility owner display string is <c>Someone</c>.
/// </summary>
public static class DisplayNameRule
{
    /// <summary>Compatibility string when settings, sign-in provider, and email yield no name.</summary>
    public const string Fallback = "Someone";

    /// <summary>Maximum stored length; prompt input is trimmed and capped here.</summary>
    public const int MaxLength = 50;

    /// <summary>
    /// When <paramref name="settingsDisplayName"/> is empty, prefer a non-empty sign-in provider
    /// name, then the email local part, then <see cref="Fallback"/>.
    /// </summary>
    public static string Resolve(string? settingsDisplayName, string? signInName, string? email)
    {
        // A stored name always wins. The sign-in name and the email only apply when settings hold
        // nothing usable.
        var fromSettings = Usable(settingsDisplayName);
        if (fromSettings is not null)
        {
            return fromSettings;
        }

        var fromProvider = string.IsNullOrWhiteSpace(signInName) ? null : signInName.Trim();
        if (fromProvider is not null)
        {
            return fromProvider;
        }

        // The email local part comes before Fallback, so "Someone" only appears when the email is
        // missing or has an empty local part.
        return LocalPart(email) ?? Fallback;
    }

    /// <summary>
    /// Returns the trimmed stored name, or <see langword="null"/> when it is empty or
    /// the legacy <c>Unknown</c> sentinel.
    /// </summary>
    public static string? Usable(string? displayName)
    {
        var trimmed = displayName?.Trim();
        // The sentinel match ignores case and surrounding spaces, so " unknown " is also treated
        // as no name.
        if (string.IsNullOrEmpty(trimmed) ||
            String.Equals(trimmed, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return trimmed;
    }

    /// <summary>True when roaming settings have no real name and must prompt before writes.</summary>
    public static bool NeedsPrompt(string? settingsDisplayName) =>
        Usable(settingsDisplayName) is null;

    /// <summary>Initial prompt text: sign-in provider name if present, else email local part.</summary>
    public static string Prefill(string? signInName, string? email)
    {
        if (!string.IsNullOrWhiteSpace(signInName))
        {
            return signInName.Trim();
        }

        // An empty string rather than null is returned, so the prompt always receives text to
        // show.
        return LocalPart(email) ?? "";
    }

    /// <summary>
    /// Trims and caps typed input. Empty after trim returns <see langword="null"/> so Save stays disabled.
    /// The prompt never stores empty—dismissal is a no-op.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        var trimmed = typed?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Over-long input is cut to MaxLength and any trailing spaces are then removed. A
        // 55-character name whose 50th character is a space stores 49 characters.
        return trimmed.Length <= MaxLength
            ? trimmed
            : trimmed[..MaxLength].TrimEnd();
    }

    /// <summary>Text before <c>@</c> in <paramref name="email"/>, or <see langword="null"/> when unusable.</summary>
    public static string? LocalPart(string? email)
    {
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Without an '@' the whole trimmed text is used. "@example.com" yields null because its
        // local part is empty.
        var at = trimmed.IndexOf('@');
        var local = at < 0 ? trimmed : trimmed[..at];
        return string.IsNullOrWhiteSpace(local) ? null : local.Trim();
    }
}
