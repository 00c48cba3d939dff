/*
 * Registers the account client's wire request and response types with the System.Text.Json source
 * generator. The generator emits serialization metadata for each listed type at compile time, so
 * no runtime reflection is needed. The class stays empty and partial because the generator
 * supplies its members, and callers pass this context, or its generated per-type properties, to
 * JsonSerializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// Any type serialized or deserialized through this context must be listed here. A type left out
// gets no generated metadata, so this context cannot serialize it. That surfaces as a runtime
// failure rather than a compile error, which makes additions to the wire models easy to forget.
[JsonSerializable(typeof(ExchangeRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(CheckoutRequest))]
[JsonSerializable(typeof(SubscriptionPortalRequest))]
[JsonSerializable(typeof(AppDataTokenRequest))]
[JsonSerializable(typeof(AppDataTokenResponse))]
[JsonSerializable(typeof(CreateCodeRequest))]
[JsonSerializable(typeof(CreateCodeResponse))]
// Trial mirrors.
[JsonSerializable(typeof(StartTrialRequest))]
[JsonSerializable(typeof(StartTrialV2Request))]
[JsonSerializable(typeof(ExtendTrialRequest))]
[JsonSerializable(typeof(TrialEnvelopeWire))]
[JsonSerializable(typeof(TrialStatus))]
// Onboarding-pass mirrors.
[JsonSerializable(typeof(OnboardingPassRequest))]
[JsonSerializable(typeof(OnboardingPassWire))]
[JsonSerializable(typeof(OnboardingPassState))]
// Self-claim mirrors.
[JsonSerializable(typeof(SelfClaimRequest))]
[JsonSerializable(typeof(SelfClaimWire))]
[JsonSerializable(typeof(DownloadEmailRequest))]
[JsonSerializable(typeof(TrialGrantWire))]
[JsonSerializable(typeof(ClaimConsumeRequest))]
[JsonSerializable(typeof(ClaimConsumeWire))]
[JsonSerializable(typeof(ClaimWire))]
[JsonSerializable(typeof(ClaimsPolicyWire))]
[JsonSerializable(typeof(ErrorBody))]
// Install-token mirrors.
[JsonSerializable(typeof(RedeemInstallTokenRequest))]
[JsonSerializable(typeof(CreateInstallTokenRequest))]
[JsonSerializable(typeof(RevokeInstallTokenRequest))]
[JsonSerializable(typeof(RevokeInstallTokenResponse))]
[JsonSerializable(typeof(InstallTokenListWire))]
[JsonSerializable(typeof(BravelyInstallTokenSummary))]
[JsonSerializable(typeof(BravelyCreatedInstallToken))]
// Entitlements responses.
[JsonSerializable(typeof(BasResponse))]
[JsonSerializable(typeof(BravelyAccount))]
[JsonSerializable(typeof(EntitlementSnapshot))]
[JsonSerializable(typeof(ActiveEntitlementDetail))]
[JsonSerializable(typeof(AccountEntitlements))]
[JsonSerializable(typeof(AppEntitlement))]
// Checkout and subscription-portal responses.
[JsonSerializable(typeof(CheckoutSessionResponse))]
[JsonSerializable(typeof(SubscriptionPortalResponse))]
[JsonSerializable(typeof(Entitlement))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext
{
}
