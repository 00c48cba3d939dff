using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>
/// Reads active_entitlement_details item by item: an entry that does not bind (for example one
/// without lookup_key) is skipped instead of failing the whole snapshot. Null reads as empty.
/// </summary>
internal sealed class ActiveEntitlementDetailListConverter : JsonConverter<IReadOnlyList<ActiveEntitlementDetail>>
{
    public override IReadOnlyList<ActiveEntitlementDetail> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return Array.Empty<ActiveEntitlementDetail>();
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return Array.Empty<ActiveEntitlementDetail>();
        }

        var list = new List<ActiveEntitlementDetail>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            using var item = JsonDocument.ParseValue(ref reader);
            try
            {
                if (item.RootElement.Deserialize(AuthClientJsonContext.Default.ActiveEntitlementDetail) is { } detail)
                    list.Add(detail);
            }
            catch (JsonException)
            {
                // A malformed entry is dropped; the others still count.
            }
        }

        return list;
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<ActiveEntitlementDetail> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var detail in value)
            JsonSerializer.Serialize(writer, detail, AuthClientJsonContext.Default.ActiveEntitlementDetail);
        writer.WriteEndArray();
    }
}
