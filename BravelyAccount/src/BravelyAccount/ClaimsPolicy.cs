namespace BravelyAccount;

/// <summary>
/// User data claims rules. Returned by
/// <see cref="BravelyAccountManager.GetClaimsPolicyAsync"/>.
/// </summary>
public sealed record ClaimsPolicy
{
    /// <summary>Neutral text used when the API omits consent copy (never empty).</summary>
    public const string FallbackConsentText = "Send me product updates and offers from Fable Harbor Games.";
    /// <summary>Neutral fallback consent version paired with <see cref="FallbackConsentText"/>.</summary>
    public const string FallbackConsentVersion = "v1-2026-06";

    /// <summary>
    /// Ok is false so callers can tell a default policy apart from a server answer; consent text
    /// and version keep their non-empty defaults.
    /// </summary>
    public static readonly ClaimsPolicy Fallback = new()
    {
        Ok = false,
        Prechecked = false,
    };

    public bool Ok { get; init; }
    public string? Country { get; init; }
    public bool Prechecked { get; init; }
    /// <summary>
    /// Defaults keep the text and version paired when the server omits both fields.
    /// </summary>
    public string ConsentText { get; init; } = FallbackConsentText;
    public string ConsentVersion { get; init; } = FallbackConsentVersion;
}
