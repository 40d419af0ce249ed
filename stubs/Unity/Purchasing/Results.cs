// Stand-in for the outcomes of Unity IAP (UnityEngine.Purchasing): the argument of a successful purchase and the
// reasons and results that the store listener deals in.

namespace UnityEngine.Purchasing
{
    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }

        public Product purchasedProduct { get; private set; }
    }

    public enum PurchaseProcessingResult
    {
        Complete
    }

    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ExistingPurchasePending,
        ProductUnavailable,
        PaymentDeclined,
        UserCancelled,
        DuplicateTransaction
    }

    /// <summary>Initialization never fails in the stand-in, so no reason is ever given.</summary>
    public enum InitializationFailureReason
    {
    }
}
