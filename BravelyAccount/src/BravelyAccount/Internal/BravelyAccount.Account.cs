using System.Net.Http;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>
/// Wire-shape of the JSON response to <c>POST /api/bravelyaccount/basQuery</c>.
/// </summary>
public sealed class BasResponse
{
    // `public` (NEW D3) so source-gen seriailzes BasResponse properly.

    [JsonPropertyName("require_2fa")]
    public bool Require2fa { get; set; }
}

/// <summary>
/// Public account view.
/// </summary>
public sealed class BravelyAccount
{
    /// <summary>
    /// DisplayName is optional and stays null when not supplied.
    /// </summary>
    public BravelyAccount(string id, string email, bool twoFactorEnabled, string? displayName = null)
    {
        Id = id;
        Email = email;
        TwoFactorEnabled = twoFactorEnabled;
        DisplayName = displayName;
    }

    /// <summary>
    /// Account id; the properties are set only by the constructor.
    /// </summary>
    public string Id { get; }

    public string? DisplayName { get; }

    public string Email { get; }

    public bool TwoFactorEnabled { get; }
}
