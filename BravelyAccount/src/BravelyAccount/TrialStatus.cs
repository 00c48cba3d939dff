/*
 * Holds a trial's state as the server sent it, and maps its kind string to BravelyTrialKind and
 * back. Unknown strings map to None, and None maps back to null.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed record TrialStatus
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("started_at")]
    public DateTimeOffset? StartedAt { get; init; }

    [JsonPropertyName("extended_at")]
    public DateTimeOffset? ExtendedAt { get; init; }

    [JsonPropertyName("extension_available")]
    public bool ExtensionAvailable { get; init; }

    /// <summary>
    /// Matching is exact and case-sensitive, so a null kind or an unrecognized one such as
    /// "No_CC_24h" yields None.
    /// </summary>
    [JsonIgnore]
    public BravelyTrialKind KindValue => Kind switch
    {
        "no_cc_24h" => BravelyTrialKind.NoCard24h,
        "store_intro" => BravelyTrialKind.StoreIntro,
        "legacy" => BravelyTrialKind.Legacy,
        _ => BravelyTrialKind.None,
    };

    public static string? WireValue(BravelyTrialKind kind) => kind switch
    {
        BravelyTrialKind.NoCard24h => "no_cc_24h",
        BravelyTrialKind.StoreIntro => "store_intro",
        BravelyTrialKind.Legacy => "legacy",
        _ => null,
    };

    /// <summary>
    /// Returns false when ExpiresAt is null, so a trial without an end never counts as expired. A
    /// trial ending exactly at now does count.
    /// </summary>
    public bool IsExpiredAt(DateTimeOffset now) => ExpiresAt is { } value && value <= now;

    /// <summary>
    /// Active as the server sent it and still running at now. Unlike IsExpiredAt, a trial without
    /// an end is not trusted.
    /// </summary>
    public bool TrustedActive(DateTimeOffset now) => Active && ExpiresAt is { } end && end > now;
}
