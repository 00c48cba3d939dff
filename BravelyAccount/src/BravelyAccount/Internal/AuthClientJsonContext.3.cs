/*
 * Declares the source-generated System.Text.Json context that serializes the SDK's request bodies,
 * response bodies and public result types without runtime reflection, so every call site passes a
 * generated type-info property instead of relying on reflection-based serialization.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// Each JsonSerializable attribute makes the generator emit metadata exposed as a property such as
// AuthClientJsonContext.Default.AppDataTokenRequest, which call sites hand to
// JsonSerializer.Serialize or Deserialize; a type dropped from this list loses that property and
// code naming it stops compiling. Types reached only through members of a listed type, such as
// InstallTokenSummaryWire inside InstallTokenListWire, get metadata as well.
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
