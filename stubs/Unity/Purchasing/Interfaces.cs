// Stand-in for the interfaces of Unity IAP (UnityEngine.Purchasing): the game's store listener, the store
// controller and its extensions, as an unpaid store hands them out.
using System;

namespace UnityEngine.Purchasing
{
    /// <summary>The game's side of the store; UnityPurchasing calls it back on the main thread, on a later frame.</summary>
    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);

        void OnInitializeFailed(InitializationFailureReason error);

        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);

        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }

        void InitiatePurchase(Product product);
    }

    public interface IExtensionProvider
    {
        /// <summary>The store-specific extension of type T, or null if the store has none.</summary>
        T GetExtension<T>();
    }

    /// <summary>The extension of Apple's stores.</summary>
    public interface IAppleExtensions
    {
        void RestoreTransactions(Action<bool> callback);
    }
}
