/*
 * Signs a user in by getting an authorization code from a caller-supplied delegate, exchanging it
 * through the auth client, saving the resulting session, and then setting the account,
 * entitlements and activation state. The run holds an exclusive session operation tied to the
 * sign-out generation captured at entry, and releases it in the outer finally. A sign-out seen in
 * process or in durable storage ends the sign-in with an InvalidOperationException. Other failures
 * either restore the prior state or mark the manager Failed.
 */
namespace BravelyAccount;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using global::BravelyAccount.Internal;
using global::BravelyAccount.Offer;
using global::BravelyAccount.Onboarding;

public sealed partial class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    // Closure classes of another build of this class stand in
    // BravelyAccountManager.Scopes.OtherVersion.cs, out of the build: nothing refers to them.

    private async Task<BravelyAccount> SignInCoreAsync(Func<CancellationToken, Task<SignInCode>> obtainCode, string journeyProvider, Func<Exception, bool> returnsToPriorState, CancellationToken ct)
    {
        long generation = SignOutGenerationNow;
        // When entry is refused this throws before the try block, so EndSessionOperationAsync is
        // only reached for an operation that was actually entered.
        if (!await TryEnterSessionOperationAsync(generation, ct, "sign_in").ConfigureAwait(false))
        {
            throw new InvalidOperationException("Another sign-in or restore is still in progress.");
        }
        // Captured before SignIn states are set, so the returnsToPriorState catch can put them
        // back.
        State priorState = CurrentState;
        ActivationState priorActivation = ActivationState;
        try
        {
            try
            {
                SetStateForOperation(State.SigningIn);
                SetActivationForOperation(ActivationState.PendingUserAction);
                // Read before the exchange so a durable sign-out recorded while the code was
                // obtained or exchanged can be found. A null read skips that check.
                Dictionary<string, byte[]> revisionBefore = await ReadDurableRevisionAsync(ct).ConfigureAwait(false);
                SignInCode code = await obtainCode(ct).ConfigureAwait(false);
                ThrowIfSignedOutSince(generation);
                // A blank or whitespace InstallId is sent as null.
                BasResponse response = await authClient.ExchangeAuthCodeAsync(code.Code, code.CodeVerifier, ct, code.RedirectUri, string.IsNullOrWhiteSpace(InstallId) ? null : InstallId).ConfigureAwait(false);
                ThrowIfSignedOutSince(generation);
                if (revisionBefore != null)
                {
                    Dictionary<string, byte[]> revisionAfter = await ReadDurableRevisionAsync(ct).ConfigureAwait(false);
                    if (revisionAfter != null && SignedOutSince(revisionBefore, revisionAfter))
                    {
                        BravelyLog.Event(logger, BravelyLogLevel.Info, "session.sign_in_ended_by_sign_out", new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "/api/app-sessions/exchange" });
                        throw new InvalidOperationException("A sign-out on this device ended this sign-in before it completed.");
                    }
                }
                // The returned epoch ties the entitlements applied next to this saved session.
                long sessionEpoch = await PersistSessionAsync(response, ct).ConfigureAwait(false);
                BravelyAccount account = new BravelyAccount
                {
                    BravelyAccountId = response.BravelyAccountId,
                    Email = response.Email,
                    FetchedAt = DateTimeOffset.UtcNow
                };
                SetAccountForOperation(account);
                await ApplyEntitlementsFromBasAsync(sessionEpoch, response, ct, false).ConfigureAwait(false);
                SetStateForOperation(State.SignedIn);
                // An exchange that returned no entitlements triggers a confirmation fetch. Any
                // failure of that fetch, except cancellation, only leaves the result unresolved
                // and does not fail the sign-in.
                bool resolved = response.ActiveEntitlements.Count > 0;
                if (response.ActiveEntitlements.Count == 0)
                {
                    try
                    {
                        await FetchAndApplyEntitlementsAsync(ct, IdentityRequestClass.Confirmation, false, false).ConfigureAwait(false);
                        resolved = true;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        resolved = false;
                    }
                }
                ThrowIfSignedOutSince(generation);
                LastEntitlementReadResolved = resolved;
                // For example, a successful fetch leaving 2 entitlements gives
                // EntitlementFreshValid, and one leaving 0 gives EntitlementFreshNone. A failed
                // fetch gives EntitlementUnresolved.
                SetActivationForOperation(!resolved
                    ? ActivationState.EntitlementUnresolved
                    : Entitlements.Count > 0 ? ActivationState.EntitlementFreshValid : ActivationState.EntitlementFreshNone);
                ThrowIfSignedOutSince(generation);
                Journey.EmitSignInCompleted(journeyProvider);
                return account;
            }
            catch (SessionEndedBySignOutException) when (IsDisposed)
            {
                throw new ObjectDisposedException("BravelyAccountManager", "The account manager was disposed before this sign-in completed.");
            }
            catch (SessionEndedBySignOutException)
            {
                BravelyLog.Event(logger, BravelyLogLevel.Info, "session.sign_in_ended_by_sign_out", new Dictionary<string, string>(StringComparer.Ordinal) { ["endpoint"] = "in_process" });
                throw new InvalidOperationException("A sign-out on this device ended this sign-in before it completed.");
            }
            catch (Exception) when (SignOutGenerationNow != generation)
            {
                throw;
            }
            catch (Exception ex) when (returnsToPriorState?.Invoke(ex) ?? false)
            {
                bool restorePrior = priorState is State.SignedIn or State.Refreshing;
                CurrentState = restorePrior ? priorState : State.SignedOut;
                ActivationState = restorePrior ? priorActivation : ActivationState.Unknown;
                throw;
            }
            catch
            {
                // This covers every remaining failure, including cancellation the predicate does
                // not claim.
                CurrentState = State.Failed;
                ActivationState = ActivationState.Failed;
                throw;
            }
        }
        finally
        {
            // Runs on success and on every failure once entry succeeded, releasing the operation
            // for the same generation.
            await EndSessionOperationAsync(generation).ConfigureAwait(false);
        }
    }
}
