/*
 * Shows a fuel overlay on the root canvas that hides the calling UI until the tank is refilled or
 * the user backs out. The tank can be refilled by a video ad, an in-app purchase or the fuel
 * timer. The static entry points instantiate the prefab and wire a callback that re-shows the
 * hidden UI and, after a refuel, runs the caller's resume action. Once created, the controller
 * polls the tank each second, loads store prices in a coroutine, preloads an interstitial when
 * enabled, and reacts to store and MoPub events through handlers added in OnEnable and removed in
 * OnDisable. Every refuel path sets wasRefueled, which a poll of UpdateTankStatus turns into the
 * closing animation and then Finish(true).
 */
using System;
using System.Collections;
using CarGame.Extensions;
using CarGame.Settings;
using CarGame.Sound;
using CarGame.UI;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace CarGame.ViewControllers
{
    [RequireComponent(typeof(CanvasGroup))]
    public class OutOfFuelViewController : MonoBehaviour
    {
        /// <summary>
        /// Seconds UpdatePriceInformation waits for the store to finish initializing before it
        /// shows the prices as unavailable.
        /// </summary>
        private const float ProductInformationTimeout = 5f;
        /// <summary>
        /// Seconds ShowInterstitial waits for a requested ad to load or fail before it treats the
        /// ad as failed and refuels without a video.
        /// </summary>
        private const float InterstitialVideoLoadTimeout = 10f;

        public GameObject OutOfFuelHeader;
        public Transform CenteredPanel;
        public RectTransform FuelProgressBar;
        public TextMeshProUGUI RefuelCountdownText;

        public GameObject BackButton;

        public GameObject WatchVideoActivityIndicator;
        public GameObject UnlimitedFuelActivityIndicator;
        public GameObject GoPremiumActivityIndicator;
        public TextMeshProUGUI UnlimitedFuelText;
        public TextMeshProUGUI GoPremiumText;
        public TextMeshProUGUI GoPremiumSubtext;

        public Transform TankRefueled;

        public GameObject BusyIndicator;

        private FuelTank fuelTank;
        private Action<bool> callback;

        /// <summary>
        /// Captured in Awake, before UpdateTankStatus first resizes the bar, so it holds the
        /// full-tank width as laid out in the prefab; UpdateTankStatus scales it by the fuel level.
        /// </summary>
        private float widthOfProgressBarWhenTankIsFull;
        /// <summary>
        /// Lets UpdateTankStatus notice a tank that fills on its own while the overlay is open, not
        /// only through this overlay's buttons.
        /// </summary>
        private bool wasTankInitiallyEmpty;
        /// <summary>
        /// Set by Refuel or by UpdateTankStatus; the next UpdateTankStatus tick then stops polling
        /// and plays the closing animation.
        /// </summary>
        private bool wasRefueled;

        private CanvasGroup canvasGroup;
        /// <summary>
        /// False until the store reports that it is initialized; the purchase buttons ignore taps
        /// while it is false.
        /// </summary>
        private bool hasPriceInformation;
        /// <summary>
        /// Written by ShowFuelOverlay after instantiation and read in Start.
        /// </summary>
        private bool shouldAnimate;

        /// <summary>
        /// These two flags let IsCurrentPurchase match store events to the purchase this overlay
        /// started; neither flag is cleared once the purchase ends.
        /// </summary>
        private bool isPurchasingUnlimitedFuel;
        private bool isPurchasingAllContent;

        private ISettings settings;

        private string videoAdUnitId;

        /// <summary>
        /// Changed by the MoPub event handlers and by ShowInterstitial; its default is
        /// InterstitialRequested, the first member of the enum.
        /// </summary>
        private InterstitialStatus interstitialStatus;

        private enum InterstitialStatus
        {
            InterstitialRequested,
            InterstitialLoaded,
            InterstitialFailed,
            InterstitialDismissed,
        }

        /// <summary>
        /// Shows the overlay only when the tank is empty and returns whether it did, so callers go
        /// ahead with their action on false. Because resume runs after a refuel, a caller can pass
        /// the method that called this to retry it.
        /// </summary>
        public static bool MaybeShowOutOfFuelOverlay(GameObject uiToHide, GameObject outOfFuelOverlayPrefab, Action resume, bool enableBack = true)
        {
            if (!FuelTank.Instance.IsEmpty())
            {
                return false;
            }

            ShowFuelOverlay(uiToHide, outOfFuelOverlayPrefab, resume, enableBack, animate: true);
            return true;
        }

        public static void ShowFuelOverlay(GameObject uiToHide, GameObject outOfFuelOverlayPrefab, Action resume = null,
            bool enableBack = true, bool animate = true)
        {
            BitAnalytics.Instance.LogScreen("Fuel");

            GameObject outOfFuelOverlay = Instantiate(outOfFuelOverlayPrefab);
            GameObject rootCanvas = RootCanvasUtil.GetRootCanvas();
            // Passing false as worldPositionStays keeps the prefab's local layout under the
            // canvas.
            outOfFuelOverlay.transform.SetParent(rootCanvas.transform, false);

            // The callback below reactivates the hidden UI, whichever way the overlay closes.
            uiToHide.SetActive(false);

            outOfFuelOverlay.SetActive(true);
            outOfFuelOverlay.transform.Find("BackButton").gameObject.SetActive(enableBack);
            OutOfFuelViewController outOfFuel = outOfFuelOverlay.GetComponent<OutOfFuelViewController>();
            // Awake has already run by this point, but Unity calls Start later, so this flag still
            // decides whether the panel animates in.
            outOfFuel.shouldAnimate = animate;
            // Finish calls this with true after a refuel and with false when the user backs out.
            outOfFuel.SetCallback(didRefuel =>
            {
                uiToHide.SetActive(true);
                if (didRefuel && resume != null)
                {
                    resume();
                }
            });
        }

        public void Awake()
        {
            widthOfProgressBarWhenTankIsFull = FuelProgressBar.rect.width;
            fuelTank = FuelTank.Instance;
            wasTankInitiallyEmpty = fuelTank.IsEmpty();

            canvasGroup = GetComponent<CanvasGroup>();

            // A platform not listed here leaves videoAdUnitId null. OnEnable and OnRefuelNow treat
            // null like the editor's empty id: no ad is requested and the tank refills at once.
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    videoAdUnitId = "YOUR_ANDROID_VIDEO_AD_UNIT_ID";
                    break;
                case RuntimePlatform.IPhonePlayer:
                    videoAdUnitId = Device.IsIpad
                        ? "YOUR_IPAD_VIDEO_AD_UNIT_ID"
                        : "YOUR_IPHONE_VIDEO_AD_UNIT_ID";
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.WindowsEditor:
                    videoAdUnitId = string.Empty;
                    break;
            }

            settings = new Settings.Settings();
        }

        public void Start()
        {
            // The price labels stay hidden until UpdatePriceInformation fills them in.
            WatchVideoActivityIndicator.gameObject.SetActive(false);

            UnlimitedFuelText.gameObject.SetActive(false);
            GoPremiumText.gameObject.SetActive(false);
            GoPremiumSubtext.gameObject.SetActive(false);
            StartCoroutine(UpdatePriceInformation());

            if (shouldAnimate)
            {
                // Scales the panel up from 0.1 to its prefab scale over 0.8 seconds, with an
                // elastic overshoot.
                CenteredPanel.DOScale(0.1f, 0.8f).From().SetEase(Ease.OutElastic, 1.3f).Play();
            }

            // Polls the tank at once and then every second, until a refuel cancels the polling.
            this.InvokeRepeating(UpdateTankStatus, 0, 1);
        }

        public void OnEnable()
        {
            Store.Instance.OnDidPurchaseProduct += Store_Instance_OnDidPurchaseProduct;
            Store.Instance.OnPurchaseDidFailForProduct += Store_Instance_OnPurchaseDidFailForProduct;
            MoPubManager.onInterstitialLoadedEvent += OnInterstitialLoadedEvent;
            MoPubManager.onInterstitialFailedEvent += OnInterstitialFailedEvent;
            MoPubManager.onInterstitialDismissedEvent += OnInterstitialDismissedEvent;

            // Requests the ad as the overlay appears so it may be ready when the user taps;
            // ShowInterstitial waits on this request instead of sending a second one.
            if (!string.IsNullOrEmpty(videoAdUnitId))
            {
                interstitialStatus = InterstitialStatus.InterstitialRequested;
                MoPub.requestInterstitialAd(videoAdUnitId, string.Empty);
            }
        }

        public void OnDisable()
        {
            Store.Instance.OnDidPurchaseProduct -= Store_Instance_OnDidPurchaseProduct;
            Store.Instance.OnPurchaseDidFailForProduct -= Store_Instance_OnPurchaseDidFailForProduct;
            MoPubManager.onInterstitialLoadedEvent -= OnInterstitialLoadedEvent;
            MoPubManager.onInterstitialFailedEvent -= OnInterstitialFailedEvent;
            MoPubManager.onInterstitialDismissedEvent -= OnInterstitialDismissedEvent;
        }

        public void SetCallback(Action<bool> callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Closes without refuelling, so the caller's resume action is not run.
        /// </summary>
        public void OnBack()
        {
            Finish(false);
        }

        public void OnRefuelNow()
        {
            BitAnalytics.Instance.LogButtonTap("WatchVideo", "Fuel");

            // With no ad unit id the tank is refilled straight away, with no video.
            if (string.IsNullOrEmpty(videoAdUnitId))
            {
                Refuel();
            }
            else
            {
                StartCoroutine(ShowInterstitial());
            }
        }

        public void OnUnlockUnlimitedFuel()
        {
            // Taps made before the prices have loaded are ignored.
            if (hasPriceInformation)
            {
                BitAnalytics.Instance.LogButtonTap("PurchaseUnlimitedFuel", "Fuel");
                UnlimitedFuelActivityIndicator.SetActive(true);
                isPurchasingUnlimitedFuel = true;
                // Blocks the whole overlay until a store event or the catch block below calls
                // RestoreGuiAfterPurchase.
                canvasGroup.interactable = false;

                // A synchronous throw from the store shows its message and unblocks the UI. Later
                // failures arrive through Store_Instance_OnPurchaseDidFailForProduct.
                try
                {
                    Store.Instance.PurchaseUnlimitedFuel();
                }
                catch (Exception e)
                {
                    RestoreGuiAfterPurchase();
                    ModalDialog.ShowModalDialogWithOkButton(e.Message, null);
                }
            }
        }

        /// <summary>
        /// Follows the same flow as OnUnlockUnlimitedFuel, but for the all-content product.
        /// </summary>
        public void OnGoPremium()
        {
            if (hasPriceInformation)
            {
                BitAnalytics.Instance.LogButtonTap("PurchaseAllContent", "Fuel");
                GoPremiumActivityIndicator.SetActive(true);
                isPurchasingAllContent = true;
                canvasGroup.interactable = false;

                try
                {
                    Store.Instance.PurchaseAllContent();
                }
                catch (Exception e)
                {
                    RestoreGuiAfterPurchase();
                    ModalDialog.ShowModalDialogWithOkButton(e.Message, null);
                }
            }
        }

        private void UpdateTankStatus()
        {
            // Keeps the header, countdown and bar in step with the tank. Once it sees a refuel, it
            // cancels its own repeat and starts the closing sequence a single time.
            OutOfFuelHeader.SetActive(fuelTank.IsEmpty());
            if (fuelTank.HasRefuelDate())
            {
                RefuelCountdownText.gameObject.SetActive(true);
                // Example: with 3 minutes and 7 seconds left the text reads "Refuel in 03:07",
                // because D2 pads each part to two digits.
                TimeSpan remainingTime = fuelTank.RefuelDate - DateTime.UtcNow;
                RefuelCountdownText.text = string.Format("Refuel in {0:D2}:{1:D2}", remainingTime.Minutes,
                    remainingTime.Seconds);
            }
            else
            {
                RefuelCountdownText.gameObject.SetActive(false);
            }

            // Set the width of the progress bar such that it is at least the width of the bolt
            float newWidth = Math.Max(5 /*width of the bolt*/, fuelTank.Level * widthOfProgressBarWhenTankIsFull);
            // Example: with a full bar 400 units wide, Level 0.5 gives a width of 200, while Level
            // 0.01 gives 4, which is raised to 5.
            FuelProgressBar.sizeDelta = new Vector2(newWidth, FuelProgressBar.sizeDelta.y);

            // Catches a tank filled by the timer or from elsewhere while the overlay is shown.
            if (wasTankInitiallyEmpty && !fuelTank.IsEmpty())
            {
                wasRefueled = true;
            }

            if (wasRefueled)
            {
                // Don't let user go back after pushing the button
                BackButton.SetActive(false);
                // Cancelling before DidRefuel keeps the next tick from starting the closing
                // animation a second time.
                this.CancelInvoke(UpdateTankStatus);
                DidRefuel();
            }
        }

        private IEnumerator UpdatePriceInformation()
        {
            // Starts store initialization only when it is needed and waits up to five seconds for
            // it. Prices come from the store only if it then reports success; otherwise both
            // labels read "Not available".
            hasPriceInformation = Store.Instance.IsInitialized();
            if (!hasPriceInformation)
            {
                Store.Instance.InitializePurchasing();
                yield return new WaitUntilWithTimeout(ProductInformationTimeout,
                    () => !Store.Instance.IsInitializing);
            }

            // Checked again after the wait, because the wait ends on a timeout as well as on
            // completion.
            hasPriceInformation = Store.Instance.IsInitialized();
            if (!hasPriceInformation)
            {
                Debug.LogWarning("Could not update price information for out-of-fuel (timeout or error, if error then this was logged elsewhere).");
            }

            // Update the UI also indicating errors. These are not considered emergencies, so we don't show modal dialogs
            UnlimitedFuelActivityIndicator.SetActive(false);
            GoPremiumActivityIndicator.SetActive(false);

            UnlimitedFuelText.gameObject.SetActive(true);
            GoPremiumText.gameObject.SetActive(true);
            GoPremiumSubtext.gameObject.SetActive(true);

            string price = !hasPriceInformation ? "Not available" : Store.Instance.GetPriceForUnlimitedFuel();
            string premiumPrice = !hasPriceInformation ? "Not available" : Store.Instance.GetPriceForAllContent();

            UnlimitedFuelText.text = string.Format("Unlock unlimited\nfuel for {0}", price);
            GoPremiumSubtext.text = string.Format("Unlimited fuel, all cars + wheels\nand no ads for {0}",
                premiumPrice);
        }

        /// <summary>
        /// Ends in Refuel on every path: after the ad plays, and also when it fails to load, times
        /// out or throws while being shown.
        /// </summary>
        private IEnumerator ShowInterstitial()
        {
            // Blocks further taps for the rest of this flow.
            canvasGroup.interactable = false;

            if (interstitialStatus != InterstitialStatus.InterstitialLoaded)
            {
                // Only a Failed or Dismissed status sends a new request; a request still in flight
                // from OnEnable is waited on instead.
                if (interstitialStatus != InterstitialStatus.InterstitialRequested)
                {
                    interstitialStatus = InterstitialStatus.InterstitialRequested;
                    MoPub.requestInterstitialAd(videoAdUnitId, string.Empty);
                }

                BusyIndicator.SetActive(true);

                // Unfortunately we are not guaranteed that an attempt to load the ad results in either OnInterstitialLoadedEvent or OnInterstitialFailedEvent (our
                // "InterstitialLoaded" or "InterstitialFailed"). The loading can actually get stuck, and we will be stuck here forever. This is e.g.
                // the known behavior of MoPub's adapter for Inmobi
                yield return new WaitUntilWithTimeout(InterstitialVideoLoadTimeout, () => interstitialStatus != InterstitialStatus.InterstitialRequested);

                // Example: a load that has raised no event after ten seconds is marked failed
                // here, so the code below skips the ad and refuels.
                if (interstitialStatus == InterstitialStatus.InterstitialRequested)
                {
                    Debug.Log("Interstitial load timed out. As a workaround on Android, we set our internal state as if it failed");
                    interstitialStatus = InterstitialStatus.InterstitialFailed;
                }

                BusyIndicator.SetActive(false);
            }

            if (interstitialStatus == InterstitialStatus.InterstitialLoaded)
            {
                // Music is paused only when it is not muted and resumed below under the same
                // condition. The one-frame yield lets the pause take effect before the ad starts.
                bool menuMusicIsPlaying = !settings.MusicMuted;
                if (menuMusicIsPlaying)
                {
                    MenuMusicPlayer.Instance.Pause();
                    yield return null;
                }

                // Set for as long as the video runs, and cleared whether or not showing it
                // succeeded.
                ApplicationState.IsShowingInterstitial = true;

                bool showInterstitialFailed = false;

                try
                {
                    BitAnalytics.Instance.LogAdImpression("VideoInterstitial");
                    MoPub.showInterstitialAd(videoAdUnitId);
                }
                catch (Exception e)
                {
                    // It seems that if the interstitial video cannot be shown for some reason, an exception is thrown.
                    // In that case we must not stop the game but instead just refuel
                    Debug.LogError("Recovered from exception while showing interstitial: " + e);
                    Debug.LogException(e);
                    showInterstitialFailed = true;
                }

                // After a successful show, the coroutine waits until the dismissed or failed
                // handler moves the status off Loaded.
                if (!showInterstitialFailed)
                {
                    // Sleep while video is playing
                    yield return new WaitWhile(() => interstitialStatus == InterstitialStatus.InterstitialLoaded);
                }

                ApplicationState.IsShowingInterstitial = false;

                if (menuMusicIsPlaying)
                {
                    MenuMusicPlayer.Instance.Play();
                }
            }

            Refuel();
        }

        /// <summary>
        /// Shared by the ad and purchase paths. Setting wasRefueled hands control to the next
        /// UpdateTankStatus tick, which plays the closing animation.
        /// </summary>
        private void Refuel()
        {
            BackButton.SetActive(false);
            fuelTank.Refuel();
            wasRefueled = true;
        }

        /// <summary>
        /// Shrinks the panel over 0.17 s, swaps in the refueled badge, pops the badge in over 0.42
        /// s, holds it for 1.68 s and shrinks it over 0.16 s. Finish(true) therefore runs about
        /// 2.43 s after the refuel is seen.
        /// </summary>
        private void DidRefuel()
        {
            Sequence animationSequence = DOTween.Sequence();
            animationSequence.Append(CenteredPanel.DOScale(0, 0.17f).OnComplete(() =>
            {
                CenteredPanel.gameObject.SetActive(false);
                TankRefueled.gameObject.SetActive(true);
            }));
            animationSequence.Append(TankRefueled.DOScale(0.1f, 0.42f).From().SetEase(Ease.OutElastic));
            animationSequence.AppendInterval(1.68f);
            animationSequence.Append(TankRefueled.DOScale(Vector3.zero, 0.16f));
            animationSequence.OnComplete(() => { Finish(true); });
            animationSequence.Play();
        }

        /// <summary>
        /// Unity destroys the object at the end of the frame, so the callback still runs on a live
        /// instance. SetCallback must have been called first, as ShowFuelOverlay does.
        /// </summary>
        private void Finish(bool refueled)
        {
            Destroy(gameObject);
            callback(refueled);
        }

        /// <summary>
        /// Only the product this overlay is buying counts, and a successful purchase of either
        /// product refuels.
        /// </summary>
        private void Store_Instance_OnDidPurchaseProduct(string productId)
        {
            if (IsCurrentPurchase(productId))
            {
                RestoreGuiAfterPurchase();
                Refuel();
            }
        }

        private void Store_Instance_OnPurchaseDidFailForProduct(string productId, bool isCancelled, string reason)
        {
            if (IsCurrentPurchase(productId))
            {
                RestoreGuiAfterPurchase();

                // A cancelled purchase closes silently; any other failure shows the store's
                // reason.
                if (!isCancelled)
                {
                    ModalDialog.ShowModalDialogWithOkButton(reason, null);
                }
            }
        }

        private bool IsCurrentPurchase(string productId)
        {
            // && binds tighter than ||, so each product id matches only while its own flag is set.
            return isPurchasingAllContent && productId.Equals(Store.Instance.AllContentProductIdentifier) ||
                   isPurchasingUnlimitedFuel && productId.Equals(Store.Instance.UnlimitedFuelProductIdentifier);
        }

        private void RestoreGuiAfterPurchase()
        {
            UnlimitedFuelActivityIndicator.SetActive(false);
            GoPremiumActivityIndicator.SetActive(false);
            canvasGroup.interactable = true;
        }

        /// <summary>
        /// These handlers only record the status; ShowInterstitial polls it.
        /// </summary>
        private void OnInterstitialLoadedEvent()
        {
            Debug.Log("Interstitial was loaded.");
            interstitialStatus = InterstitialStatus.InterstitialLoaded;
        }

        private void OnInterstitialFailedEvent()
        {
            Debug.Log("Interstitial failed.");
            interstitialStatus = InterstitialStatus.InterstitialFailed;
        }

        private void OnInterstitialDismissedEvent()
        {
            Debug.Log("Interstitial dismissed.");
            interstitialStatus = InterstitialStatus.InterstitialDismissed;
        }
    }
}
