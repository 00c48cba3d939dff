/*
 * Checks OnboardingFlow as it drives steps through a scripted host and saves progress with
 * BravelyOnboardingStateStore over FileStorage in a per-test temporary directory. Store() builds a
 * new store on each call over the same directory, so a reload reads what an earlier flow saved.
 * The tests cover resuming after an abort, optional versus required skips, guided steps finished
 * by a signal, and resetting walkthrough progress when the account changes.
 */
using BravelyAccount;
using BravelyAccount.Onboarding;
using static BravelyAccount.Onboarding.ExperienceStepOutcome;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class OnboardingFlowTests
{
    private DirectoryInfo dir = null!;

    [TestInitialize]
    public void Init() => dir = Directory.CreateTempSubdirectory();

    [TestCleanup]
    public void Cleanup() => dir.Delete(true);

    /// <summary>Answers each presented step from a script; a null answer never comes.</summary>
    private sealed class ScriptedHost(params ExperienceStepOutcome?[] answers) : IOnboardingHost
    {
        /// <summary>
        /// Step ids are kept in the order shown; their count also indexes the next scripted answer.
        /// </summary>
        public readonly List<string> Presented = new();
        /// <summary>
        /// With RunContinuationsAsynchronously, the waiting test does not resume inline inside
        /// PresentAsync.
        /// </summary>
        public readonly TaskCompletionSource FirstPresented = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int SuccessBeats;
        public void Resize(OnboardingStepSize size) { }
        public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
        {
            // The indexer throws if more steps are shown than answers were scripted.
            var answer = answers[Presented.Count];
            Presented.Add(context.Step.Id);
            FirstPresented.TrySetResult();
            // A null answer returns a task that never completes, so the step can only end some
            // other way, such as a signal.
            return answer is { } a ? Task.FromResult(a) : new TaskCompletionSource<ExperienceStepOutcome>().Task;
        }
        public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) { SuccessBeats++; return Task.CompletedTask; }
        public AnchorRect? AnchorFrame(AnchorRef anchor) => null;
        public void Dismiss() { }
    }

    private static OnboardingConfig Config(params ExperienceStep[] steps) => new() { AppSlug = "privabex", AppName = "Todoing.ly", Steps = steps };

    private static readonly OnboardingConfig Cards = Config(
        ExperienceStep.Card("a", "A", "a"), ExperienceStep.Card("b", "B", "b"), ExperienceStep.Card("c", "C", "c"));

    private IOnboardingStateStore Store() => new BravelyOnboardingStateStore(new FileStorage("privabex", dir.FullName));

    /// <summary>
    /// Each journey event's step name is recorded when a list is given.
    /// </summary>
    private static BravelyJourney Journey(List<string>? events = null) => new((step, _) => events?.Add(step));

    [TestMethod]
    public async Task RunMovesThroughTheStepsAndGoesOnAfterAReload()
    {
        var events = new List<string>();
        // The first run completes step a and aborts at step b.
        var first = new OnboardingFlow(Cards, new ScriptedHost(Completed, Aborted), null, Journey(events), Store(), null);
        Assert.AreEqual(OnboardingRunOutcome.Aborted, (await first.RunAsync()).Outcome);

        var reloaded = await Store().LoadAsync();
        // After the abort, only a is completed and b is current.
        CollectionAssert.AreEqual(new[] { "a" }, reloaded.CompletedStepIds.ToList());
        Assert.AreEqual("b", reloaded.CurrentStep);
        Assert.IsFalse(reloaded.OnboardingCompleted);

        var host = new ScriptedHost(Completed, Skipped);
        // The second run resumes at b, and only c is optional.
        var second = new OnboardingFlow(Cards, host, null, Journey(events), Store(), null).StepsOptionalWhen(s => s.Id == "c");
        var result = await second.RunAsync();
        CollectionAssert.AreEqual(new[] { "b", "c" }, host.Presented);
        Assert.AreEqual(OnboardingRunOutcome.Completed, result.Outcome);
        Assert.IsTrue((await Store().LoadAsync()).OnboardingCompleted);
        CollectionAssert.AreEqual(new[] { "c" }, (await Store().LoadAsync()).SkippedStepIds.ToList());
        // Once completed, a further run presents nothing and reports Empty.
        Assert.AreEqual(OnboardingRunOutcome.Empty, (await second.RunAsync()).Outcome);
        // The started and completed events fire once each across both runs.
        Assert.AreEqual(1, events.Count(e => e == "onboarding_started"));
        Assert.AreEqual(1, events.Count(e => e == "onboarding_completed"));
    }

    [TestMethod]
    public async Task ASkippedRequiredStepLeavesOnboardingOpenForTheNextRun()
    {
        // Required step b is skipped, yet this run still reports Completed.
        var flow = new OnboardingFlow(Cards, new ScriptedHost(Completed, Skipped, Completed), null, Journey(), Store(), null);
        Assert.AreEqual(OnboardingRunOutcome.Completed, (await flow.RunAsync()).Outcome);

        var host = new ScriptedHost(Completed);
        // The next run presents only b, and completing it closes onboarding.
        var state = (await new OnboardingFlow(Cards, host, null, Journey(), Store(), null).RunAsync()).State;
        CollectionAssert.AreEqual(new[] { "b" }, host.Presented);
        Assert.IsTrue(state.OnboardingCompleted);
    }

    [TestMethod]
    public async Task AGuidedStepIsDoneWhenItsSignalFires()
    {
        var signals = new OnboardingSignals();
        // This guided step advances by itself when the "first_task" signal fires.
        var config = Config(ExperienceStep.Guided("first-task", "T", "b", new AnchorRef("quick_add"), "first_task", autoAdvancesOnSuccessSignal: true));
        var host = new ScriptedHost(new ExperienceStepOutcome?[] { null });
        var run = new OnboardingFlow(config, host, signals, Journey(), Store(), null).RunAsync();
        // The test waits until the step is presented so the signal is not fired before anyone
        // listens; the 30-second timeout stops a hang.
        await host.FirstPresented.Task.WaitAsync(TimeSpan.FromSeconds(30));

        signals.Fire("first_task");
        Assert.IsTrue((await run.WaitAsync(TimeSpan.FromSeconds(30))).State.OnboardingCompleted);
        // The success beat is shown exactly once.
        Assert.AreEqual(1, host.SuccessBeats);
    }

    [TestMethod]
    public async Task AnotherAccountStartsTheWalkthroughOverButKeepsTheWelcome()
    {
        var store = Store();
        // This progress is saved before any account is set.
        await store.SaveAsync(OnboardingState.Empty with { FirstRunCompleted = true, CompletedStepIds = ["a"] });
        await store.SetAccountAsync("acct-1");
        // The first account takes over that progress.
        Assert.AreEqual(1, (await store.LoadAsync()).CompletedStepIds.Count, "progress before sign-in goes to the account");

        // A second account clears the completed steps but keeps FirstRunCompleted.
        await store.SetAccountAsync("acct-2");
        var state = await store.LoadAsync();
        Assert.IsTrue(state.FirstRunCompleted);
        Assert.AreEqual(0, state.CompletedStepIds.Count);
    }
}
