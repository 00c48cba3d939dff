namespace BravelyAccount;

/// <summary>
/// The outcome of reading a transfer token for the browserless diagnostics
/// flow — three states because callers must tell "user is signed out" apart
/// from "we couldn't check". When a <see cref="Token"/> is present it is a
/// live, server-side authorization; treat it as a secret.
/// </summary>
public readonly record struct DiagnosticsSessionRead(
    DiagnosticsSessionStatus Status,
    string? Token)
{
    /// <summary>
    /// A fresh value on each access; Token is always null for this state.
    /// </summary>
    public static DiagnosticsSessionRead SignedOut =>
        new(DiagnosticsSessionStatus.SignedOut, null);

    /// <summary>
    /// Unlike SignedOut, this means the state could not be checked, so callers should not treat it
    /// as signed out.
    /// </summary>
    public static DiagnosticsSessionRead Unavailable =>
        new(DiagnosticsSessionStatus.Unavailable, null);
}
