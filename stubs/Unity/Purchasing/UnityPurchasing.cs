// Stand-in for Unity IAP's entry points (UnityEngine.Purchasing: UnityPurchasing, ConfigurationBuilder,
// StandardPurchasingModule): an unpaid store. Initialization succeeds with the configured products, every
// purchase fails with PurchasingUnavailable and restoring finds nothing. Only a test can make a purchase succeed,
// through UnityPurchasing.PurchaseSucceedsForTest. Callbacks come on the main thread, on the next frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class StandardPurchasingModule
    {
        private static readonly StandardPurchasingModule instance = new StandardPurchasingModule();

        private StandardPurchasingModule()
        {
        }

        public static StandardPurchasingModule Instance()
        {
            return instance;
        }
    }

    /// <summary>The products to configure the store with.</summary>
    public class ConfigurationBuilder
    {
        internal readonly List<string> productIds = new List<string>();

        private ConfigurationBuilder()
        {
        }

        public static ConfigurationBuilder Instance(StandardPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        /// <summary>Adds the product; an id added before is kept once.</summary>
        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            if (!productIds.Contains(id))
            {
                productIds.Add(id);
            }
            return this;
        }
    }

    public static class UnityPurchasing
    {
        private const string PriceString = "$0.99";

        private static readonly HashSet<string> productsThatSucceedForTest = new HashSet<string>();

        /// <summary>
        /// Succeeds on the next frame: the listener's OnInitialized gets a controller holding the products
        /// configured so far.
        /// </summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var products = new List<Product>();
            foreach (var id in builder.productIds)
            {
                products.Add(new Product(new ProductDefinition(id), new ProductMetadata(PriceString)));
            }
            var controller = new StandInStoreController(listener, new ProductCollection(products));
            StoreCallbacks.NextFrame(() => listener.OnInitialized(controller, controller));
        }

        /// <summary>
        /// For tests only: the next purchase of the product succeeds, and the listener's ProcessPurchase gets it,
        /// instead of failing.
        /// </summary>
        public static void PurchaseSucceedsForTest(string productId)
        {
            productsThatSucceedForTest.Add(productId);
        }

        /// <summary>For tests only: a new test's purchases fail again, whatever an earlier test asked.</summary>
        public static void ClearPurchaseSuccessesForTest()
        {
            productsThatSucceedForTest.Clear();
        }

        internal static bool TakePurchaseSuccessForTest(string productId)
        {
            return productsThatSucceedForTest.Remove(productId);
        }
    }

    /// <summary>The controller and the extensions that initialization hands to the listener.</summary>
    internal sealed class StandInStoreController : IStoreController, IExtensionProvider, IAppleExtensions
    {
        private readonly IStoreListener listener;

        internal StandInStoreController(IStoreListener listener, ProductCollection products)
        {
            this.listener = listener;
            this.products = products;
        }

        public ProductCollection products { get; private set; }

        /// <summary>
        /// Fails on the next frame with PurchasingUnavailable, unless a test called
        /// UnityPurchasing.PurchaseSucceedsForTest for the product.
        /// </summary>
        public void InitiatePurchase(Product product)
        {
            if (product == null)
            {
                Debug.LogError("Unity IAP stand-in: InitiatePurchase was called with no product.");
                return;
            }
            if (UnityPurchasing.TakePurchaseSuccessForTest(product.definition.id))
            {
                Debug.Log("Unity IAP stand-in: purchase of " + product.definition.id + " succeeds, as a test asked.");
                StoreCallbacks.NextFrame(() => listener.ProcessPurchase(new PurchaseEventArgs(product)));
            }
            else
            {
                Debug.Log("Unity IAP stand-in: purchase of " + product.definition.id + " fails, this store takes no payments.");
                StoreCallbacks.NextFrame(() => listener.OnPurchaseFailed(product, PurchaseFailureReason.PurchasingUnavailable));
            }
        }

        public T GetExtension<T>()
        {
            if (typeof(T) == typeof(IAppleExtensions))
            {
                return (T)(object)this;
            }
            return default(T);
        }

        /// <summary>Finds nothing to restore; the callback gets true on the next frame.</summary>
        public void RestoreTransactions(Action<bool> callback)
        {
            StoreCallbacks.NextFrame(() => callback(true));
        }
    }

    /// <summary>
    /// Hidden behaviour on a GameObject kept across scene loads, which delivers the store's callbacks on the main
    /// thread on the next frame. It is made again if the frame loop was reset.
    /// </summary>
    internal sealed class StoreCallbacks : MonoBehaviour
    {
        private static StoreCallbacks instance;

        internal static void NextFrame(Action callback)
        {
            if (!instance)
            {
                var host = new GameObject("UnityPurchasingCallbacks");
                DontDestroyOnLoad(host);
                instance = host.AddComponent<StoreCallbacks>();
            }
            instance.StartCoroutine(Deliver(callback));
        }

        private static IEnumerator Deliver(Action callback)
        {
            yield return null;
            callback();
        }
    }
}
