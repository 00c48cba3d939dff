using System.Text.Json;
using System.Text.Json.Serialization;
using Bravely.Shared.Services.Auth;
using Bravely.Shared.Services.Auth.Wire;
using Bravely.Shared.Services.Entitlement;
using Bravely.Shared.Services.Trials;

namespace BravelyAccount.Internal;

/// <summary>
/// Source-generated JSON contexts for the wire types in
/// <see cref="AuthClient"/>.
/// </summary>
[JsonSerializable(typeof(BasResponse))]
[JsonSerializable(typeof(BravelyAccount))]
[JsonSerializable(typeof(EntitlementSnapshot))]
[JsonSerializable(typeof(ActiveEntitlementDetail))]
[JsonSerializable(typeof(AccountEntitlements))]
[JsonSerializable(typeof(AppEntitlement))]
[JsonSerializable(typeof(ExchangeRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(CheckoutRequest))]
[JsonSerializable(typeof(CheckoutSessionResponse))]
[JsonSerializable(typeof(SubscriptionPortalRequest))]
[JsonSerializable(typeof(SubscriptionPortalResponse))]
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
[JsonSerializable(typeof(Entitlement))]
[JsonSerializable(typeof(ErrorBody))]
[JsonSerializable(typeof(RedeemInstallTokenRequest))]
[JsonSerializable(typeof(CreateInstallTokenRequest))]
[JsonSerializable(typeof(RevokeInstallTokenRequest))]
[JsonSerializable(typeof(RevokeInstallTokenResponse))]
[JsonSerializable(typeof(InstallTokenListWire))]
[JsonSerializable(typeof(BravelyInstallTokenSummary))]
[JsonSerializable(typeof(BravelyCreatedInstallToken))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext
{
}
