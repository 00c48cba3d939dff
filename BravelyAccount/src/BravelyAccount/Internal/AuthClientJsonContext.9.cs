using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount;

namespace BravelyAccount.Internal;

/// <summary>
/// Source-generated serializer context covering every BravelyAccount.* wire type.
/// </summary>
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
[JsonSerializable(typeof(global::BravelyAccount.BravelyAccount))]
[JsonSerializable(typeof(global::BravelyAccount.EntitlementSnapshot))]
[JsonSerializable(typeof(global::BravelyAccount.ActiveEntitlementDetail))]
[JsonSerializable(typeof(global::BravelyAccount.AccountEntitlements))]
[JsonSerializable(typeof(global::BravelyAccount.AppEntitlement))]
[JsonSerializable(typeof(global::BravelyAccount.CheckoutSessionResponse))]
[JsonSerializable(typeof(global::BravelyAccount.SubscriptionPortalResponse))]
[JsonSerializable(typeof(global::BravelyAccount.Entitlement))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext
{
}
