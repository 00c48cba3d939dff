/*
 * Declares the System.Text.Json source-generated serializer context for the auth client's request,
 * response, trial, claim, install-token and entitlement types, so their JSON metadata is built at
 * compile time instead of through runtime reflection. Each JsonSerializable attribute names one
 * root type. The source generator writes the rest of this partial class, including a typed
 * metadata property per type that can be passed to JsonSerializer overloads.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace TaldaTo.Internal
{
    // Any type serialized or deserialized through this context must be listed here or be reachable
    // from a listed type's properties. Otherwise the context holds no metadata for it, a lookup
    // through it finds nothing, and serializing with its options fails at run time rather than at
    // compile time. Types from the internal wire namespace and the public TaldaTo namespace share
    // this one context, so a new request or response type needs its own attribute added to this
    // list.
    [JsonSerializable(typeof(global::TaldaTo.Internal.ExchangeRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.RefreshRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.CheckoutRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.SubscriptionPortalRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.AppDataTokenRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.AppDataTokenResponse))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.CreateCodeRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.CreateCodeResponse))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.StartTrialRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.StartTrialV2Request))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.ExtendTrialRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.TrialEnvelopeWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.TrialStatus))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.OnboardingPassRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.OnboardingPassWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.OnboardingPassState))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.SelfClaimRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.SelfClaimWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.DownloadEmailRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.TrialGrantWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.ClaimConsumeRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.ClaimConsumeWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.ClaimWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.ClaimsPolicyWire))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.ErrorBody))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.RedeemInstallTokenRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.CreateInstallTokenRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.RevokeInstallTokenRequest))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.RevokeInstallTokenResponse))]
    [JsonSerializable(typeof(global::TaldaTo.Internal.InstallTokenListWire))]
    [JsonSerializable(typeof(global::TaldaTo.BravelyInstallTokenSummary))]
    [JsonSerializable(typeof(global::TaldaTo.BravelyCreatedInstallToken))]
    [JsonSerializable(typeof(global::TaldaTo.BasResponse))]
    [JsonSerializable(typeof(global::TaldaTo.TaldaTo))]
    [JsonSerializable(typeof(global::TaldaTo.EntitlementSnapshot))]
    [JsonSerializable(typeof(global::TaldaTo.ActiveEntitlementDetail))]
    [JsonSerializable(typeof(global::TaldaTo.AccountEntitlements))]
    [JsonSerializable(typeof(global::TaldaTo.AppEntitlement))]
    [JsonSerializable(typeof(global::TaldaTo.CheckoutSessionResponse))]
    [JsonSerializable(typeof(global::TaldaTo.SubscriptionPortalResponse))]
    [JsonSerializable(typeof(global::TaldaTo.Entitlement))]
    internal sealed partial class AuthClientJsonContext : JsonSerializerContext
    {
    }
}
