/*
 * Handles a tap on a car in the garage. The car's description is looked up and its unlock state is
 * checked against the level reached from the saved experience points; if it is unlocked, its name
 * and skin are saved to settings. What happens next depends on whether anything subscribes to
 * OnCarSelected. With a subscriber, an unlocked car raises the event and a locked car opens a
 * purchase dialog. Without one, the menu moves to the wheels garage or the car details screen. A
 * purchase locks the root canvas and remembers the product id and car, and store callbacks for
 * that id unlock the UI again; a success also saves the car and raises the event.
 */
using System;
using CarGame.Model;
using CarGame.Settings;
using CarGame.UI;
using UnityEngine;
using UnityEngine.Events;

namespace CarGame.ViewControllers {
    public class GarageViewController : MonoBehaviour {

        /// <summary>
        /// Raised when the player has settled on a usable car. Whether it has subscribers also
        /// switches CarSelected and OnBack between the dialog flow and plain menu navigation.
        /// </summary>
        public event Action OnCarSelected;

        public MenuViewController MenuViewController;

        private ISettings settings;
        private CanvasGroup rootCanvasGroup;
        /// <summary>
        /// Product id of the purchase in progress, or null when none is pending; store callbacks
        /// for any other id are ignored.
        /// </summary>
        private string currentlyPurchasingProductId;
        /// <summary>
        /// Car whose name and skin are saved when the pending purchase succeeds; reset to
        /// CarDescription.None afterwards.
        /// </summary>
        private CarDescription selectedCarDescription;

        public void Start() {
            // The canvas group on the root canvas is what Purchase disables, which blocks all UI
            // input while a purchase is pending.
            rootCanvasGroup = RootCanvasUtil.GetRootCanvas().GetComponent<CanvasGroup>();
            CarMenu carMenu = GetComponentInChildren<CarMenu>();
            carMenu.OnCarSelected += CarSelected;
            settings = new Settings.Settings();
        }

        public void OnEnable() {
            // Subscribed only while enabled and removed in OnDisable, so purchase results that
            // arrive while this screen is hidden are not handled here.
            Store.Instance.OnDidPurchaseProduct += Store_Instance_OnDidPurchaseProduct;
            Store.Instance.OnPurchaseDidFailForProduct += Store_Instance_OnPurchaseDidFailForProduct;
        }

        public void OnDisable() {
            Store.Instance.OnDidPurchaseProduct -= Store_Instance_OnDidPurchaseProduct;
            Store.Instance.OnPurchaseDidFailForProduct -= Store_Instance_OnPurchaseDidFailForProduct;
        }

