/*
 * Wraps Unity IAP behind one lazily created instance. The private constructor registers every
 * non-consumable product: three all-content ids, two unlimited-fuel ids, and one id per car and
 * wheel description. It then starts initialization with the instance itself as the listener. Once
 * OnInitialized stores the controller and extension provider, price lookups and purchases work.
 * Purchases finish asynchronously in ProcessPurchase, which records ownership in the settings and
 * raises OnDidPurchaseProduct, or in OnPurchaseFailed, which turns the reason into a display
 * message for OnPurchaseDidFailForProduct. Ownership queries read only the settings, so they
 * answer before the store is ready.
 */
using System;
using CarGame.Model;
using CarGame.Settings;
using UnityEngine;
using UnityEngine.Purchasing;

namespace CarGame {
  /*
   * Singleton wrapper around the actual store and product fetch/purchase code. Functions as
   * a proxy for the IAP system so you only have to initialize one place and don't have to handle failures as often.
   */
  public class Store : IStoreListener {
    /// <summary>
    /// Receives the product id, whether the failure was a user cancellation, and a message already
    /// worded for display.
    /// </summary>
    public delegate void FailedPurchaseArgs(string productId, bool isCancelled, string reason);
    /// <summary>
    /// Raised with the purchased product id only after ProcessPurchase has recorded ownership in
    /// the settings.
    /// </summary>
    public event Action<string> OnDidPurchaseProduct;
    public event FailedPurchaseArgs OnPurchaseDidFailForProduct;

    // The old identifiers are the original ones setup when I did the original code of this game
    // almost 7 years ago.
    // To allow backwards compatibility to users who already bought all content their content
    // we have kept the support for incoming purchases of the old identifier and people who buys
    // with this are still eligible for the content.
    // The new ones will be the ones we use if we for instance change the content offering of the app
    // to warrant a change in the price.
    private const string AllContentTierOldDefaultProductIdentifier = "com.brinerex.cargame.everything";
    private const string AllContentTier7ProductIdentifier = "com.brinerex.cargame.everything_tier7";
    private const string AllContentTier9ProductIdentifier = "com.brinerex.cargame.everything_tier9";

    private const string UnlimitedFuelTierOldDefaultProductIdentifier = "com.brinerex.cargame.fuel.unlimited";
    private const string UnlimitedFuelTier2ProductIdentifier = "com.brinerex.cargame.fuel.unlimited_tier2";

    /// <summary>
    /// Created on the first read of Instance; the class never clears it, so the product catalog is
    /// registered once.
    /// </summary>
    private static Store instance;

    /// <summary>
    /// Assigned only in OnInitialized; IsInitialized treats the store as ready once this and the
    /// extension provider are both non-null.
    /// </summary>
    private IStoreController storeController;
    private IExtensionProvider storeExtensionProvider;
    /// <summary>
    /// Kept as a field so InitializePurchasing can be called again with the same product list after
    /// a failed attempt.
    /// </summary>
    private ConfigurationBuilder configurationBuilder;

    private ISettings settings;

    private bool isInitializing;

    private Store() {
      settings = new Settings.Settings();
      configurationBuilder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
      configurationBuilder.AddProduct(AllContentTierOldDefaultProductIdentifier, ProductType.NonConsumable);
      configurationBuilder.AddProduct(AllContentTier7ProductIdentifier, ProductType.NonConsumable);
      configurationBuilder.AddProduct(AllContentTier9ProductIdentifier, ProductType.NonConsumable);
      configurationBuilder.AddProduct(UnlimitedFuelTierOldDefaultProductIdentifier, ProductType.NonConsumable);
      configurationBuilder.AddProduct(UnlimitedFuelTier2ProductIdentifier, ProductType.NonConsumable);
      // Car and wheel ids come from their repositories, so those repositories must be usable
      // before the first Instance access.
      foreach (var carDescription in CarDescriptionRepository.Instance.GetAll()) {
        configurationBuilder.AddProduct(carDescription.ProductId, ProductType.NonConsumable);
      }
      foreach (var wheelDescription in WheelDescriptionRepository.Instance.GetAllDescriptions()) {
        configurationBuilder.AddProduct(wheelDescription.ProductId, ProductType.NonConsumable);
      }

      // Starts asynchronous initialization; the outcome arrives later in OnInitialized or
      // OnInitializeFailed.
      InitializePurchasing();

      // You can change the product ids used for purchasing,
      // just to try out purchase ids on TestFlight (iOS) for example.
      // This has no effect in the editor as there is no purchase running there.
      AllContentProductIdentifier = AllContentTier9ProductIdentifier;
      UnlimitedFuelProductIdentifier = UnlimitedFuelTierOldDefaultProductIdentifier;
    }

