/*
 * Shows one car's details in the garage and lets the player buy either that car or all content
 * through the store. ShowCar stores the car, and the next OnEnable fills in the name, preview and
 * unlock text and starts a coroutine that prepares the store and shows prices. A purchase tap
 * disables the root canvas and shows a spinner until the store raises a success or failure event.
 * Two flags record which purchase is pending, so events for other products are ignored. A
 * successful purchase saves the car as the selected one and moves to the wheels garage.
 */
using System;
using System.Collections;
using CarGame.Model;
using CarGame.Settings;
using CarGame.UI;
using TMPro;
using UnityEngine;

namespace CarGame.ViewControllers
{
	public class CarDetailsGarageViewController : MonoBehaviour
	{
		public TextMeshProUGUI CarNameText;

		public TextMeshProUGUI UnlockCarButtonText;
		public TextMeshProUGUI UnlockCarDetailsText;
		public TextMeshProUGUI GoPremiumButtonText;

		public CarPreview CarPreview;

		public GameObject UnlockCarButtonActivityIndicator;
		public GameObject GoPremiumButtonActivityIndicator;

		public MenuViewController MenuViewController;

		/// <summary>
		/// None means ShowCar has not been called yet. OnEnable then leaves the display as it was.
		/// </summary>
		private CarDescription carDescription = CarDescription.None;

		private bool isPurchasingAllContent;
		private bool isPurchasingCar;

		private CanvasGroup rootCanvasGroup;

		private ISettings settings;

		/// <summary>
		/// Kept so that a re-enable stops the previous pricing coroutine before starting a new one.
		/// </summary>
		private Coroutine showPricingCoroutine;

		public void Awake()
		{
			rootCanvasGroup = RootCanvasUtil.GetRootCanvas().GetComponent<CanvasGroup>();
			UnlockCarButtonActivityIndicator.SetActive(false);
			GoPremiumButtonActivityIndicator.SetActive(false);
			settings = new Settings.Settings();
		}

		public void OnEnable()
		{
			// Store events are handled only between OnEnable and OnDisable.
			Store.Instance.OnDidPurchaseProduct += OnDidPurchaseProduct;
			Store.Instance.OnPurchaseDidFailForProduct += OnPurchaseDidFailForProduct;

			if (!carDescription.Equals(CarDescription.None)) {
				CarNameText.text = carDescription.CarName;
				CarPreview.ChooseCar(carDescription.Id, true);
				CarPreview.UpdatePreview();

				int levelNeeded = ExperienceRewards.LevelFor(carDescription.ProductId);

				// PurchaseOnly cars cannot be earned by level, so only the buy prompt is shown.
				if (levelNeeded == ExperienceRewards.PurchaseOnly) {
					UnlockCarDetailsText.text = "Buy now!";
				} else {
					UnlockCarDetailsText.text = string.Format("Reach level {0},\nor buy now!", levelNeeded);
				}

				if (showPricingCoroutine != null) {
					StopCoroutine(showPricingCoroutine);
				}

				showPricingCoroutine = StartCoroutine(ShowPricing());
			}
		}

		public void OnDisable()
		{
			Store.Instance.OnDidPurchaseProduct -= OnDidPurchaseProduct;
			Store.Instance.OnPurchaseDidFailForProduct -= OnPurchaseDidFailForProduct;
		}

		public void ShowCar(CarDescription carDescription)
		{
			this.carDescription = carDescription;
		}

		public void OnUnlockCarButtonTapped()
		{
			BitAnalytics.Instance.LogButtonTap("PurchaseSelectedCar", "GarageDetail");

			// Disabling interaction on the whole root canvas blocks further taps until
			// RestoreGuiAfterPurchase runs.
			rootCanvasGroup.interactable = false;
			UnlockCarButtonText.gameObject.SetActive(false);
			UnlockCarButtonActivityIndicator.SetActive(true);
			isPurchasingCar = true;
			isPurchasingAllContent = false;

			// If the store throws synchronously, the GUI is restored here and the exception
			// message is shown; otherwise the spinner would stay visible.
			try {
				Store.Instance.PurchaseProduct(carDescription.ProductId);
			} catch (Exception e) {
				RestoreGuiAfterPurchase();
				ModalDialog.ShowModalDialogWithOkButton(e.Message);
			}
		}

