namespace BravelyAccount.Onboarding;

/// <summary>
/// The onboarding journey's analytics events (POST /api/analytics/events).
/// </summary>
public sealed partial class BravelyJourney
{
    /// <summary>
    /// Top-level fields of the journey wire body; a caller property under one of these names is
    /// dropped so it cannot overwrite them.
    /// </summary>
    public static IReadOnlySet<string> ReservedProps { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "app_slug", "event", "platform", "install_id", "app_version", "lib_version", "client_ts", "properties" };
}
