/*
 * Sign-in outcome; the private init setters leave the three factories as the only way to build
 * one, and each factory sets a fixed combination of fields.
 */
namespace Privabex.App.Services;

public sealed class AuthResult
{
    public bool Succeeded     { get; private init; }
    public bool WasCancelled  { get; private init; }
    public string? BravelyAccountId { get; private init; }
    public string? Email      { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static AuthResult Success(string baId, string? email)
        => new() { Succeeded = true, BravelyAccountId = baId, Email = email };

    public static AuthResult Fail(string message)
        => new() { Succeeded = false, ErrorMessage = message };

    /// <summary>
    /// Succeeded is false here just as in Fail, so only WasCancelled, with ErrorMessage left null,
    /// tells a cancel apart from a failure.
    /// </summary>
    public static AuthResult Cancelled()
        => new() { Succeeded = false, WasCancelled = true };
}
