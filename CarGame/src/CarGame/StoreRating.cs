/*
 * Decides when to ask the player to rate the app and records the player's answer in settings. Each
 * resume of the app counts as a use, unless an interstitial is showing, and the first counted use
 * stamps the install date. RateNow, RateLater and DeclineRating each record the prompt time and
 * the choice. ShouldShowRatingDialog weighs all of these against the time the last interstitial
 * was shown. The shared instance is created on first access and kept across scene loads.
 */
using System;
using UnityEngine;

using CarGame.Settings;

namespace CarGame
{
    public class StoreRating : MonoBehaviour
    {
        private const int NumberOfUsesBeforeShowingRatingDialog = 20;
        private static TimeSpan minimumInstallTimeBeforeShowingRatingDialog = TimeSpan.FromDays(7);
        private static TimeSpan delayAfterDeferredRatingDialog = TimeSpan.FromDays(2);
        private static TimeSpan delayAfterShowingAd = TimeSpan.FromSeconds(60);

        private static StoreRating instance;

        /// <summary>
        /// The static field is set only here, so a StoreRating added to a scene by other means is
        /// never returned by Instance.
        /// </summary>
        public static StoreRating Instance
        {
            get
            {
                if (instance == null)
                {
                    var gameObject = new GameObject("StoreRating");
                    instance = gameObject.AddComponent<StoreRating>();
                    DontDestroyOnLoad(gameObject);
                }
                return instance;
            }
        }

        private readonly ISettings settings;

        public StoreRating()
        {
            // Each instance reads and writes rating state through its own Settings object.
            this.settings = new CarGame.Settings.Settings();
        }

        public static void OpenAppStorePage()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    Application.OpenURL("market://details?id=YOUR_ANDROID_PACKAGE_NAME");
                    break;
                case RuntimePlatform.IPhonePlayer:
                    Application.OpenURL("itms-apps://itunes.apple.com/app/idYOUR_APP_STORE_ID");
                    break;
                // Any other platform, the editor included, only logs an error and opens nothing.
                default:
                    Debug.LogError("Unable to open app store for unknown OS!");
                    break;
            }
        }

        public void RateNow()
        {
            this.settings.StoreRatingLastPromptDate = DateTime.UtcNow;
            this.settings.StoreRatingUserHasRated = true;

            OpenAppStorePage();
        }

        /// <summary>
        /// Marks the rating as deferred. ShouldShowRatingDialog then waits two days from this
        /// prompt date before it asks again.
        /// </summary>
        public void RateLater()
        {
            this.settings.StoreRatingLastPromptDate = DateTime.UtcNow;
            this.settings.StoreRatingUserHasDelayedRating = true;
        }

        /// <summary>
        /// Declining, like rating, makes ShouldShowRatingDialog return false from then on.
        /// </summary>
        public void DeclineRating()
        {
            this.settings.StoreRatingLastPromptDate = DateTime.UtcNow;
            this.settings.StoreRatingUserHasDeclinedToRate = true;
        }

        public void IncreaseUseCount()
        {
            var useCount = this.settings.StoreRatingUseCount;
            this.settings.StoreRatingUseCount = useCount + 1;

            var installDate = this.settings.StoreRatingInstallDate;
            // A default DateTime means no install date is stored yet, so the first counted use
            // becomes the install date.
            if (installDate == default(DateTime))
            {
                this.settings.StoreRatingInstallDate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Each check can veto the prompt: the player must have finished first, must have neither
        /// rated nor declined, and must have at least 20 uses and an install date at least 7 days
        /// old. For example, 25 uses, an install 10 days ago and a deferral 1 day ago still give
        /// false until another day has passed.
        /// </summary>
        public bool ShouldShowRatingDialog(int playerPosition)
        {
            if (playerPosition != 1)
                return false;

            if (this.settings.StoreRatingUserHasRated || this.settings.StoreRatingUserHasDeclinedToRate)
                return false;

            if (this.settings.StoreRatingUseCount < NumberOfUsesBeforeShowingRatingDialog)
                return false;

            var installDate = this.settings.StoreRatingInstallDate;
            // An unset install date doesn't block the prompt; only a known date less than 7 days
            // old does.
            if (installDate != default(DateTime) && installDate.Add(minimumInstallTimeBeforeShowingRatingDialog) > DateTime.UtcNow)
                return false;

            if (this.settings.StoreRatingUserHasDelayedRating)
            {
                var lastPromptDate = this.settings.StoreRatingLastPromptDate;
                if (lastPromptDate != default(DateTime) && lastPromptDate.Add(delayAfterDeferredRatingDialog) > DateTime.UtcNow)
                    return false;
            }

            // This also holds the prompt off for 60 seconds after an interstitial was shown.
            var interstitialDate = this.settings.InterstitialShownDate;
            if (interstitialDate != default(DateTime) && interstitialDate.Add(delayAfterShowingAd) > DateTime.UtcNow)
                return false;

            return true;
        }

        /// <summary>
        /// A resume (paused is false) counts as a use, except while an interstitial is on screen.
        /// </summary>
        public void OnApplicationPause(bool paused)
        {
            if (!paused && !ApplicationState.IsShowingInterstitial)
            {
                Instance.IncreaseUseCount();
            }
        }
    }
}
