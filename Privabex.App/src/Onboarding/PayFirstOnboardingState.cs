using Privabex.App.Logging;
using Privabex.App.Services;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privabex.App.Onboarding;

/// <summary>
/// Local pay-first onboarding state for the Desktop app. It is intentionally small:
/// launch can read this without calling Bravely Account. It carries the pending first-wall
/// purchase in onboarding-state.json.
/// </summary>
public sealed class PayFirstOnboardingState
{
    /// <summary>
    /// Read on every access, so the path follows AppPaths.ConfigDir if it changes.
    /// </summary>
    private static string StatePath =>
        Path.Combine(AppPaths.ConfigDir, "onboarding-state.json");

    /// <summary>
    /// Claim token still to be redeemed for a first-wall paid result.
    /// </summary>
    public string? PendingClaimToken { get; set; }

    /// <summary>
    /// The provisional account id the purchase was started under, when it was started
    /// without a signed-in account. Absent for purchases started signed in.
    /// </summary>
    public string? PendingProvisionalId { get; set; }

    /// <summary>
    /// The offer slot the pending purchase bought, persisted alongside the token and the
    /// provisional id.
    /// </summary>
    public string? PendingOfferSlot { get; set; }

    /// <summary>
    /// Kept out of the JSON since it is derived from the token alone; a provisional id or slot
    /// without a token is not a pending purchase.
    /// </summary>
    [JsonIgnore]
    public bool HasPendingPurchase => !string.IsNullOrEmpty(PendingClaimToken);

    /// <summary>
    /// Loads onboarding state from disk. Returns default state when missing or unreadable;
    /// does not create config dirs.
    /// </summary>
    public static PayFirstOnboardingState Load()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var json = File.ReadAllText(StatePath);
                var loaded = JsonSerializer.Deserialize<PayFirstOnboardingState>(json, JsonOptions);
                if (loaded is not null)
                    return loaded;
            }
        }
        catch
        {
            // Bad JSON returns default state rather than surfacing a crash.
        }

        return new PayFirstOnboardingState();
    }

    /// <summary>
    /// Writes onboarding state. Creates the config dir as needed; logs but never throws on I/O failure.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.ConfigDir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            // The file is overwritten whole; a write that fails partway is read back next launch
            // as default state.
            File.WriteAllText(StatePath, json);
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(PayFirstOnboardingState), "Save: onboarding state write failed; pending claim token may not persist.", ex);
        }
    }

    /// <summary>
    /// Clears the pending purchase fields only and saves.
    /// </summary>
    public void ClearPendingPurchase()
    {
        PendingClaimToken = null;
        PendingProvisionalId = null;
        PendingOfferSlot = null;
        Save();
    }

    /// <summary>
    /// Null fields are left out, so a cleared purchase writes an object with no pending keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
