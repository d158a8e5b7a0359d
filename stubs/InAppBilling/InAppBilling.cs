/*
 * Stand-in for Plugin.InAppBilling (the store billing plugin, not served on NuGet here).
 * Only the members the app calls (SubscriptionService purchase/restore, reached from PaywallPage).
 * There is no store on this platform: it answers unpaid — the store connects, a purchase completes
 * nothing (no purchase is returned), and no owned item is ever listed.
 */
namespace Plugin.InAppBilling;

public enum ItemType { InAppPurchase, Subscription }

public enum PurchaseState { Purchased, Canceled, Purchasing, Failed, Restored, Deferred, PaymentPending, Unknown }

public enum PurchaseError
{
    AppStoreUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed, ItemUnavailable,
    GeneralError, UserCancelled, ProductRequestFailed, RestoreFailed, AlreadyOwned, NotOwned,
}

public class InAppBillingPurchase
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string PurchaseToken { get; set; } = "";
    public bool? IsAcknowledged { get; set; }
    public PurchaseState State { get; set; }
}

public class InAppBillingPurchaseException : Exception
{
    public PurchaseError PurchaseError { get; }

    public InAppBillingPurchaseException(PurchaseError error, string? message = null)
        : base(message ?? error.ToString()) => PurchaseError = error;
}

public interface IInAppBilling
{
    Task<bool> ConnectAsync(bool enablePendingPurchases = true);
    Task DisconnectAsync();
    Task<InAppBillingPurchase?> PurchaseAsync(string productId, ItemType itemType);
    Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
    Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
}

public static class CrossInAppBilling
{
    public static IInAppBilling Current { get; } = new UnpaidBilling();

    private sealed class UnpaidBilling : IInAppBilling
    {
        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        // No store: nothing is bought.
        public Task<InAppBillingPurchase?> PurchaseAsync(string productId, ItemType itemType)
            => Task.FromResult<InAppBillingPurchase?>(null);

        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
            => Task.FromResult(transactionIdentifier.Select(id => (id, false)));

        // No owned item.
        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
            => Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());
    }
}
