/*
 * Declares a System.Text.Json source-generation context that covers the account client's request,
 * response, wire and result types. The source generator fills in the empty partial class at
 * compile time, creating serialization metadata for each listed type. Serializer calls that pass
 * this context use that metadata instead of runtime reflection.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal
{
    // Each attribute adds a root type to the generated context, and types reachable through their
    // properties get metadata as well. A new DTO sent or read through this context must be added
    // here, or the context has no generated metadata for it. The class must stay partial so the
    // generator can complete it.
    [JsonSerializable(typeof(ExchangeRequest))]
    [JsonSerializable(typeof(RefreshRequest))]
    [JsonSerializable(typeof(CheckoutRequest))]
    [JsonSerializable(typeof(SubscriptionPortalRequest))]
    [JsonSerializable(typeof(AppDataTokenRequest))]
    [JsonSerializable(typeof(AppDataTokenResponse))]
    [JsonSerializable(typeof(CreateCodeRequest))]
    [JsonSerializable(typeof(CreateCodeResponse))]
    [JsonSerializable(typeof(StartTrialRequest))]
    [JsonSerializable(typeof(StartTrialV2Request))]
    [JsonSerializable(typeof(ExtendTrialRequest))]
    [JsonSerializable(typeof(TrialEnvelopeWire))]
    [JsonSerializable(typeof(TrialStatus))]
    [JsonSerializable(typeof(OnboardingPassRequest))]
    [JsonSerializable(typeof(OnboardingPassWire))]
    [JsonSerializable(typeof(OnboardingPassState))]
    [JsonSerializable(typeof(SelfClaimRequest))]
    [JsonSerializable(typeof(SelfClaimWire))]
    [JsonSerializable(typeof(DownloadEmailRequest))]
    [JsonSerializable(typeof(TrialGrantWire))]
    [JsonSerializable(typeof(ClaimConsumeRequest))]
    [JsonSerializable(typeof(ClaimConsumeWire))]
    [JsonSerializable(typeof(ClaimWire))]
    [JsonSerializable(typeof(ClaimsPolicyWire))]
    [JsonSerializable(typeof(ErrorBody))]
    [JsonSerializable(typeof(RedeemInstallTokenRequest))]
    [JsonSerializable(typeof(CreateInstallTokenRequest))]
    [JsonSerializable(typeof(RevokeInstallTokenRequest))]
    [JsonSerializable(typeof(RevokeInstallTokenResponse))]
    [JsonSerializable(typeof(InstallTokenListWire))]
    [JsonSerializable(typeof(BravelyInstallTokenSummary))]
    [JsonSerializable(typeof(BravelyCreatedInstallToken))]
    [JsonSerializable(typeof(BasResponse))]
    [JsonSerializable(typeof(BravelyAccount))]
    [JsonSerializable(typeof(EntitlementSnapshot))]
    [JsonSerializable(typeof(Entitlement))]
    [JsonSerializable(typeof(ActiveEntitlementDetail))]
    [JsonSerializable(typeof(AccountEntitlements))]
    [JsonSerializable(typeof(AppEntitlement))]
    [JsonSerializable(typeof(CheckoutSessionResponse))]
    [JsonSerializable(typeof(SubscriptionPortalResponse))]
    internal sealed partial class AuthClientJsonContext : JsonSerializerContext { }
}