    public static Store Instance {
      get {
        if (instance == null) {
            instance = new Store();
        }

        return instance;
      }
    }

    public bool IsInitializing { get; private set; }

    public string AllContentProductIdentifier { get; private set; }

    public string UnlimitedFuelProductIdentifier { get; private set; }

    public bool IsInitialized() {
      return storeController != null && storeExtensionProvider != null;
    }

    public void InitializePurchasing() {
      // Prevents a second Initialize call while one is pending. OnInitialized and
      // OnInitializeFailed both clear the flag, so calling this again after a failure starts a new
      // attempt.
      if (IsInitializing) {
          return;
      }

      IsInitializing = true;
      UnityPurchasing.Initialize(this, configurationBuilder);
    }

    /// <summary>
    /// Covers cars, wheels and other ids stored by ProcessPurchase's fallback branch. All-content
    /// and fuel purchases are kept in separate flags, not in this list.
    /// </summary>
    public bool HasPurchased(string productId) {
      var products = settings.GetPurchasedProducts();
      return products.Contains(productId);
    }

    public bool HasPurchasedAllContent() {
      return settings.HasPurchasedAllContent;
    }

    public bool HasPurchasedUnlimitedFuel() {
      return settings.HasPurchasedUnlimitedFuel;
    }

    public string GetPriceForUnlimitedFuel() {
      return GetPriceForProduct(UnlimitedFuelProductIdentifier);
    }

    public string GetPriceForAllContent() {
      return GetPriceForProduct(AllContentProductIdentifier);
    }

    /// <summary>
    /// Returns the store's localized price text. It returns "?" when the store is not initialized
    /// or lacks the id, so callers can show a placeholder instead of failing.
    /// </summary>
    public string GetPriceForProduct(string productId) {
      if (!IsInitialized()) {
        return "?"; // Don't know prices yet, but lets tell the UI by that incomplete value.
      }

      var product = storeController.products.WithID(productId);

      if (product == null) {
        Debug.LogError("Store did not contain product with id " + productId);
        return "?"; // Don't know prices yet, so lets tell the UI by that strange value.
      }

      return product.metadata.localizedPriceString;
    }

    public void PurchaseAllContent() {
      PurchaseProduct(AllContentProductIdentifier);
    }

    public void PurchaseUnlimitedFuel() {
      PurchaseProduct(UnlimitedFuelProductIdentifier);
    }

    /// <summary>
    /// Throws if the store is not ready, or if the product is missing or not purchasable. Returning
    /// normally only means the purchase was started; the result arrives later in ProcessPurchase or
    /// OnPurchaseFailed.
    /// </summary>
    public void PurchaseProduct(string productId) {
      if (!IsInitialized()) {
        Debug.LogWarning("Purchase attempted but store not initialized yet.");
        throw new Exception("Don't know prices in store yet, please try later.");
      }

      try {
        var product = storeController.products.WithID(productId);

        if (product == null || !product.availableToPurchase) {
          throw new Exception("Product not available for purchase.");
        }

        Debug.LogFormat("Purchasing {0} asynchronously.", productId);
        storeController.InitiatePurchase(product);
      }
      catch (Exception e) {
        Debug.LogErrorFormat("Failed purchasing product {0}: {1}", productId, e);
        throw new Exception("Purchase failed: " + e.Message);
      }
    }

