/*
 * Backs the settings screen: it mirrors stored preferences into three toggles, writes toggle
 * changes back to a Settings instance, shows the username and avatar, and runs a purchase-restore
 * flow. Awake builds the Settings object and the activity indicator before OnEnable or any handler
 * reads them. Each time the screen is enabled, OnEnable syncs the toggles, starts the avatar
 * download and, when an access token exists, asks the server for fresh user details, which go back
 * into settings and then the username label. Restoring purchases runs as one coroutine at a time,
 * with the busy indicator shown while the store works.
 */
using System.Collections;
using Boomlagoon.JSON;
using CarGame.Game;
using CarGame.Network;
using CarGame.Settings;
using CarGame.Sound;
using CarGame.UI;
using DG.Tweening;
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    public class SettingsViewController : MonoBehaviour
    {
        public Text UsernameTextField;
        public GameObject RestoreInAppPurchasesBox;
        public ImageWithSeparateAlpha AvatarImage;
        public Text VersionTextField;
        public Toggle RecordReplaysToggle;
        public Toggle MusicToggle;
        public Toggle SoundEffectsToggle;
        public GameObject AvatarActivityIndicator;
        public GameObject BusyIndicator;
        public Button BackButton;

        [EventRef]
        public string EnableSoundEffectsSound;

        /// <summary>
        /// Created in Awake; OnEnable, the toggle handlers and the server callbacks all read and
        /// write this one instance.
        /// </summary>
        private Settings.Settings settings;
        /// <summary>
        /// Wraps BusyIndicator and BackButton, so Show and Hide around the restore flow toggle both
        /// together.
        /// </summary>
        private ActivityIndicator activityIndicator;

        /// <summary>
        /// Handle to the running restore coroutine, kept so a second tap can stop the first run
        /// before starting a new one.
        /// </summary>
        private Coroutine restorePurchasesCoroutine;
        
        public void Awake()
        {
            settings = new Settings.Settings();
            VersionTextField.text = string.Format("Race Day version {0} (#{1})", AppVersion.GetVersion(), AppVersion.GetBuildNumber());
            RestoreInAppPurchasesBox.SetActive(false);
            // Constructed here rather than in OnEnable so RestorePurchases can call Show and Hide
            // on it whenever a restore is requested.
            activityIndicator = new ActivityIndicator(BusyIndicator, BackButton);
        }

        public void OnEnable()
        {
            // The music and sound toggles show "on" when the stored muted flag is false. Assigning
            // isOn raises the toggle's value-changed event when the value actually changes.
            MusicToggle.isOn = !settings.MusicMuted;
            SoundEffectsToggle.isOn = !settings.SoundEffectsMuted;
            RecordReplaysToggle.isOn = settings.ShouldRecordReplays;
            UpdateLabels();

            // Runs alongside the user-details request below; the two finish independently.
            StartCoroutine(DownloadAvatar());

            // Without a token the server call is skipped and a connection-error dialog is shown
            // instead.
            if (!string.IsNullOrEmpty(settings.AccessToken))
                LoadUserDetailsFromServer();
            else
            {
                Debug.LogWarning("No access token: cannot update user details from server.");
                ModalDialog.ShowModalDialogWithOkButton(Messages.ConnectionError);
            }
        }

        public void OnToggleRecordReplays(bool isOn)
        {
            // Turning the toggle on is refused on devices without recorder support. The toggle is
            // forced back off and the stored setting is left as it was.
            if (isOn && !VideoRecorder.IsSupportedOnCurrentDevice())
            {
                ModalDialog.ShowModalDialogWithOkButton("Sorry, recording of replays is not\nsupported on your device.");
                RecordReplaysToggle.isOn = false;
                return;
            }

            settings.ShouldRecordReplays = isOn;
        }


        public void OnToggleMusicMuted(bool isOn)
        {
            // Returns early when the toggle already matches the stored state, so re-syncing the
            // toggle in OnEnable does not restart or pause the menu music.
            if (isOn == !settings.MusicMuted)
                return;

            // The stored flag is the inverse of the toggle: toggle on means not muted, and music
            // resumes; toggle off means muted, and music pauses.
            settings.MusicMuted = !isOn;
            if (isOn)
                MenuMusicPlayer.Instance.Play();
            else
                MenuMusicPlayer.Instance.Pause();
        }

        public void OnToggleSoundEffects(bool isOn)
        {
            // The flag is written first, and the confirmation sound plays only when effects are
            // being switched on.
            settings.SoundEffectsMuted = !isOn;

            if (isOn)
            {
                // Any exception from playing the event is caught and logged, so a failed sound
                // cannot stop the setting from being saved.
                try
                {
                    RuntimeManager.PlayOneShot(EnableSoundEffectsSound);
                }
                catch (System.Exception e)
                {
                    Debug.LogError("Error playing EnableSoundEffectsSound: " + e);
                }
            }
        }

        public void OnRestorePreviousPurchases()
        {
            // Stops a restore that is already running so two restore flows never run together.
            if (restorePurchasesCoroutine != null)
                StopCoroutine(restorePurchasesCoroutine);
            restorePurchasesCoroutine = StartCoroutine(RestorePurchases());
        }

        private IEnumerator RestorePurchases()
        {
            activityIndicator.Show();

            // When the store is not ready, purchasing is initialized and the coroutine waits up to
            // 5 seconds for initialization to stop. It then checks again and gives up with a
            // dialog if the store is still not ready.
            if (!Store.Instance.IsInitialized())
            {
                Store.Instance.InitializePurchasing();
                yield return new WaitUntilWithTimeout(5f, () => !Store.Instance.IsInitializing);
                if (!Store.Instance.IsInitialized())
                {
                    activityIndicator.Hide();
                    ModalDialog.ShowModalDialogWithOkButton("Could not restore purchases now, please try later.");
                    yield break;
                }
            }

            bool didRestorePurchases = false;
            bool didGetCallback = false;
            // The callback sets both flags; the coroutine has no timeout here and stays suspended
            // until the callback has run.
            Store.Instance.RestorePurchases((ok) => { didRestorePurchases = ok; didGetCallback = true; });
            yield return new WaitUntil(() => didGetCallback);

            activityIndicator.Hide();
            
            string message = didRestorePurchases
                ? "Previous purchases were successfully restored!"
                : "Failed to restore purchases!\nPlease try again later.";
            ModalDialog.ShowModalDialogWithOkButton(message);
        }

        private void UpdateLabels()
        {
            UsernameTextField.text = settings.Username;
        }

        private IEnumerator DownloadAvatar()
        {
            // Only a null user ID skips the download, and the placeholder avatar stays.
            if (settings.UserId == null)
            {
                Debug.Log("User ID does not exist, so we keep the placeholder avatar and skip downloading from server.");
                yield break;
            }

            AvatarActivityIndicator.SetActive(true);

            // Yielding the nested coroutine keeps the avatar spinner visible until the avatar
            // request completes, whether it succeeds or fails.
            yield return StartCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(settings.UserId, settings.Username, (Sprite sprite) =>
            {
                // The null check uses Unity's destroyed-object comparison, so a sprite that
                // arrives after the image is gone is dropped.
                if (AvatarImage != null)
                    AvatarImage.sprite = sprite;
            }, (string errorMessage) =>
            {
                Debug.LogWarning("Could not update avatar image in settings view: " + errorMessage);
            }));

            AvatarActivityIndicator.SetActive(false);
        }

        private void LoadUserDetailsFromServer()
        {
            // On success, username and email are written to settings and the label is refreshed.
            // On failure, the server's error text is shown in a dialog.
            RestApi.Instance.GetUserDetails(
                (JSONObject json) =>
                {
                    Debug.Log("Updating user details from server.");
                    settings.Username = json.GetString("username");
                    settings.Email = json.GetString("email");
                    UpdateLabels();
                }, (string errorMessage) =>
                {
                    Debug.Log("Could not load user details: " + errorMessage);
                    ModalDialog.ShowModalDialogWithOkButton(errorMessage);
                });
        }
    }
}
