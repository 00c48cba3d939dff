/*
 * Provides System.Text.Json source-generated serialization metadata for the listed request,
 * response, wire and account types, so they can be read and written without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BravelyAccount.Internal;

// Each JsonSerializable attribute makes the source generator emit metadata for that type, and for
// the types reachable from its properties, into this empty partial class at build time. A type
// that is neither listed nor reachable has no metadata here, so this context cannot serialize it,
// and each new request or response type needs its own attribute. Request and response types of one
// call, such as CreateCodeRequest and CreateCodeResponse, are listed separately because neither is
// reachable from the other.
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
[JsonSerializable(typeof(ActiveEntitlementDetail))]
[JsonSerializable(typeof(AccountEntitlements))]
[JsonSerializable(typeof(AppEntitlement))]
[JsonSerializable(typeof(CheckoutSessionResponse))]
[JsonSerializable(typeof(SubscriptionPortalResponse))]
[JsonSerializable(typeof(Entitlement))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext
{
}
