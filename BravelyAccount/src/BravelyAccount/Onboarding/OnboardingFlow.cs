using System.Globalization;
using System.Text;
using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>The app's onboarding, defined as data: who it is for, its promise and the walkthrough.</summary>
public sealed class OnboardingConfig
{
    public required string AppSlug { get; init; }
    public required string AppName { get; init; }
    public string? Promise { get; init; }
    public AppValueType ValueType { get; init; }
    public IReadOnlyList<ExperienceStep> Steps { get; init; } = Array.Empty<ExperienceStep>();

    /// <summary>The app's logo lockup, handed through to the host as it came.</summary>
    public object? Lockup { get; init; }

    public bool ShowGuarantee { get; init; }
    public bool OfferSetupsOnDesktop { get; init; }
}

/// <summary>What the app tells the walkthrough happened (for example "first_task"); guided steps wait on these.</summary>
public sealed class OnboardingSignals
{
    public event Action<string>? Fired;

    public void Fire(string signal) => Fired?.Invoke(signal);
}

public sealed record OnboardingRunResult(OnboardingRunOutcome Outcome, OnboardingState State);

/// <summary>
/// Runs the first-run walkthrough through the host, one step at a time, keeping its progress in
/// the state store so a later run goes on where this one stopped. A step is done when the host
/// answers Completed or, for a guided step, when its success signal fires; an optional step
/// may be skipped, while a skipped required step leaves onboarding open for the next run.
/// </summary>
public sealed class OnboardingFlow
{
    private const string NudgeKey = "trial_nudge.v1";

    private readonly OnboardingConfig config;
    private readonly IOnboardingHost host;
    private readonly OnboardingSignals? signals;
    private readonly BravelyJourney journey;
    private readonly IOnboardingStateStore store;
    private readonly IBravelyStorage? storage;
    private Func<ExperienceStep, bool> optional = _ => false;
    private DateTimeOffset? lastNudge;
    private int appLanded;

    public OnboardingFlow(OnboardingConfig config, IOnboardingHost host, OnboardingSignals? signals,
        BravelyJourney journey, IOnboardingStateStore store, IBravelyStorage? storage)
    {
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.signals = signals;
        this.journey = journey ?? throw new ArgumentNullException(nameof(journey));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.storage = storage;
    }

    public OnboardingFlow StepsOptionalWhen(Func<ExperienceStep, bool> predicate)
    {
        optional = predicate ?? throw new ArgumentNullException(nameof(predicate));
        return this;
    }

