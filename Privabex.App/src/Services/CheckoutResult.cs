/*
 * Checkout outcome built only by its three factories; a failure leaves both flags false, so
 * callers can tell it apart only by its non-null ErrorMessage.
 */
namespace Privabex.App.Services;

public sealed class CheckoutResult
{
    public bool DidOpen       { get; private init; }
    public bool WasCancelled  { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static CheckoutResult Opened()
        => new() { DidOpen = true };

    public static CheckoutResult Cancelled()
        => new() { WasCancelled = true };

    public static CheckoutResult Fail(string message)
        => new() { ErrorMessage = message };
}
