using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;

namespace Privabex.App.Services;

/// <summary>
/// Reads the stored account session exactly the way <c>SecureBravelyStorage</c> persists it: the
/// UTF-8 <c>bas.v1</c> secret, or no session at all once the <c>signed_out.v1</c> tombstone is in
/// place (the same logical-miss rule <c>SecureBravelyStorage.GetAsync</c> applies — check the
/// tombstone before reading the token).
/// </summary>
public static class SessionTokenReader
{
    /// <summary>Secure-storage key the session token is written under (SecureBravelyStorage.BasKey).</summary>
    public const string BasKey = "bas.v1";

    /// <summary>
    /// The sign-out tombstone key (SecureBravelyStorage.SignOutTombstoneKey). iOS protected
    /// data can lag user presence after sign-out, so the authoritative committed value is a
    /// tombstone, not keychain removal ordering.
    /// </summary>
    public const string SignOutTombstoneKey = "signed_out.v1";

    /// <summary>
    /// The stored session token, or null when there is none (no secure storage on this
    /// platform, no token stored, or the user signed out).
    ///
    /// Only a logical miss returns null. A transient storage read failure lets
    /// <see cref="BravelyStorageUnavailableException"/> propagate, because classifying it as
    /// signed-out would let provider sign-out save the SyncedState snapshot over a good one.
    /// Views catch this and show an honest retry note instead of a signed-out state.
    /// </summary>
    public static async Task<string?> ReadAsync(IBravelyStorage storage,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);

        byte[]? bytes;
        try
        {
            // Tombstone first: a token still present after sign-out must read as signed out, not
            // as a session.
            if (await storage.GetSecretAsync(SignOutTombstoneKey, ct).ConfigureAwait(false) != null)
                return null;
            // Null or empty bytes both mean no session; the tombstone read above already decided
            // sign-out.
            bytes = await storage.GetSecretAsync(BasKey, ct).ConfigureAwait(false);
        }
        catch (BravelyStorageUnavailableException)
        {
            // Rethrown as is so the original message and inner exception are not wrapped twice.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other read fault is reported as unavailable, never as null; cancellation still
            // propagates unchanged.
            throw new BravelyStorageUnavailableException("The stored session could not be read.", ex);
        }

        return bytes == null || bytes.Length == 0 ? null : Encoding.UTF8.GetString(bytes);
    }
}
