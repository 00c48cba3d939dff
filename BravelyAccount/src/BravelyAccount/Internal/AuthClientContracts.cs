/*
 * Immutable records define the JSON bodies and response shapes for an account client's HTTP calls:
 * code exchange and refresh, checkout and subscription portal, trials, offer claims, install
 * tokens, and error payloads. Records with JsonPropertyName pin snake_case wire names whatever
 * naming policy the serializer uses, while the rest take their names from that policy. Members
 * marked JsonIgnore with WhenWritingNull are left out of the JSON when null instead of being
 * written as null. Response records mostly use nullable members, so absent fields read back as
 * null.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// ---------- request bodies ----------

public sealed record ExchangeRequest(
    string AppSlug,
    string Code,
    string CodeVerifier,
    string ClientVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RedirectUri,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId);

/// <summary>
/// There are no attributes here, so all three fields are always written under the serializer's
/// naming policy.
/// </summary>
public sealed record RefreshRequest(string AppSlug, string RefreshToken, string ClientVersion);

/// <summary>
/// PriceId and ReturnUrl are nullable but have no WhenWritingNull, so a missing value is sent as an
/// explicit null rather than left out.
/// </summary>
public sealed record CheckoutRequest(string AppSlug, string Plan, string? PriceId, string Platform, string? ReturnUrl);

/// <summary>
/// Because ReturnUrl defaults to null, callers can pass only the slug, and the body then carries
/// "ReturnUrl": null under the active naming policy.
/// </summary>
public sealed record SubscriptionPortalRequest(string AppSlug, string? ReturnUrl = null);

public sealed record AppDataTokenRequest(string AppSlug);

public sealed record AppDataTokenResponse(
    string? AppDataToken,
    string? CustomToken,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Prefers AppDataToken and falls back to CustomToken. For example, AppDataToken null and
    /// CustomToken "x" gives "x", and both null gives null. JsonIgnore keeps this derived value off
    /// the wire.
    /// </summary>
    [JsonIgnore]
    public string? Token => AppDataToken ?? CustomToken;
}

/// <summary>
/// The explicit names make this body snake_case even if the serializer is configured for another
/// casing.
/// </summary>
public sealed record CreateCodeRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("code_challenge")] string CodeChallenge,
    [property: JsonPropertyName("code_challenge_method")] string CodeChallengeMethod);

/// <summary>
/// Code and ExpiresAt are non-nullable, unlike most response records in this set.
/// </summary>
public sealed record CreateCodeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

public sealed record StartTrialRequest(string AppSlug, string IdempotencyKey, string Platform);

/// <summary>
/// Kind is written as null when absent; the offer setup, experiment and arm are dropped.
/// </summary>
public sealed record StartTrialV2Request(
    string AppSlug,
    string? Kind,
    string IdempotencyKey,
    string Platform,
    string InstallId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Setup,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Experiment,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Arm);

/// <summary>
/// Unlike StartTrialV2Request, Platform is optional here and is left out when null.
/// </summary>
public sealed record ExtendTrialRequest(
    string AppSlug,
    string IdempotencyKey,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Platform,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Setup,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Experiment,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Arm);

/// <summary>
/// Every member is nullable, so one shape can hold a successful trial result or just a Status or
/// Error.
/// </summary>
public sealed record TrialEnvelopeWire(
    string? Entitlement,
    TrialStatus? Trial,
    IReadOnlyList<string>? ActiveEntitlements,
    string? Status,
    string? Error);

// Another version's onboarding-pass wire; Internal/OnboardingPassWire.cs holds the one AuthClient
// sends and reads, so these two stay out of the build.

/// <summary>
/// The onboarding pass the server issued (POST /api/onboarding/pass, or the snapshot's
/// onboarding_pass block). Access from it lasts while Active and before ExpiresAt.
/// </summary>
public sealed record OnboardingPassState(
    bool Active,
    DateTimeOffset? ExpiresAt,
    string? Id = null,
    string? Status = null)
{
    /// <summary>
    /// If ExpiresAt is null, an Active pass counts as active at any time. The comparison is strict,
    /// so with ExpiresAt at 12:00 and now at 12:00 the result is false.
    /// </summary>
    public bool ActiveAt(DateTimeOffset now) => Active && (ExpiresAt is not { } end || end > now);
}

/// <summary>
/// The claim is keyed by OfferKey rather than AppSlug. InstallId is dropped from the body when
/// null.
/// </summary>
public sealed record SelfClaimRequest(
    string OfferKey,
    string Platform,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId);

public sealed record SelfClaimWire(
    bool? Ok,
    string? Status,
    string? Entitlement,
    IReadOnlyList<string>? ActiveEntitlements,
    string? Error);

/// <summary>
/// All four fields are required strings and are always serialized.
/// </summary>
public sealed record DownloadEmailRequest(
    string AppSlug,
    string Platform,
    string Context,
    string Target);

public sealed record TrialGrantWire(
    string? Entitlement,
    string? Status,
    DateTimeOffset? ExpiresAt);

// ---------- response envelopes ----------

public sealed record ClaimConsumeRequest(string Code);

public sealed record ClaimConsumeWire(
    string? Status,
    string? BravelyAccountId);

// ---------- trusted claim policy ----------

public sealed record ClaimWire(
    bool? Ok,
    string Entitlement,
    bool? AlreadyClaimed);

/// <summary>
/// Every field is nullable, so a partial policy payload still reads, with absent values as null.
/// </summary>
public sealed record ClaimsPolicyWire(
    bool? Ok,
    string? Country,
    bool? Prechecked,
    string? ConsentText,
    string? ConsentVersion);

/// <summary>
/// Combines the problem-details fields (Type, Title, Status, Detail, Instance) with flat Error and
/// Message fields, so either error style can be read. RetryAfter is kept as a raw string.
/// </summary>
public sealed record ErrorBody(
    string? Type,
    string? Title,
    int? Status,
    string? Detail,
    string? Instance,
    string? Error,
    string? RetryAfter,
    bool? ChallengeRequired,
    string? Message);

// ---------- install-token wire ----------

public sealed record RedeemInstallTokenRequest(
    string Token,
    string AppSlug,
    string Platform,
    string CodeChallenge,
    string CodeChallengeMethod);

/// <summary>
/// Each field is dropped when null, so an instance with all nulls serializes to {}.
/// </summary>
public sealed record CreateInstallTokenRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("expires_in_minutes")] int? ExpiresInMinutes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("max_uses")] int? MaxUses,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("label")] string? Label);

/// <summary>
/// Id and All are both optional and each is dropped when null. The record itself does not require
/// either one to be set.
/// </summary>
public sealed record RevokeInstallTokenRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Id,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? All);

public sealed record RevokeInstallTokenResponse(bool? Ok, int? Revoked);

/// <summary>
/// Tokens holds summaries without the secret token.
/// </summary>
public sealed record InstallTokenListWire(
    bool? Ok,
    IReadOnlyList<BravelyInstallTokenSummary>? Tokens);

/// <summary>
/// Names are pinned to snake_case. TokenPrefix identifies the token without carrying the secret.
/// </summary>
public sealed record BravelyInstallTokenSummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("token_prefix")] string TokenPrefix,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("max_uses")] int MaxUses,
    [property: JsonPropertyName("uses_remaining")] int UsesRemaining,
    [property: JsonPropertyName("last_used_at")] DateTimeOffset? LastUsedAt,
    [property: JsonPropertyName("revoked_at")] DateTimeOffset? RevokedAt);

/// <summary>
/// Unlike the summary, this carries the full Token. It has no uses-remaining, last-used or revoked
/// fields.
/// </summary>
public sealed record BravelyCreatedInstallToken(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("token_prefix")] string TokenPrefix,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("max_uses")] int MaxUses);