    /// <summary>
    /// Presents every step not yet done or skipped. Empty when there is nothing to run; Aborted
    /// when the host or the token ends the run, with the step it stood at saved.
    /// </summary>
    public async Task<OnboardingRunResult> RunAsync(CancellationToken ct = default)
    {
        var state = await store.LoadAsync(ct).ConfigureAwait(false);
        var pending = config.Steps
            .Where(s => !state.CompletedStepIds.Contains(s.Id) && !state.SkippedStepIds.Contains(s.Id))
            .ToList();
        if (state.OnboardingCompleted || pending.Count == 0)
            return new OnboardingRunResult(OnboardingRunOutcome.Empty, state);

        if (state.StartedAt is null)
        {
            state = state with { StartedAt = DateTimeOffset.UtcNow };
            journey.EmitOnboarding("onboarding_started", null);
        }
        host.Resize(OnboardingStepSize.Experience);
        foreach (var step in pending)
        {
            state = state with { CurrentStep = step.Id };
            await store.SaveAsync(state, ct).ConfigureAwait(false);
            ExperienceStepOutcome outcome;
            try { outcome = await PresentAsync(step, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { outcome = ExperienceStepOutcome.Aborted; }
            if (outcome == ExperienceStepOutcome.Aborted || ct.IsCancellationRequested)
                return new OnboardingRunResult(OnboardingRunOutcome.Aborted, state);

            if (outcome == ExperienceStepOutcome.Completed)
                state = state with { CompletedStepIds = state.CompletedStepIds.Append(step.Id).ToList() };
            else if (optional(step))
                state = state with { SkippedStepIds = state.SkippedStepIds.Append(step.Id).ToList() };
            journey.EmitOnboarding(outcome == ExperienceStepOutcome.Completed ? "experience_step_completed" : "experience_step_skipped", step.Id);
        }

        var done = config.Steps.All(s => state.CompletedStepIds.Contains(s.Id) || state.SkippedStepIds.Contains(s.Id));
        state = state with { CurrentStep = null, OnboardingCompleted = done };
        await store.SaveAsync(state, ct).ConfigureAwait(false);
        host.Dismiss();
        if (done) journey.EmitOnboarding("onboarding_completed", null);
        return new OnboardingRunResult(OnboardingRunOutcome.Completed, state);
    }

    /// <summary>Stamps the welcome as seen.</summary>
    public async Task MarkFirstRunCompletedAsync(CancellationToken ct = default)
    {
        var state = await store.LoadAsync(ct).ConfigureAwait(false);
        if (!state.FirstRunCompleted)
            await store.SaveAsync(state with { FirstRunCompleted = true }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// True (and recorded) when a trial has run the cadence's age and no nudge showed within its
    /// interval; the record is kept in the device's store when the flow has one.
    /// </summary>
    public async Task<bool> ShouldShowTrialNudgeAsync(DateTimeOffset? trialStartedAt, ResolvedOfferScreens.NudgeCadence cadence)
    {
        ArgumentNullException.ThrowIfNull(cadence);
        var now = DateTimeOffset.UtcNow;
        if (trialStartedAt is not { } started || now - started < cadence.AfterTrialAge) return false;
        if (storage is not null
            && await storage.GetSecretAsync(NudgeKey).ConfigureAwait(false) is { } bytes
            && DateTimeOffset.TryParse(Encoding.UTF8.GetString(bytes), CultureInfo.InvariantCulture, DateTimeStyles.None, out var stored))
            lastNudge = stored;
        if (lastNudge is { } last && now - last < cadence.Every) return false;
        lastNudge = now;
        if (storage is not null)
            await storage.SetSecretAsync(NudgeKey, Encoding.UTF8.GetBytes(now.ToString("O", CultureInfo.InvariantCulture))).ConfigureAwait(false);
        return true;
    }

    /// <summary>Sends the app_landed event once per launch, with the access the person landed with.</summary>
    public Task TryEmitAppLandedAsync(AccessState access)
    {
        ArgumentNullException.ThrowIfNull(access);
        if (Interlocked.Exchange(ref appLanded, 1) == 0)
            journey.EmitOnboarding("app_landed", null, access.WireValue);
        return Task.CompletedTask;
    }

    private async Task<ExperienceStepOutcome> PresentAsync(ExperienceStep step, CancellationToken ct)
    {
        var context = new ExperienceStepContext(step);
        if (step is not GuidedExperienceStep guided || signals is null)
            return await host.PresentAsync(context, ct).ConfigureAwait(false);

        var succeeded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFired(string signal)
        {
            if (string.Equals(signal, guided.SuccessSignal, StringComparison.Ordinal)) succeeded.TrySetResult();
        }
        signals.Fired += OnFired;
        try
        {
            var presented = host.PresentAsync(context, ct);
            if (await Task.WhenAny(presented, succeeded.Task).ConfigureAwait(false) == presented)
                return await presented.ConfigureAwait(false);
            await host.ShowSuccessBeatAsync(context, ct).ConfigureAwait(false);
            if (guided.AutoAdvancesOnSuccessSignal) return ExperienceStepOutcome.Completed;
            // The step is done; the person's own answer only matters when it ends the run.
            return await presented.ConfigureAwait(false) == ExperienceStepOutcome.Aborted
                ? ExperienceStepOutcome.Aborted
                : ExperienceStepOutcome.Completed;
        }
        finally
        {
            signals.Fired -= OnFired;
        }
    }
}
