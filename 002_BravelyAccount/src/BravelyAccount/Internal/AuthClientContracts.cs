using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// ---------- request bodies ----------

public sealed record ExchangeRequest(
    string Code,
    string CodeVerifier,
    string CodeChallenge,
    string CodeChallengeMethod,
    string AppSlug,
    string Platform);

public sealed record RefreshRequest(string RefreshToken);

public sealed record CheckoutRequest(string PriceId);

/// <summary>
/// ReturnUrl has no ignore condition, so a missing value is still written as an explicit null.
/// </summary>
public sealed record SubscriptionPortalRequest(string? ReturnUrl = null);

public sealed record AppDataTokenRequest(string AppSlug);

public sealed record AppDataTokenResponse(
    bool Ok,
    string Token,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Wire names are pinned to snake_case here. Records without JsonPropertyName attributes use
/// whatever naming the serializer options give them, so the two styles must not be mixed up when
/// moving fields.
/// </summary>
public sealed record CreateCodeRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("code_challenge")] string CodeChallenge,
    [property: JsonPropertyName("code_challenge_method")] string CodeChallengeMethod);

public sealed record CreateCodeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

public sealed record StartTrialRequest(string AppSlug);

/// <summary>
/// Email and LengthDays are written as null when absent, unlike the install-token fields, which are
/// dropped.
/// </summary>
public sealed record StartTrialV2Request(string AppSlug, string? Email, int? LengthDays);

public sealed record ExtendTrialRequest(string AppSlug, string VerificationCode);

public sealed record TrialEnvelopeWire(bool Ok, string Token);

public sealed record OnboardingPassRequest(string AppSlug, string Email);

/// <summary>
/// Pass id and the two status strings are all optional. A response may carry only one of them.
/// </summary>
public sealed record OnboardingPassWire(
    bool Ok,
    string? OnboardingPassId,
    string? AlreadyCompleted,
    string? AlreadyIssued);

public sealed record OnboardingPassState(
    string? AlreadyIssued);

public sealed record SelfClaimRequest(string AppSlug);

/// <summary>
/// Trial is nullable, so a successful response may still carry no grant.
/// </summary>
public sealed record SelfClaimWire(bool Ok, TrialGrantWire? Trial);

public sealed record DownloadEmailRequest(
    string Email,
    string DownloadUrl,
    string Platform,
    string Arch);

public sealed record TrialGrantWire(
    string TrialId,
    string ProductId,
    string AppSlug,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    string TrialSource,
    int LengthDaysApplied);

// ---------- response envelopes ----------

public sealed record ClaimConsumeRequest(string Code);

public sealed record ClaimConsumeWire(
    bool Ok,
    string Token);

// ---------- trusted claim policy ----------

public sealed record ClaimWire(
    string ProductId,
    string EntitlementType,
    string DerivedEntitlementId,
    string Status,
    string Source,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// The list properties are non-nullable. A JSON null or missing array still yields null at runtime,
/// so guard before enumerating.
/// </summary>
public sealed record ClaimsPolicyWire(
    string? DefaultProductId,
    IReadOnlyList<string> BillableProductIds,
    IReadOnlyList<string> RecommendedProductIds,
    IReadOnlyList<ClaimWire> CanonicalAppClaims,
    DateTimeOffset FetchedAtUtc);

/// <summary>
/// Every field is nullable, so error payloads in any shape deserialize without failing. Callers
/// must treat each field as possibly absent, including Status.
/// </summary>
public sealed record ErrorBody(
    string? Type,
    string? Title,
    int? Status,
    string? Detail,
    string? Instance,
    string? Error,
    string? RetryAfter,
    bool? ChallengeRequired);

// ---------- install-token wire ----------

public sealed record RedeemInstallTokenRequest(string Token);

/// <summary>
/// Null fields are left out of the body entirely rather than sent as JSON null. Omitting all three
/// sends an empty object.
/// </summary>
public sealed record CreateInstallTokenRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("expires_in_minutes")] int? ExpiresInMinutes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("max_uses")] int? MaxUses,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("label")] string? Label);

public sealed record RevokeInstallTokenRequest(string InstallTokenId);

public sealed record RevokeInstallTokenResponse(bool Ok);

/// <summary>
/// Items holds summaries without the secret token.
/// </summary>
public sealed record InstallTokenListWire(
    bool Ok,
    IReadOnlyList<BravelyInstallTokenSummary> Items);

/// <summary>
/// ExpiresAt, MaxUses and UsesRemaining are non-nullable and fall back to default values if the
/// server omits them. Only LastUsedAt and RevokedAt distinguish "never" with null.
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
/// This is the only response that includes the full Token. The list view exposes just TokenPrefix.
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