    /// <summary>
    /// Uses the Apple extension provider, which is only set after initialization. The callback
    /// receives RestoreTransactions' bool result, and restored items are delivered through
    /// ProcessPurchase.
    /// </summary>
    public void RestorePurchases(Action<bool> callback) {
      // Fetch the Apple store-specific subsystem.
      var apple = storeExtensionProvider.GetExtension<IAppleExtensions>();

      // Begin the asynchronous process of restoring purchases.
      apple.RestoreTransactions(callback);
    }

    /*
     * Callback method for performing a purchase. May or may not be asynchronous.
     */
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e) {
      var productId = e.purchasedProduct.definition.id;
      Debug.Log("Successfully purchased " + productId);

      // Each of the three all-content ids sets the same flag, and either fuel id sets the fuel
      // flag, so buyers of any registered tier get the same content.
      if (productId.Equals(AllContentTier7ProductIdentifier)) {
        settings.HasPurchasedAllContent = true;
      }
      else if (productId.Equals(AllContentTier9ProductIdentifier)) {
        settings.HasPurchasedAllContent = true;
      }
      else if (productId.Equals(AllContentTierOldDefaultProductIdentifier)) {
        settings.HasPurchasedAllContent = true;
      }
      else if (productId.Equals(UnlimitedFuelTier2ProductIdentifier)) {
        settings.HasPurchasedUnlimitedFuel = true;
      }
      else if (productId.Equals(UnlimitedFuelTierOldDefaultProductIdentifier)) {
        settings.HasPurchasedUnlimitedFuel = true;
      }
      else { // Assume it's a car or wheel or other type of DLC that has not been accounted for beforehands.
        // Reads, appends and writes back the whole purchased list, so HasPurchased sees the id
        // afterwards.
        var purchasedProducts = settings.GetPurchasedProducts();
        purchasedProducts.Add(productId);
        settings.SetPurchasedProducts(purchasedProducts);
      }

      // Payment analytics are logged only when something has subscribed to OnDidPurchaseProduct;
      // ownership has already been saved either way.
      var didHaveDelegates = OnDidPurchaseProduct != null;
      if (didHaveDelegates) {
          BitAnalytics.Instance.LogPaymentTransaction(e.purchasedProduct);
      }

      OnDidPurchaseProduct?.Invoke(productId);

      // Complete tells Unity IAP the purchase is fully handled, so it is not delivered to
      // ProcessPurchase again.
      return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product i, PurchaseFailureReason p) {
      Debug.Log("Purchase of " + i.definition.id + " failed because: " + p);
      // The message is built only when a listener exists. Reasons not mapped here, such as
      // UserCancelled, fall back to the enum name, and cancellation is reported separately through
      // the bool argument.
      if (OnPurchaseDidFailForProduct != null) {
        string error;
        switch (p) {
        case PurchaseFailureReason.PurchasingUnavailable:
          error = "It seems you are not allowed\nto make purchases. :-(";
          break;
        case PurchaseFailureReason.PaymentDeclined:
          error = "Purchase was declined.";
          break;
        case PurchaseFailureReason.DuplicateTransaction:
          error = "Purchase failed. Try again later.";
          break;
        case PurchaseFailureReason.ExistingPurchasePending:
          error = "Purchase is pending. Check back later.";
          break;
        case PurchaseFailureReason.ProductUnavailable:
          error = "Product is unavailable.\nTry again later";
          break;
        default:
          error = p.ToString();
          break;
        }

        OnPurchaseDidFailForProduct(i.definition.id, p.Equals(PurchaseFailureReason.UserCancelled), error);
      }
    }


    public void OnInitialized(IStoreController controller, IExtensionProvider extensions) {
      // Store is successfully initialized.
      Debug.Log("Store was successfully initialized.");
      storeController = controller;
      storeExtensionProvider = extensions;
      IsInitializing = false;
    }

    public void OnInitializeFailed(InitializationFailureReason error) {
      // Clearing the flag lets a later InitializePurchasing call make a new attempt; nothing here
      // retries automatically.
      IsInitializing = false; // Maybe not so effective, but let's try again later
      Debug.LogWarning("OnInitializeFailed InitializationFailureReason:" + error);
    }
  }
}
