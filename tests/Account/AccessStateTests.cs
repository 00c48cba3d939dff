/*
 * Checks how AccessState.Derive turns entitlement snapshots, trial times, aged-out evidence and
 * onboarding passes into an access kind and a usable flag. It also checks which of two trial
 * records BravelyAccountManager.ResolveTrial returns. Most tests go through FromServer, which
 * parses a JSON entitlements body for the "privabex" slug at a given instant and then derives
 * state. Every time comes from the fixed Now field, never from the machine clock.
 */
using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class AccessStateTests
{
    /// <summary>
    /// Trial ends and pass expiries are computed from this fixed instant, so results do not depend
    /// on when the tests run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only agedOut varies between callers; the last two arguments of FromEntitlementsResponse are
    /// always null and false here.
    /// </summary>
    private static AccessState FromServer(string json, DateTimeOffset now, bool agedOut = false) =>
        AccessState.Derive(AccessStateInputs.FromEntitlementsResponse(json, "privabex", now, agedOut, null, false));

    private const string Unpaid = """{"bravely_account_id":"a1","app_slug":"privabex","active":false,"active_entitlements":[],"trial":null}""";

    /// <summary>
    /// The paid snapshot names the pro key in both lists; the tests below change only its top-level
    /// active flag by string replacement.
    /// </summary>
    private const string Paid = """
        {"bravely_account_id":"a1","app_slug":"privabex","active":true,"active_entitlements":["privabex_pro"],
         "active_entitlement_details":[{"lookup_key":"privabex_pro","store":"paddle"}]}
        """;

    [TestMethod]
    public void UnpaidSnapshot_GivesNoAccess()
    {
        var state = FromServer(Unpaid, Now);

        Assert.AreEqual(AccessStateKind.Unentitled, state.Kind);
        Assert.IsFalse(state.IsUsable);
    }

    [TestMethod]
    public void PaidSnapshot_GivesAccess_OnlyWhileTheServerSaysActive()
    {
        Assert.AreEqual(AccessStateKind.Entitled, FromServer(Paid, Now).Kind);
        Assert.IsTrue(FromServer(Paid, Now).IsUsable);
        // The entitlement list still names the pro key after the replacement, yet the result is
        // Unentitled, so the top-level active flag decides.
        Assert.AreEqual(AccessStateKind.Unentitled, FromServer(Paid.Replace("\"active\":true", "\"active\":false"), Now).Kind);
        // An active body whose only key is "bravely_premium" is still Entitled, so the key does
        // not have to match the app slug.
        Assert.AreEqual(AccessStateKind.Entitled,
            FromServer("""{"bravely_account_id":"a1","app_slug":"privabex","active":true,"active_entitlements":["bravely_premium"]}""", Now).Kind);
    }

    [TestMethod]
    public void ActiveTrial_GivesAccessUntilItsEnd_AndNoneAfter()
    {
        var end = Now.AddHours(1);
        // The triple-dollar raw string keeps single JSON braces literal and interpolates only
        // {{{...}}}; the O format writes round-trip ISO timestamps. The trial started 24 hours
        // before end, and end is Now plus one hour.
        var json = $$$"""
            {"bravely_account_id":"a1","app_slug":"privabex","active":true,"active_entitlements":["privabex_pro"],
             "active_entitlement_details":[{"lookup_key":"privabex_pro","expires_at":"{{{end:O}}}"}],
             "trial":{"active":true,"kind":"no_cc_24h","started_at":"{{{end.AddHours(-24):O}}}","expires_at":"{{{end:O}}}"}}
            """;

        var during = FromServer(json, Now);
        Assert.AreEqual(AccessStateKind.TrialActive, during.Kind);
        Assert.IsTrue(during.IsUsable);
        // Remaining counts down to the trial end: end is Now + 1h, so Remaining(Now) is exactly
        // one hour.
        Assert.AreEqual(TimeSpan.FromHours(1), during.Remaining(Now));

        // Deriving at exactly the end instant already gives TrialExpired, and Remaining is zero
        // rather than negative.
        var after = FromServer(json, end);
        Assert.AreEqual(AccessStateKind.TrialExpired, after.Kind);
        Assert.IsFalse(after.IsUsable);
        Assert.AreEqual(TimeSpan.Zero, after.Remaining(end));
    }

    [TestMethod]
    public void TrialWithoutAnEnd_IsNotTrusted()
    {
        // The trial says active but carries neither a start nor an expiry time.
        var json = """{"bravely_account_id":"a1","app_slug":"privabex","active":false,"trial":{"active":true,"kind":"no_cc_24h"}}""";

        Assert.IsFalse(FromServer(json, Now).IsUsable);
    }

    [TestMethod]
    public void AgedOrMissingEvidence_GivesNoAccess()
    {
        // Aged-out evidence gives ReconnectRequired even for a snapshot that would otherwise be
        // Entitled.
        var aged = FromServer(Paid, Now, agedOut: true);
        Assert.AreEqual(AccessStateKind.ReconnectRequired, aged.Kind);
        Assert.IsFalse(aged.IsUsable);

        // Inputs with no entitlements and without Resolved set give Unknown rather than
        // Unentitled.
        Assert.AreEqual(AccessStateKind.Unknown, AccessState.Derive(new AccessStateInputs { Now = Now, AppSlug = "privabex" }).Kind);
    }

    [TestMethod]
    public void OnboardingPass_GivesAccessWhileRunning()
    {
        // The pass runs for 30 minutes after Now, with an empty entitlement list and Resolved set.
        var inputs = new AccessStateInputs
        {
            Now = Now,
            AppSlug = "privabex",
            Entitlements = [],
            OnboardingPass = new BravelyAccount.Internal.OnboardingPassState(true, Now.AddMinutes(30)),
            Resolved = true,
        };

        Assert.AreEqual(AccessStateKind.OnboardingPass, AccessState.Derive(inputs).Kind);
        // One hour later the pass has run out; because Resolved is set and the list is empty, the
        // result is Unentitled, not Unknown.
        Assert.AreEqual(AccessStateKind.Unentitled, AccessState.Derive(inputs with { Now = Now.AddHours(1) }).Kind);
    }

    [TestMethod]
    public void ResolveTrial_KeepsATrustedTrialAgainstOlderEvidenceOnly()
    {
        // This trial is running: it started an hour ago and has 23 hours left.
        var running = new TrialStatus { Active = true, Kind = "no_cc_24h", StartedAt = Now.AddHours(-1), ExpiresAt = Now.AddHours(23) };
        // This record is the same trial marked inactive, with a start three hours before Now.
        var older = running with { Active = false, StartedAt = Now.AddHours(-3) };

        // With a null first argument, the second trial is returned as is.
        Assert.AreSame(running, BravelyAccountManager.ResolveTrial(null, running, null, Now));
        // With the third argument two hours before Now, the first trial is kept, both when the
        // second is null and when it is the older inactive record.
        Assert.AreSame(running, BravelyAccountManager.ResolveTrial(running, null, Now.AddHours(-2), Now));
        Assert.AreSame(running, BravelyAccountManager.ResolveTrial(running, older, Now.AddHours(-2), Now));
        // When the third argument equals Now, the second record is returned instead of the running
        // one.
        Assert.AreSame(older, BravelyAccountManager.ResolveTrial(running, older, Now, Now));
    }
}
