using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>
/// Source-generated <see cref="System.Text.Json.Serialization.JsonSerializerContext"/>
/// for the on-disk entitlement cache payload.
///
/// The cache's <see cref="EntitlementCache.CachePayload"/> uses an explicit
/// <see cref="System.Text.Json.Serialization.JsonPropertyNameAttribute"/>
/// per field ("app_slug", "entitlements", "cached_at", "dpop_jkt", "sig",
/// "trial", "onboarding_pass", "ba_id") and init-only properties. The
/// source generator reads those attributes at compile time, so the cache
/// hydrate path can use
/// <c>JsonSerializer.Deserialize&lt;CachePayload&gt;(bytes, ctx.CachePayload)</c>
/// instead of reflection-based deserialization.
///
/// <para>
/// <b>Naming policy.</b> Default <see cref="JsonSerializerOptions"/>.
/// The names written to disk come from the
/// <c>[JsonPropertyName]</c> attributes on
/// <see cref="EntitlementCache.CachePayload"/> and the types it holds.
/// </para>
/// </summary>
[JsonSerializable(typeof(EntitlementCache.CachePayload))]
internal sealed partial class EntitlementCacheJsonContext : JsonSerializerContext
{
}
