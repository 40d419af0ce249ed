/*
 * Drives the wheel garage for one car. On enable it chooses the car, from settings unless one was
 * assigned beforehand, then builds the preview and the wheel menu and subscribes to store results.
 * Choosing an unlocked wheel saves it for that car. Choosing a locked wheel only previews it: the
 * unlock and premium frames fade in, the preview moves up, and a coroutine fills in the prices.
 * Each purchase button locks the root canvas and records which kind of purchase is pending.
 * IsCurrentPurchase matches store callbacks against that pending purchase; on success the wheel is
 * saved and the preview is rebuilt, and either outcome unlocks the UI.
 */
using System;
using System.Collections;
using CarGame.Model;
using CarGame.Settings;
using CarGame.UI;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers {
    public class GarageWheelsViewController : MonoBehaviour {
        public TextMeshProUGUI CarNameText;
        public CarPreview CarPreview;

        public GameObject UnlockWheelFrame;
        public GameObject GoPremiumFrame;
        public TextMeshProUGUI UnlockWheelDetailText;
        public TextMeshProUGUI UnlockWheelButtonText;
        public TextMeshProUGUI GoPremiumButtonText;
        public GameObject UnlockWheelButtonActivityIndicator;
        public GameObject GoPremiumButtonActivityIndicator;

        public MenuViewController MenuViewController;

        /// <summary>
        /// None means "no car assigned", so OnEnable falls back to the car saved in settings.
        /// OnDisable resets it to None, so a car assigned before the next enable is used once.
        /// </summary>
        public CarDescription CarDescription = CarDescription.None;

        private ISettings settings;
        private WheelMenu wheelMenu;
        private CanvasGroup rootCanvasGroup;

        /// <summary>
        /// At most one of these two flags is set at a time. Together they tell IsCurrentPurchase
        /// which product id counts as the pending purchase.
        /// </summary>
        bool isPurchasingWheel;
        bool isPurchasingAllContent;
        /// <summary>
        /// Last wheel chosen in the menu, locked or not; OnUnlockWheel buys this product.
        /// </summary>
        string selectedWheelProductId;
        /// <summary>
        /// Handle to the running price lookup, kept so that a newer wheel choice can stop it.
        /// </summary>
        Coroutine updatePriceInformationCoroutine;

        public void Awake() {
            // Both frames start hidden, which is the state MaybeShowPurchaseButtons reads through
            // UnlockWheelFrame.activeSelf.
            UnlockWheelFrame.SetActive(false);
            GoPremiumFrame.SetActive(false);
            settings = new Settings.Settings();
            wheelMenu = GetComponentInChildren<WheelMenu>();
            wheelMenu.OnWheelSelected += WheelSelected;
            rootCanvasGroup = RootCanvasUtil.GetRootCanvas().GetComponent<CanvasGroup>();
        }

        public void OnDestroy() {
            wheelMenu.OnWheelSelected -= WheelSelected;
        }

        public void OnEnable() {
            if (CarDescription.Equals(CarDescription.None)) {
                CarDescription = CarDescriptionRepository.Instance.GetDescription(settings.CarName, settings.CarSkin);
            }

            ResetPreview();

            Store.Instance.OnDidPurchaseProduct += OnDidPurchaseProduct;
            Store.Instance.OnPurchaseDidFailForProduct += OnPurchaseDidFailForProduct;
        }

        public void OnDisable() {
            CarDescription = CarDescription.None;
            // Hides the purchase frames and moves the preview back down if they were showing, so
            // the next enable starts from the hidden layout.
            MaybeShowPurchaseButtons(false);

            Store.Instance.OnDidPurchaseProduct -= OnDidPurchaseProduct;
            Store.Instance.OnPurchaseDidFailForProduct -= OnPurchaseDidFailForProduct;
        }

        public void OnBack() {
            MenuViewController.GoToGarage(CarDescription.Id);
        }

        public void OnUnlockWheel() {
            BitAnalytics.Instance.LogButtonTap("PurchaseSelectedCar", "GarageWheels");
            rootCanvasGroup.interactable = false;
            // The button label is hidden while its activity indicator spins. The success and
            // failure handlers show it again.
            UnlockWheelButtonText.gameObject.SetActive(false);
            isPurchasingWheel = true;
            isPurchasingAllContent = false;
            UnlockWheelButtonActivityIndicator.SetActive(true);
            try {
                Store.Instance.PurchaseProduct(selectedWheelProductId);
            } catch (Exception e) {
                RestoreGuiAfterPurchase();
                UnlockWheelButtonText.gameObject.SetActive(true);
                GoPremiumButtonText.gameObject.SetActive(true);
                ModalDialog.ShowModalDialogWithOkButton(e.Message, null);
            }
        }

        public void OnGoPremium() {
            BitAnalytics.Instance.LogButtonTap("PurchaseAllContent", "GarageWheels");
            rootCanvasGroup.interactable = false;
            GoPremiumButtonText.gameObject.SetActive(false);
            isPurchasingWheel = false;
            isPurchasingAllContent = true;
            GoPremiumButtonActivityIndicator.SetActive(true);
            try {
                Store.Instance.PurchaseAllContent();
            } catch (Exception e) {
                RestoreGuiAfterPurchase();
                UnlockWheelButtonText.gameObject.SetActive(true);
                GoPremiumButtonText.gameObject.SetActive(true);
                ModalDialog.ShowModalDialogWithOkButton(e.Message, null);
            }
        }

        private void ResetPreview() {
            CarNameText.text = CarDescription.CarName;
            string prefix = CarDescription.CarName + " " + CarDescription.CarSkin;

            // ChooseCar returns the car's default wheel product id, and the wheel menu is set up
            // with that id and the "name skin" prefix.
            string defaultWheelProductId = UpdateCarPreview();
            wheelMenu.SetupMenu(defaultWheelProductId, prefix);
        }

        private string UpdateCarPreview() {
            string defaultWheelProductId = CarPreview.ChooseCar(CarDescription.Id);
            // The wheel saved for this car in settings replaces the default on the preview.
            CarPreview.WheelDescriptionId = settings.GetSelectedWheelForCar(CarDescription.Id);
            CarPreview.UpdatePreview();
            return defaultWheelProductId;
        }

        private void WheelSelected(string wheelProductId, bool unlocked) {
            Debug.Log("Selected wheel " + wheelProductId + " is " + (unlocked ? "unlocked" : "locked"));
            selectedWheelProductId = wheelProductId;
            if (unlocked) {
                // Only unlocked wheels are saved, so a locked wheel changes the preview but not
                // the stored choice.
                settings.SetSelectedWheelForCar(CarDescription.Id, wheelProductId);
            }
            CarPreview.WheelDescriptionId = wheelProductId;
            CarPreview.UpdatePreview();
            if (unlocked) {
                MaybeShowPurchaseButtons(false);
            } else {
                int minLevel = ExperienceRewards.LevelFor(wheelProductId);
                // A PurchaseOnly wheel cannot be unlocked by level, so only the buy prompt is
                // shown.
                if (minLevel == ExperienceRewards.PurchaseOnly) {
                    UnlockWheelDetailText.text = "Buy now!";
                } else {
                    UnlockWheelDetailText.text = string.Format("Reach level {0},\nor buy now!", minLevel);
                }
                // Stops an earlier lookup so that its late result cannot overwrite the price for
                // the wheel chosen now.
                if (updatePriceInformationCoroutine != null) {
                    StopCoroutine(updatePriceInformationCoroutine);
                }
                updatePriceInformationCoroutine = StartCoroutine(UpdatePriceInformation(wheelProductId));
                MaybeShowPurchaseButtons(true);
            }
        }

        /// <summary>
        /// Acts only when the requested state differs from the frame's current state. This keeps
        /// each upward preview move paired with one downward move. Finishing every running tween
        /// first settles positions and pending deactivations before the next relative move starts.
        /// </summary>
        void MaybeShowPurchaseButtons(bool doShow) {
            if (UnlockWheelFrame.activeSelf && !doShow) {
                DOTween.CompleteAll();
                FadeOut(UnlockWheelFrame);
                FadeOut(GoPremiumFrame);
                MoveCarPreview(false);
            } else if (!UnlockWheelFrame.activeSelf && doShow) {
                DOTween.CompleteAll();
                FadeIn(UnlockWheelFrame);
                FadeIn(GoPremiumFrame);
                MoveCarPreview(true);
            }
        }

        private void FadeIn(GameObject frame) {
            // Inactive graphics count too: the frame is still inactive when it fades in.
            Graphic[] imageChildren = frame.GetComponentsInChildren<Graphic>(true);
            foreach (Graphic image in imageChildren) {
                // Each graphic is first set fully transparent and then fades to opaque over 0.1,
                // so the frame always fades in from zero, whatever alpha an earlier fade left
                // behind.
                Color transparent = image.color;
                transparent.a = 0;
                image.color = transparent;
                image.DOFade(1, 0.1f);
            }
            var textChildren = frame.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in textChildren) {
                var textCopy = text; // Done for lambda closure to work properly.
                DOTween.To(() => textCopy.alpha, (float a) => textCopy.alpha = a, 1f, 0.1f);
            }
            // Activated only after the tweens are set up, so the frame first appears at zero
            // alpha.
            frame.SetActive(true);
        }
        private void FadeOut(GameObject frame) {
            // The frame is deactivated when the fade of the last graphic completes, not straight
            // away, so the fade-out stays visible.
            Tween lastTween = null;
            // Inactive graphics count too: OnDisable fades out while the panel is already inactive.
            Graphic[] imageChildren = frame.GetComponentsInChildren<Graphic>(true);
            foreach (Graphic image in imageChildren) {
                lastTween = image.DOFade(0, 0.1f);
            }
            var textChildren = frame.GetComponentsInChildren<TextMeshProUGUI>();
            foreach (TextMeshProUGUI text in textChildren) {
                var textCopy = text; // Done for lambda closure to work properly.
                DOTween.To(() => textCopy.alpha, (float a) => textCopy.alpha = a, 0f, 0.1f);
            }
            lastTween.OnComplete(() => { frame.SetActive(false); });
        }

        private void MoveCarPreview(bool up) {
            Debug.Log("Car Preview location: " + CarPreview.transform.localPosition);
            // The move is relative to the current position. For example, with y at 0, showing
            // moves the preview to 112 and hiding moves it back to 0.
            float targetY = CarPreview.transform.localPosition.y + (up ? 1 : -1) * 112;
            CarPreview.transform.DOLocalMoveY(targetY, 0.1f);
        }

        IEnumerator UpdatePriceInformation(string productId) {
            UnlockWheelButtonActivityIndicator.SetActive(true);
            GoPremiumButtonActivityIndicator.SetActive(true);
            UnlockWheelButtonText.text = string.Empty;
            GoPremiumButtonText.text = string.Empty;

            if (!Store.Instance.IsInitialized()) {
                Store.Instance.InitializePurchasing();
                // Waits until the store has finished initializing, for at most the timeout of 5
                // passed to WaitUntilWithTimeout.
                yield return new WaitUntilWithTimeout(5, () => !Store.Instance.IsInitializing);
            }

            UnlockWheelButtonActivityIndicator.SetActive(false);
            GoPremiumButtonActivityIndicator.SetActive(false);

            // Checked again because the wait above can end by timing out before initialization has
            // succeeded.
            if (Store.Instance.IsInitialized()) {
                UnlockWheelButtonText.text = Store.Instance.GetPriceForProduct(productId);
                GoPremiumButtonText.text = Store.Instance.GetPriceForAllContent();
            } else {
                UnlockWheelButtonText.text = "Not\navailable";
                GoPremiumButtonText.text = "Not\navailable";
            }
        }

        void OnDidPurchaseProduct(string productId) {
            if (IsCurrentPurchase(productId)) {
                RestoreGuiAfterPurchase();
                UnlockWheelButtonText.gameObject.SetActive(true);
                GoPremiumButtonText.gameObject.SetActive(true);
                // Runs for both a wheel purchase and an all-content purchase, and saves the wheel
                // chosen last as this car's wheel.
                settings.SetSelectedWheelForCar(CarDescription.Id, selectedWheelProductId);
                MaybeShowPurchaseButtons(false);
                // Rebuilds the name, preview and wheel menu after the purchase.
                ResetPreview();
            }
        }

        void OnPurchaseDidFailForProduct(string productId, bool isCancelled, string reason) {
            if (IsCurrentPurchase(productId)) {
                RestoreGuiAfterPurchase();
                UnlockWheelButtonText.gameObject.SetActive(true);
                GoPremiumButtonText.gameObject.SetActive(true);
                if (!isCancelled) {
                    ModalDialog.ShowModalDialogWithOkButton(reason, null);
                }
            }
        }

        private bool IsCurrentPurchase(string productId) {
            // For example, if the player bought the wheel, a callback for the all-content product
            // id does not match, because only isPurchasingWheel is set.
            return (isPurchasingWheel && productId.Equals(selectedWheelProductId)) || (isPurchasingAllContent && productId.Equals(Store.Instance.AllContentProductIdentifier));
        }

        void RestoreGuiAfterPurchase() {
            UnlockWheelButtonActivityIndicator.SetActive(false);
            GoPremiumButtonActivityIndicator.SetActive(false);
            // Clearing both flags makes IsCurrentPurchase false, so later store callbacks are
            // ignored until a new purchase starts.
            isPurchasingWheel = isPurchasingAllContent = false;
            rootCanvasGroup.interactable = true;
        }
    }
}
