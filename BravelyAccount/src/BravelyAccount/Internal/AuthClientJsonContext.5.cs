/*
 * Declares the System.Text.Json source-generated serialization context for the account client's
 * HTTP request, response, error and entitlement types. Each JsonSerializable attribute makes the
 * generator emit compile-time metadata for that type, so these types can be serialized and
 * deserialized without runtime reflection. The class is partial because the generator writes the
 * other half, including a static Default instance and one JsonTypeInfo property per listed type.
 */
namespace BravelyAccount.Internal;

// Metadata is generated only for the types listed here and the types reachable through their
// members, so serializing or deserializing a new request or response type through this context
// fails until it gets its own attribute. The list mixes types the client sends (the Request
// types), types it reads back (Wire, Response, ErrorBody), and public result types such as
// BravelyAccount and Entitlement. Listing a type more than once, or naming two types with the same
// simple name, can cause generator conflicts.
[System.Text.Json.Serialization.JsonSerializable(typeof(ExchangeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RefreshRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CheckoutRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SubscriptionPortalRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AppDataTokenRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AppDataTokenResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateCodeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateCodeResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StartTrialRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StartTrialV2Request))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ExtendTrialRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrialEnvelopeWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrialStatus))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OnboardingPassRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OnboardingPassWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OnboardingPassState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SelfClaimRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SelfClaimWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DownloadEmailRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrialGrantWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClaimConsumeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClaimConsumeWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClaimWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClaimsPolicyWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ErrorBody))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RedeemInstallTokenRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateInstallTokenRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RevokeInstallTokenRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RevokeInstallTokenResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(InstallTokenListWire))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BravelyInstallTokenSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BravelyCreatedInstallToken))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BasResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BravelyAccount))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EntitlementSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActiveEntitlementDetail))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccountEntitlements))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AppEntitlement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CheckoutSessionResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SubscriptionPortalResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Entitlement))]
internal sealed partial class AuthClientJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
