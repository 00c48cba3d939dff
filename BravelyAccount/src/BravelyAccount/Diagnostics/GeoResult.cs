using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

/// <summary>The body the region lookup returns: the country and whether it is in the EU.</summary>
public sealed record GeoResult([property: JsonPropertyName("country")] string Country, [property: JsonPropertyName("eu")] bool Eu);
