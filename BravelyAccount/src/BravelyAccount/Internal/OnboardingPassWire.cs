using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// Wire shapes for the onboarding pass endpoint. Kept separate from
// the public POCO so the public surface stays decoupled from wire details.

internal sealed class OnboardingPassRequest
{
    public OnboardingPassRequest(string AppSlug, string Platform, string InstallId)
    {
        this.AppSlug = AppSlug;
        this.Platform = Platform;
        this.InstallId = InstallId;
    }

    [JsonPropertyName("app_slug")]
    public string AppSlug { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; }

    /// <summary>
    /// When no install id is known, the key is left out entirely rather than sent as null.
    /// </summary>
    [JsonPropertyName("install_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string InstallId { get; init; }
}

/// <summary>
/// Responses wrap the state in a "pass" object; read the Pass property, not the root.
/// </summary>
internal sealed class OnboardingPassWire
{
    public OnboardingPassWire(OnboardingPassState Pass)
    {
        this.Pass = Pass;
    }

    [JsonPropertyName("pass")]
    public OnboardingPassState Pass { get; init; }
}
