/*
 * Registers the request, response and wire types exchanged with the account service for
 * System.Text.Json source generation. Each JsonSerializable attribute makes the generator emit
 * compile-time serialization metadata for that type and for the types of its members. The metadata
 * is exposed through AuthClientJsonContext, so serializing through this context needs no runtime
 * reflection. A type that is serialized through this context but is not reachable from these
 * attributes gets no generated metadata and cannot be handled by the context.
 */
using System.Text.Json.Serialization;
using BravelyAccount.Internal.Dto.Admin;
using BravelyAccount.Internal.Dto.AppData;
using BravelyAccount.Internal.Dto.Auth;
using BravelyAccount.Internal.Dto.Entitlements;
using BravelyAccount.Internal.Dto.Install;
using BravelyAccount.Internal.Dto.Onboarding;
using BravelyAccount.Internal.Dto.Trials;
using BravelyAccount.Internal.Dto.Web;

namespace BravelyAccount.Internal;

// The class is partial because the source generator supplies its generated members, including its
// constructor and type-info properties, in another part of the same class. A new DTO must be added
// here before the client can serialize it through this context.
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
// Bravely account install token issuance.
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