        public void CarSelected(string carId) {
            CarDescription carDescription = CarDescriptionRepository.Instance.GetDescriptionWithId(carId);
            Debug.Log("Chose car " + carDescription.CarName + " " + carDescription.CarSkin);
            // Unlocking depends on both the product id and the level derived from stored
            // experience points, not on a per-car flag.
            int playerLevel = ExperiencePoints.GetLevelForXP(settings.ExperiencePoints);
            bool isUnlocked = CarDescriptionRepository.IsUnlocked(carDescription.ProductId, playerLevel);
            if (isUnlocked) {
                settings.CarName = carDescription.CarName;
                settings.CarSkin = carDescription.CarSkin;
            }
            if (OnCarSelected != null) {
                if (isUnlocked) {
                    OnCarSelected();
                } else {
                    // Show a dialog about this being a locked car, and buy buttons.
                    if (!Store.Instance.IsInitialized()) {
                        // Started so the price lookups below have store data to work with.
                        Store.Instance.InitializePurchasing();
                    }
                    string message = "This car is currently locked.\n\nUnlock options:\n";
                    int levelRequired = ExperienceRewards.LevelFor(carDescription.ProductId);
                    // PurchaseOnly marks a car that no level unlocks, so for such a car the dialog
                    // omits the level option.
                    if (levelRequired != ExperienceRewards.PurchaseOnly) {
                        message += "* Reach level " + levelRequired + ".\n";
                    }
                    message += string.Format("* Purchase car for {0}.\n* Purchase all cars and wheels for {1}.",
                                             Store.Instance.GetPriceForProduct(carDescription.ProductId),
                                             Store.Instance.GetPriceForAllContent());
                    // Kept in a field because the store reports success later through
                    // Store_Instance_OnDidPurchaseProduct, which saves this car.
                    selectedCarDescription = carDescription;
                    // Read into a local before the dialog opens, so the "Purchase All" lambda
                    // captures the id as it stood at this point.
                    string purchaseAllProduct = Store.Instance.AllContentProductIdentifier;
                    ModalDialog.ShowModalDialog(
                        message,
                        new ModalDialog.ButtonTextAndEvent("Purchase", () => {
                            BitAnalytics.Instance.LogButtonTap("PurchaseSelectedCar", "PracticeLobby");
                            Purchase(carDescription.ProductId);
                        }),
                        new ModalDialog.ButtonTextAndEvent("Purchase All", () => {
                            BitAnalytics.Instance.LogButtonTap("PurchaseAllContent", "PracticeLobby");
                            // A successful all-content purchase also selects the car recorded in
                            // selectedCarDescription, because the success handler only compares
                            // product ids.
                            Purchase(purchaseAllProduct);
                        }),
                        new ModalDialog.ButtonTextAndEvent("No Thanks", () => {
                            BitAnalytics.Instance.LogButtonTap("NoThanks", "PracticeLobby");
                        })
                    );
                }
            } else {
                if (isUnlocked) {
                    // Always go directly to the wheels garage.
                    MenuViewController.GoToWheelsGarage(null);
                } else {
                    MenuViewController.GoToCarDetailsGarage(carDescription);
                }
            }
        }

        public void OnBack() {
            if (OnCarSelected != null) {
                OnCarSelected();
            } else {
                MenuViewController.GoToHome();
            }
        }

        /// <summary>
        /// The product id is stored before the store call so the success and failure callbacks can
        /// match it. If the call throws, the UI is unlocked at once and the exception message is
        /// shown in a dialog.
        /// </summary>
        void Purchase(string product) {
            // Don't allow UI interaction while waiting for purchase to complete.
            currentlyPurchasingProductId = product;
            try {
                rootCanvasGroup.interactable = false;
                Store.Instance.PurchaseProduct(currentlyPurchasingProductId);
            } catch (Exception e) {
                RestoreGuiAfterPurchase();
                ModalDialog.ShowModalDialogWithOkButton(e.Message, null);
            }
        }

        private void Store_Instance_OnDidPurchaseProduct(string productId) {
            // Results for any product other than the one this screen started are ignored,
            // including results that arrive when no purchase is pending (the field is then null).
            if (productId.Equals(currentlyPurchasingProductId)) {
                settings.CarName = selectedCarDescription.CarName;
                settings.CarSkin = selectedCarDescription.CarSkin;
                RestoreGuiAfterPurchase();
                OnCarSelected();
            }
        }

        private void Store_Instance_OnPurchaseDidFailForProduct(string productId, bool isCancelled, string reason) {
            if (productId.Equals(currentlyPurchasingProductId)) {
                RestoreGuiAfterPurchase();
                // A cancellation unlocks the UI without a dialog; other failures show the store's
                // reason.
                if (!isCancelled) {
                    ModalDialog.ShowModalDialogWithOkButton(reason, null);
                }
            }
        }

        private void RestoreGuiAfterPurchase() {
            // Clears the pending-purchase state so that later store callbacks no longer match this
            // screen.
            selectedCarDescription = CarDescription.None;
            currentlyPurchasingProductId = null;
            // Allow GUI again.
            rootCanvasGroup.interactable = true;

        }
    }
}
