namespace BravelyAccount.Onboarding;

/// <summary>
/// The onboarding journey's analytics events (POST /api/analytics/events). Emitting never throws;
/// the manager queues each event and sends it once a session is at hand.
/// </summary>
public sealed partial class BravelyJourney
{
    private static readonly IReadOnlyDictionary<string, object?> NoProps = new Dictionary<string, object?>();

    private readonly Action<string, IReadOnlyDictionary<string, object?>> send;

    internal BravelyJourney(Action<string, IReadOnlyDictionary<string, object?>> send)
    {
        this.send = send;
    }

    /// <summary>
    /// Top-level fields of the journey wire body; a caller property under one of these names is
    /// dropped so it cannot overwrite them.
    /// </summary>
    public static IReadOnlySet<string> ReservedProps { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "app_slug", "event", "platform", "install_id", "app_version", "lib_version", "client_ts", "properties" };

    public void EmitSignInCompleted(string? provider) =>
        Emit("sign_in_completed", provider is null ? NoProps : new Dictionary<string, object?> { ["provider"] = provider });

    public void EmitTrialStarted(string? kind) =>
        Emit("trial_started", kind is null ? NoProps : new Dictionary<string, object?> { ["kind"] = kind });

    private void Emit(string step, IReadOnlyDictionary<string, object?> props)
    {
        try
        {
            send(step, props);
        }
        catch (Exception)
        {
            // The journey is best effort and never fails its caller.
        }
    }
}
