/*
 * Decides on each enable whether to show a full-screen interstitial ad, then shows it. The ad is
 * skipped if all content has been bought, if less than the minimum install time has passed since
 * first launch, or if the last ad was shown within the delay. To show an ad, the code requests it
 * from the ad library and waits on a status field that the ad event handlers set. If the ad loads,
 * menu music is paused and a global flag is set while the ad is on screen, and both are restored
 * once the status leaves Loaded. The ad unit id is chosen per platform in Awake.
 */
using System;
using System.Collections;
using CarGame.Settings;
using UnityEngine;

namespace CarGame.ViewControllers {
    public class InterstitialAdViewController : MonoBehaviour {
        private string interstitialAdUnitId;

        private ISettings settings;

        /// <summary>
        /// Both limits are 15 minutes: the first ad can appear 15 minutes after the first launch,
        /// and later ads 15 minutes after the previous one.
        /// </summary>
        private readonly TimeSpan minimumInstallTimeBeforeShowingInterstitial = TimeSpan.FromMinutes(15);
        private readonly TimeSpan delayBetweenInterstitials = TimeSpan.FromMinutes(15);

        public void Awake() {
            switch (Application.platform) {
                case RuntimePlatform.Android:
                    // Platforms other than Android and iPhone leave the ad unit id unset.
                    interstitialAdUnitId = "ANDROID_INTERSTITIAL_AD_UNIT_ID";
                    break;
                case RuntimePlatform.IPhonePlayer:
                    interstitialAdUnitId = Device.IsIpad ? "IPAD_INTERSTITIAL_AD_UNIT_ID" : "IPHONE_INTERSTITIAL_AD_UNIT_ID";
                    break;
            }

            settings = new Settings.Settings();
        }

        public void OnEnable() {
            MoPubManager.onInterstitialLoadedEvent += OnInterstitialLoadedEvent;
            MoPubManager.onInterstitialFailedEvent += OnInterstitialFailedEvent;
            MoPubManager.onInterstitialDismissedEvent += OnInterstitialDismissedEvent;

            // Started after the event handlers are subscribed, so the load and dismiss events
            // reach interstitialStatus while the coroutine waits.
            StartCoroutine(MaybeShowInterstitial());
        }

        public void OnDisable() {
            MoPubManager.onInterstitialLoadedEvent -= OnInterstitialLoadedEvent;
            MoPubManager.onInterstitialFailedEvent -= OnInterstitialFailedEvent;
            MoPubManager.onInterstitialDismissedEvent -= OnInterstitialDismissedEvent;
        }

        /// <summary>
        /// Skips the checks in MaybeShowInterstitial and requests an ad directly.
        /// </summary>
        public void ShowInterstitialForDebugging() {
            StartCoroutine(ShowInterstitial());
        }

        private IEnumerator MaybeShowInterstitial() {
            if (settings.HasPurchasedAllContent) {
                Debug.Log("User has purchased all content, not showing interstitial.");
            } else if (settings.TimeSinceFirstAppLaunch < minimumInstallTimeBeforeShowingInterstitial) {
                Debug.Log("Not long enough since first app launch, so no ad is shown. Time since first app launch: " + settings.TimeSinceFirstAppLaunch);
            } else if (settings.InterstitialShownDate + delayBetweenInterstitials > DateTime.UtcNow) {
                Debug.Log("Has already shown an interstitial during the last 15 minutes (at " + settings.InterstitialShownDate + ")");
            } else {
                yield return StartCoroutine(ShowInterstitial());
            }
        }

        enum InterstitialStatus {
            InterstitialRequested,
            InterstitialLoaded,
            InterstitialFailed,
            InterstitialDismissed
        }

        /// <summary>
        /// Written by the three event handlers and read by the waits in ShowInterstitial, which is
        /// how the coroutine learns the ad's progress.
        /// </summary>
        InterstitialStatus interstitialStatus;

        private IEnumerator ShowInterstitial() {
            interstitialStatus = InterstitialStatus.InterstitialRequested;
            MoPub.requestInterstitialAd(interstitialAdUnitId);
            Debug.Log("Requested MoPub to load interstitial ad. Going to wait while it loads.");
            // The wait ends when an event moves the status off Requested. Only Loaded goes on to
            // show the ad; a failure ends the coroutine.
            yield return new WaitWhile(() => interstitialStatus == InterstitialStatus.InterstitialRequested);
            if (interstitialStatus == InterstitialStatus.InterstitialLoaded) {
                bool menuMusicIsPlaying = !settings.MusicMuted;
                if (menuMusicIsPlaying) {
                    Sound.MenuMusicPlayer.Instance.Pause();
                    // Lets one frame pass after pausing the music before the ad is shown.
                    yield return null;
                }

                // Set just before the ad appears and cleared below, whether showing succeeded or
                // threw.
                ApplicationState.IsShowingInterstitial = true;

                bool showInterstitialFailed = false;
                try {
                    BitAnalytics.Instance.LogAdImpression("Interstitial");
                    MoPub.showInterstitialAd(interstitialAdUnitId);
                    // Always set this in order to not pester the player with too many interstitials.
                    settings.InterstitialShownDate = DateTime.UtcNow;
                } catch (Exception e) {
                    Debug.LogError("Recovered from exception while showing interstitial: " + e);
                    Debug.LogException(e);
                    // After a failed show, the dismissal wait is skipped, since no dismiss event
                    // is coming, and the state is restored straight away.
                    showInterstitialFailed = true;
                }

                if (!showInterstitialFailed) {
                    // Waits until a dismissed or failed event moves the status off Loaded.
                    yield return new WaitWhile(() => interstitialStatus == InterstitialStatus.InterstitialLoaded);
                }

                ApplicationState.IsShowingInterstitial = false;

                if (menuMusicIsPlaying) {
                    // Music is resumed only if it was paused above, judged by the mute setting
                    // read before the ad.
                    Sound.MenuMusicPlayer.Instance.Play();
                }
            }
        }

        private void OnInterstitialLoadedEvent() {
            Debug.Log("Interstitial was loaded.");
            interstitialStatus = InterstitialStatus.InterstitialLoaded;
        }

        private void OnInterstitialFailedEvent() {
            Debug.Log("Interstitial failed.");
            interstitialStatus = InterstitialStatus.InterstitialFailed;
        }

        private void OnInterstitialDismissedEvent() {
            Debug.Log("Interstitial dismissed.");
            interstitialStatus = InterstitialStatus.InterstitialDismissed;
        }
    }
}
