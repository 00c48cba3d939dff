/*
 * Data shapes the account library exchanges with its server and hands to callers. The JSON-mapped
 * records cover the account, entitlements, session answers, and checkout and portal links; their
 * JsonPropertyName attributes tie each property to its snake_case key. Session answers carry lists
 * of Entitlement, and the per-app view nests AppEntitlement rows with optional override and trial
 * blocks. The result classes have private constructors and private init setters, so their static
 * factory methods are the only way to build them. The enums name trial kinds, read kinds,
 * activation requirements and outcomes that the manager reports back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// The signed-in account (GET /api/whoami; stored as account.v1).
/// </summary>
public sealed record BravelyAccount
{
    /// <summary>
    /// Because the property is required, an object initializer must set it, and System.Text.Json
    /// deserialization fails when the JSON has no bravely_account_id key.
    /// </summary>
    [JsonPropertyName("bravely_account_id")]
    public required string BravelyAccountId { get; init; }

    /// <summary>
    /// Defaults to an empty string, so a response without an email key still yields a non-null
    /// value.
    /// </summary>
    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("fetched_at")]
    public DateTimeOffset FetchedAt { get; init; }
}

/// <summary>
/// One entitlement the server reports for this account. An entry the server lists (or grants)
/// is active unless it says otherwise; Active has a setter so an absent key keeps that default.
/// </summary>
public sealed record Entitlement
{
    [JsonPropertyName("lookup_key")]
    public required string LookupKey { get; init; }

    [JsonPropertyName("active")]
    public bool Active { get; set; } = true;

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("store")]
    public string? Store { get; init; }
}

/// <summary>
/// GET /api/account/entitlements: what this account owns across apps. The lists here have
/// setters, as in EntitlementSnapshot, so an absent key keeps the empty default.
/// </summary>
public sealed record AccountEntitlements
{
    [JsonPropertyName("apps")]
    public IReadOnlyList<AppEntitlement> Apps { get; set; } = Array.Empty<AppEntitlement>();

    /// <summary>Set locally when the answer was read without full credentials; never sent.</summary>
    [JsonIgnore]
    public bool Degraded { get; init; }
}

/// <summary>
/// One app's row in AccountEntitlements.Apps. Unlike Entitlement, Active here has no true default:
/// an absent active key reads as false.
/// </summary>
public sealed record AppEntitlement
{
    [JsonPropertyName("app_slug")]
    public required string AppSlug { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("entitlement")]
    public string? Entitlement { get; init; }

    [JsonPropertyName("active")]
    public bool Active { get; init; }

    /// <summary>
    /// Holds lookup keys as plain strings rather than Entitlement records. The setter lets an
    /// absent key keep the empty default.
    /// </summary>
    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<string> ActiveEntitlements { get; set; } = Array.Empty<string>();

    [JsonPropertyName("override")]
    public EntitlementOverride? Override { get; init; }

    [JsonPropertyName("trial")]
    public TrialStatus? Trial { get; init; }
}

/// <summary>
/// The snapshot's subscription block. Platform names the store that bills it.
/// </summary>
public sealed record SubscriptionStatus
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("will_renew")]
    public bool? WillRenew { get; init; }

    [JsonPropertyName("product_id")]
    public string? ProductId { get; init; }
}

/// <summary>
/// Session answer of POST /api/app-sessions/exchange and /refresh.
/// </summary>
public sealed record BasResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// The same bearer token may arrive as bas or as session_token; when both are present, Token
    /// returns bas.
    /// </summary>
    [JsonPropertyName("bas")] public string? Bas { get; init; }
    [JsonPropertyName("session_token")] public string? SessionToken { get; init; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// ExpiresIn is a count of seconds. SessionRecordsFor uses it only when ExpiresAt is null; for
    /// example, 3600 read at 12:00 UTC stores an expiry of 13:00 UTC.
    /// </summary>
    [JsonPropertyName("expires_in")] public int? ExpiresIn { get; init; }
    [JsonPropertyName("absolute_expires_at")] public DateTimeOffset? AbsoluteExpiresAt { get; init; }
    [JsonPropertyName("session_id")] public string? SessionId { get; init; }
    [JsonPropertyName("bravely_account_id")] public string? BravelyAccountId { get; init; }
    /// <summary>
    /// Like BravelyAccount.Email, this stays an empty string when the key is absent.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
    [JsonPropertyName("app_slug")] public string? AppSlug { get; init; }
    [JsonPropertyName("platform")] public string? Platform { get; init; }

    /// <summary>
    /// The setter lets an absent key keep the empty list, so callers can iterate it without a null
    /// check.
    /// </summary>
    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<Entitlement> ActiveEntitlements { get; set; } = Array.Empty<Entitlement>();

    /// <summary>
    /// Kept as a raw JsonElement, so whatever JSON shape the server sends for this key deserializes
    /// without a fixed type.
    /// </summary>
    [JsonPropertyName("bravely_lib_version")] public JsonElement? BravelyLibVersion { get; init; }
    [JsonPropertyName("app_data_token")] public string? AppDataToken { get; init; }
    [JsonPropertyName("app_data_token_expires_at")] public DateTimeOffset? AppDataTokenExpiresAt { get; init; }

    /// <summary>The bearer session token, whichever name the server sent it under.</summary>
    [JsonIgnore]
    public string? Token => Bas ?? SessionToken;
}

/// <summary>
/// SignInAsync builds its SignInCode from Code, CodeVerifier and RedirectUri.ToString(); State is
/// not among the values passed on there.
/// </summary>
public sealed record AuthorizationCodeResult(string Code, string CodeVerifier, string State, Uri RedirectUri);

public enum BravelyTrialKind
{
    None,
    NoCard24h,
    StoreIntro,
    Legacy,
}

public enum BravelyEntitlementReadKind
{
    Foreground,
    Confirmation,
    ActivationPoll,
    Trial,
    Extension,
    OfferOpen,
}

public enum ActivationRequirement
{
    EntitlementKey,
    Ownership,
}

public enum DiagnosticsSessionStatus
{
    Present,
    SignedOut,
    Unavailable,
}

public enum DownloadEmailResult
{
    Sent,
    Unavailable,
}

/// <summary>
/// IsUsableSession is true only for SignedIn and SignedInOffline. Every factory leaves
/// AccessResolved true and StorageUnreadable false; a with-expression must change them. SignedIn
/// and SignedInOffline require an account, StorageUnavailable may carry one, and the other
/// factories carry none.
/// </summary>
public sealed record RestoreResult(RestoreOutcome Outcome, BravelyAccount? Account)
{
    public bool IsUsableSession => Outcome is RestoreOutcome.SignedIn or RestoreOutcome.SignedInOffline;
    public bool AccessResolved { get; init; } = true;
    public bool StorageUnreadable { get; init; }

    public static RestoreResult NoSession() => new(RestoreOutcome.NoSession, null);
    public static RestoreResult SignedIn(BravelyAccount account) => new(RestoreOutcome.SignedIn, account);
    public static RestoreResult SignedInOffline(BravelyAccount account) => new(RestoreOutcome.SignedInOffline, account);
    public static RestoreResult SessionInvalidated() => new(RestoreOutcome.SessionInvalidated, null);
    public static RestoreResult StorageUnavailable(BravelyAccount? account) => new(RestoreOutcome.StorageUnavailable, account);
    public static RestoreResult NetworkUnavailableNoAccount() => new(RestoreOutcome.NetworkUnavailableNoAccount, null);
}

public sealed record SignOutResult
{
    public bool StorageCleared { get; init; }
    public bool DurablySignedOut { get; init; }
}

/// <summary>
/// One opening or resumption of a money surface; each spends the server-cache bypass at most once.
/// </summary>
public readonly record struct MoneySurfaceOccasion
{
    /// <summary>
    /// As a record struct, two occasions compare equal only when both Identity and Resume match, so
    /// resuming under the same Guid is a different occasion from opening it.
    /// </summary>
    public MoneySurfaceOccasion(Guid identity, bool resume)
    {
        Identity = identity;
        Resume = resume;
    }

    public Guid Identity { get; }
    public bool Resume { get; }
}

/// <summary>
/// Granted is true only from the two NewlyGranted overloads, and AlreadyEntitled is true only from
/// OwnerAlreadyEntitled, which also fixes Status to "already_entitled". AlreadyGranted leaves both
/// flags false and reports the server's status.
/// </summary>
public sealed class TrialGrantResult
{
    private TrialGrantResult() { }

    public bool Granted { get; private init; }
    public bool AlreadyEntitled { get; private init; }
    public TrialStatus? Trial { get; private init; }
    public string? Entitlement { get; private init; }
    public string? Status { get; private init; }
    public DateTimeOffset? ExpiresAt { get; private init; }
    public IReadOnlyList<string>? ActiveEntitlements { get; private init; }

    public static TrialGrantResult NewlyGranted(string entitlement, DateTimeOffset? expiresAt) =>
        new() { Granted = true, Entitlement = entitlement, ExpiresAt = expiresAt };

    /// <summary>
    /// ExpiresAt is taken from the trial, so a null trial yields a null expiry even on a grant.
    /// </summary>
    public static TrialGrantResult NewlyGranted(string? entitlement, TrialStatus? trial, IReadOnlyList<string>? active) =>
        new() { Granted = true, Entitlement = entitlement, Trial = trial, ExpiresAt = trial?.ExpiresAt, ActiveEntitlements = active };

    public static TrialGrantResult AlreadyGranted(string? status, DateTimeOffset? expiresAt) =>
        new() { Status = status, ExpiresAt = expiresAt };

    public static TrialGrantResult AlreadyGranted(string? status, TrialStatus? trial) =>
        new() { Status = status, Trial = trial, ExpiresAt = trial?.ExpiresAt };

    public static TrialGrantResult OwnerAlreadyEntitled(IReadOnlyList<string>? active) =>
        new() { AlreadyEntitled = true, Status = "already_entitled", ActiveEntitlements = active };
}

/// <summary>
/// Extended is true only through Granted; Refused carries a reason and leaves Extended false.
/// </summary>
public sealed class TrialExtensionResult
{
    private TrialExtensionResult() { }

    public bool Extended { get; private init; }
    public TrialStatus? Trial { get; private init; }
    public string? Reason { get; private init; }
    public IReadOnlyList<string>? ActiveEntitlements { get; private init; }

    public static TrialExtensionResult Granted(TrialStatus? trial, IReadOnlyList<string>? active) =>
        new() { Extended = true, Trial = trial, ActiveEntitlements = active };

    public static TrialExtensionResult Refused(string reason, TrialStatus? trial, IReadOnlyList<string>? active) =>
        new() { Reason = reason, Trial = trial, ActiveEntitlements = active };
}

/// <summary>
/// Bound is true only through BoundResult. NotBound carries just the reason and leaves Status and
/// BravelyAccountId null.
/// </summary>
public sealed class ClaimConsumeResult
{
    private ClaimConsumeResult() { }

    public bool Bound { get; private init; }
    public string? NotBoundReason { get; private init; }
    public string? Status { get; private init; }
    public string? BravelyAccountId { get; private init; }

    public static ClaimConsumeResult NotBound(string? reason) => new() { NotBoundReason = reason };

    public static ClaimConsumeResult BoundResult(string? status, string? accountId) =>
        new() { Bound = true, Status = status, BravelyAccountId = accountId };
}

/// <summary>
/// A lib-version deprecation notice read from a response's Deprecation / Sunset headers.
/// </summary>
public sealed record LibVersionPolicy(bool Deprecated, DateTimeOffset? SunsetAt, string? Message);

/// <summary>
/// Holds the list reference it is given together with whether Pro access was derived from it.
/// </summary>
public sealed class EntitlementsChangedEventArgs : EventArgs
{
    public EntitlementsChangedEventArgs(IReadOnlyList<Entitlement> entitlements, bool hasPro)
    {
        Entitlements = entitlements;
        HasPro = hasPro;
    }

    public IReadOnlyList<Entitlement> Entitlements { get; }
    public bool HasPro { get; }
}

public sealed class PaddlePlan
{
    public required string Plan { get; init; }
    public string? PriceId { get; init; }
    public Uri? ReturnUrl { get; init; }
}

/// <summary>
/// The property: target places each JSON name on the property the positional record generates, so
/// deserialization maps snake_case keys onto the constructor parameters; SubscriptionPortalResponse
/// below follows the same pattern.
/// </summary>
public sealed record CheckoutSessionResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("checkout_url")] string CheckoutUrl,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("bravely_account_id")] string? BravelyAccountId,
    [property: JsonPropertyName("app_slug")] string? AppSlug,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("price_id")] string? PriceId);

public sealed record SubscriptionPortalResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);
