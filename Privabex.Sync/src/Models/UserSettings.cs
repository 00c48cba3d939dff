using System.Text.Json.Serialization;

namespace Privabex.Sync.Models;

/// <summary>
/// The account's roaming settings row. Null is "no preference": RoamingSettings and the readers
/// apply the shipped default. A write carries only the edited field and a fresh updatedAt.
/// </summary>
public sealed class UserSettings
{
    /// <summary>The reminder lead (minutes) when the account has none.</summary>
    public const int DefaultRiskTolerancePercent = 0;

    public DateTimeOffset? UpdatedAt { get; set; }
    public string? DisplayName { get; set; }
    public string? Theme { get; set; }
    /// <summary>The theme key older clients write; written alongside Theme.</summary>
    public string? LegacyAppTheme { get; set; }
    public string? AppearanceMode { get; set; }
    public string? AppIcon { get; set; }
    public bool? Use24HourTime { get; set; }
    public bool? ShowUpcomingTasks { get; set; }
    public bool? ShowNoDateTasks { get; set; }
    public bool? ShowInboxToast { get; set; }
    public bool? SmartInputEnabled { get; set; }
    public bool? AllowNewFriends { get; set; }
    public int? UpcomingDays { get; set; }
    public int? DefaultReminderMinutes { get; set; }
    public int? RiskTolerancePercent { get; set; }
    public bool? DailyDigest1Enabled { get; set; }
    public int? DailyDigest1Hour { get; set; }
    public int? DailyDigest1Minute { get; set; }
    public bool? DailyDigest2Enabled { get; set; }
    public int? DailyDigest2Hour { get; set; }
    public int? DailyDigest2Minute { get; set; }
    public bool? DailyDigest3Enabled { get; set; }
    public int? DailyDigest3Hour { get; set; }
    public int? DailyDigest3Minute { get; set; }
    public string? FriendCode { get; set; }

    /// <summary>The theme to show: Theme, else the legacy key.</summary>
    [JsonIgnore]
    public string? ResolvedTheme => Theme ?? LegacyAppTheme;
}
