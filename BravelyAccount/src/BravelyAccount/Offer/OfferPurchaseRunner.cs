namespace BravelyAccount.Offer;

/// <summary>How a card's purchase ended: the entitlement landed, checkout is still pending, or it failed.</summary>
public abstract record OfferPurchaseOutcome
{
    private OfferPurchaseOutcome() { }

    public sealed record Purchased : OfferPurchaseOutcome;

    /// <summary>Checkout opened, but the entitlement had not landed when the activation wait ran out.</summary>
    public sealed record Pending : OfferPurchaseOutcome;

    public sealed record Failed(OfferPurchaseFailure Reason) : OfferPurchaseOutcome;
}

/// <summary>
/// Buys one card: opens the server's checkout for the card's product in the browser, then waits
/// for the entitlement the product grants to show in the server's answer.
/// </summary>
public sealed class OfferPurchaseRunner
{
    private readonly BravelyAccountManager manager;
    private readonly Func<Uri, CancellationToken, Task> openBrowser;

    public OfferPurchaseRunner(BravelyAccountManager manager, Func<Uri, CancellationToken, Task> openBrowser)
    {
        this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
        this.openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
    }

    /// <summary>Raised once the checkout page was handed to the browser.</summary>
    public event EventHandler? CheckoutOpened;

    public async Task<OfferPurchaseOutcome> RunAsync(ResolvedOfferCard card, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        string url;
        try
        {
            url = await manager.OpenCheckoutAsync(new PaddlePlan { Plan = card.Product.StoreId }, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is BravelyApiException or HttpRequestException or InvalidOperationException)
        {
            return new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.NotAvailable);
        }
        try
        {
            await openBrowser(new Uri(url), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.StoreError);
        }
        CheckoutOpened?.Invoke(this, EventArgs.Empty);
        var lookupKey = card.Product.Grant == OfferProductGrant.Premium
            ? BravelyAccountManager.BundleEntitlementKey
            : manager.Config.AppSlug + "_pro";
        return await manager.WaitForActivationAsync(lookupKey, ct).ConfigureAwait(false)
            ? new OfferPurchaseOutcome.Purchased()
            : new OfferPurchaseOutcome.Pending();
    }
}
