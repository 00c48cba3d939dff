namespace BravelyAccount;

/// <summary>
/// A pasted install token: surrounding and inner whitespace dropped; null unless what is left is
/// at least eight letters, digits, '-' or '_'.
/// </summary>
public static class InstallTokenRules
{
    public static string? Normalize(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var token = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return token.Length >= 8 && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? token : null;
    }
}

/// <summary>
/// Which granted entitlement replaces which held one in a fold: the same key, and the bundle
/// over any app's own key.
/// </summary>
internal static class UpgradeSupersession
{
    public static bool IsSuperseded(string granted, string existing) =>
        string.Equals(granted, existing, StringComparison.Ordinal)
        || (string.Equals(granted, BravelyAccountManager.BundleEntitlementKey, StringComparison.Ordinal)
            && existing.EndsWith("_pro", StringComparison.Ordinal));
}