		public void OnGoPremiumButtonTapped()
		{
			BitAnalytics.Instance.LogButtonTap("PurchaseAllContent", "GarageDetail");

			rootCanvasGroup.interactable = false;
			GoPremiumButtonText.gameObject.SetActive(false);
			GoPremiumButtonActivityIndicator.SetActive(true);
			isPurchasingAllContent = true;
			isPurchasingCar = false;

			try {
				Store.Instance.PurchaseAllContent();
			} catch (Exception e) {
				RestoreGuiAfterPurchase();
				ModalDialog.ShowModalDialogWithOkButton(e.Message);
			}
		}

		private bool IsCurrentPurchase(string purchasedProductId)
		{
			// Matches only the purchase this screen started: the all-content identifier when
			// isPurchasingAllContent is set, or this car's product id when isPurchasingCar is set.
			return (isPurchasingAllContent && purchasedProductId.Equals(Store.Instance.AllContentProductIdentifier)) ||
				(isPurchasingCar && purchasedProductId.Equals(carDescription.ProductId));
		}

		private void OnDidPurchaseProduct(string purchasedProductId)
		{
			if (IsCurrentPurchase(purchasedProductId)) {
				RestoreGuiAfterPurchase();
				// The car's name and skin are stored as the current selection before the switch to
				// the wheels garage.
				settings.CarName = carDescription.CarName;
				settings.CarSkin = carDescription.CarSkin;
				MenuViewController.GoToWheelsGarage();
			}
		}

		private void OnPurchaseDidFailForProduct(string attemptedPurchasedProductId, bool isCancelled, string reason)
		{
			if (IsCurrentPurchase(attemptedPurchasedProductId)) {
				RestoreGuiAfterPurchase();

				// A cancelled purchase restores the buttons without a message. Any other failure
				// shows the reason.
				if (!isCancelled) {
					ModalDialog.ShowModalDialogWithOkButton(reason);
				}
			}
		}

		private void RestoreGuiAfterPurchase()
		{
			rootCanvasGroup.interactable = true;
			UnlockCarButtonText.gameObject.SetActive(true);
			GoPremiumButtonText.gameObject.SetActive(true);
			UnlockCarButtonActivityIndicator.SetActive(false);
			GoPremiumButtonActivityIndicator.SetActive(false);
		}

		private IEnumerator ShowPricing()
		{
			Store store = Store.Instance;

			// While the store initializes, the price labels are blanked and both spinners are
			// shown.
			if (!store.IsInitialized()) {
				store.InitializePurchasing();
				UnlockCarButtonText.text = string.Empty;
				GoPremiumButtonText.text = string.Empty;
				UnlockCarButtonActivityIndicator.SetActive(true);
				GoPremiumButtonActivityIndicator.SetActive(true);

				// Waits at most 5 seconds for initialization to finish. If the store is still not
				// initialized afterwards, the labels show the not-available text.
				yield return new WaitUntilWithTimeout(5f, () => {
					return !store.IsInitializing;
				});
			}

			UnlockCarButtonActivityIndicator.SetActive(false);
			GoPremiumButtonActivityIndicator.SetActive(false);

			if (!store.IsInitialized()) {
				UnlockCarButtonText.text = "Not\navailable";
				GoPremiumButtonText.text = "Not\navailable";
			} else {
				UnlockCarButtonText.text = store.GetPriceForProduct(carDescription.ProductId);
				GoPremiumButtonText.text = store.GetPriceForAllContent();
			}
		}
	}
}
