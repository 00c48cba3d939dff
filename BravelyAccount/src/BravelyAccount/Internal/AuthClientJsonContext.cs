#pragma warning disable CS1591
#nullable enable

using BravelyAccount.Internal;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal
{
    // Source-generated System.Text.Json metadata: each attribute makes the generator emit
    // serialization code for that type at compile time, along with the types its properties reach.
    // A type that is neither listed nor reachable from a listed type has no metadata here.
    // Serializing it through this context fails at run time instead of falling back to reflection,
    // so every new request or response type needs its own attribute.
    // Wire names are snake_case; an explicit [JsonPropertyName] still wins.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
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
}
