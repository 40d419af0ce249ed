/*
 * Debug menu that shows and changes developer settings and forces game states for testing. Awake
 * creates the settings object; Start then copies stored flags into the two toggles and fills the
 * build-info text. The remaining public methods are UI event handlers: each changes settings,
 * PlayerPrefs, the fuel tank, XP or notifications, and most confirm with a modal dialog. Settings
 * are shared through the single `settings` instance created in Awake, so Start and every handler
 * depend on Awake having run first.
 */
using System;
using CarGame.Game;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame
{
    using ViewControllers;
    using CarGame.Network;
    using CarGame.UI;
    using CarGame.Settings;
    using CarGame.Model;

    public class DebugViewController : MonoBehaviour
    {
        /// <summary>
        /// Used only by OnBack; ShowInterstitialAd looks its menu controller up at runtime instead.
        /// </summary>
        public MenuViewController MenuViewController;
        public Toggle FpsDebugEnabledToggle;
        public Text BuildInfo;
        public Toggle ForceVideoRecordingSupportedToggle;
        /// <summary>
        /// Created in Awake; every handler and Start read or write stored values through this one
        /// instance.
        /// </summary>
        ISettings settings;

        public void Awake()
        {
            settings = new Settings.Settings();
        }

        public void Start()
        {
            // Start runs after Awake, so `settings` already exists when the toggles are set to the
            // stored values.
            FpsDebugEnabledToggle.isOn = settings.IsFpsDebugEnabled;
            ForceVideoRecordingSupportedToggle.isOn = settings.IsForceVideoRecordingSupportedForDebugging;
            UpdateBuildInfo();
        }

        public void OnBack()
        {
            MenuViewController.GoToHome();
        }

        public void OnToggleFpsDebug(bool isOn)
        {
            // The counter changes at once, and the choice is also stored so later sessions can
            // read it from settings.
            if (isOn)
                FpsCounter.EnableFpsCounter();
            else
                FpsCounter.DisableFpsCounter();

            settings.IsFpsDebugEnabled = isOn;
        }

        public void OnToggleForceVideoRecordingSupported(bool isOn)
        {
            settings.IsForceVideoRecordingSupportedForDebugging = isOn;
        }

        public void OnDrainFuelTank()
        {
            // Consumes in steps of 100 until the level is no longer positive; the loop ends only
            // because each call lowers the level.
            while (FuelTank.Instance.Level > 0)
            {
                FuelTank.Instance.ConsumeFuelForPlayTime(100);
            }
            ModalDialog.ShowModalDialogWithOkButton("Fuel tank is now empty.");
        }

        public void OnResetHasCompletedTutorial()
        {
            settings.HasCompletedTutorial = false;
            ModalDialog.ShowModalDialogWithOkButton("Tutorial will now be shown next time\n"
                                                    + "play button is pressed in main menu.");
        }

        public void OnTriggerException()
        {
            // Deliberately left uncaught so that whatever global error handling the app has
            // receives it.
            throw new Exception("Testing 123: This is a test of the error handling.");
        }

        public void DeleteAllSettings()
        {
            // Removes every PlayerPrefs key, not only the game's own, which is why the dialog asks
            // for a restart.
            PlayerPrefs.DeleteAll();
            ModalDialog.ShowModalDialogWithOkButton("Settings are cleared.\nYou need to restart the app now.");
        }

        public void DeleteStoreRatingSettings()
        {
            // Removes the six keys that store the rating prompt's state, leaving all other
            // preferences untouched.
            PlayerPrefs.DeleteKey("BITStoreRatingLastPromptDateKey");
            PlayerPrefs.DeleteKey("BITStoreRatingInstallDateKey");
            PlayerPrefs.DeleteKey("BITStoreRatingUserHasRated");
            PlayerPrefs.DeleteKey("BITStoreRatingUserHasDelayedRating");
            PlayerPrefs.DeleteKey("BITStoreRatingUserHasDeclinedToRate");
            PlayerPrefs.DeleteKey("BITStoreRatingUseCount");
            ModalDialog.ShowModalDialogWithOkButton("Store rating settings are cleared.");
        }

        public void SetXpJustBeforeLevel13()
        {
            // One XP below the base for level 13, so the next XP gain crosses into level 13.
            settings.ExperiencePoints = ExperiencePoints.GetBaseXPForLevel(13) - 1;
        }

        public void ShowInterstitialAd()
        {
            // Finds the menu controller in the scene instead of using the MenuViewController
            // field, returns home, then shows the ad over the home screen.
            FindObjectOfType<MenuViewController>().GoToHome();
            var interstitialAdViewController = FindObjectOfType<InterstitialAdViewController>();
            interstitialAdViewController.ShowInterstitialForDebugging();
        }

        public void ScheduleLocalNotification()
        {
            var now = DateTime.Now;
            // The fire time is local time plus 10 seconds, matching the text in the dialog.
            NotificationHandler.Instance.ScheduleLocalNotification("tank_empty", "This is a test after 10 seconds", now + TimeSpan.FromSeconds(10));
            ModalDialog.ShowModalDialogWithOkButton("Local notifications will appear in 10 seconds");
        }

        /// <summary>
        /// JsonUtility fills these public fields by name, so each field name must match a key in
        /// the manifest JSON exactly; keys with no field are ignored.
        /// </summary>
        class UnityCloudBuildManifest
        {
            public string cloudBuildTargetName;
            public string scmCommitId;
            public string scmBranch;
            public string buildStartTime;
            public string projectId;
            public string bundleId;
            public string unityVersion;
            public string xcodeVersion;
            public string buildNumber;
        }

        void UpdateBuildInfo()
        {
            var manifestFile = (TextAsset)Resources.Load("UnityCloudBuildManifest.json");

            // With no manifest, the registration id is appended to the text already in BuildInfo;
            // with a manifest, that text is replaced first and the id is appended afterwards.
            if (manifestFile == null)
            {
                this.BuildInfo.text += "\nNotifiableDeviceReqistrationId=" + settings.NotifiableDeviceRegistrationId;
            }
            else
            {
                UnityCloudBuildManifest manifest = JsonUtility.FromJson<UnityCloudBuildManifest>(manifestFile.text);

                BuildInfo.text = "Build info from Unity Cloud build:"
                    + "\ncloudBuildTargetName: '" + manifest.cloudBuildTargetName + "'"
                    + "\nbuildNumber: '" + manifest.buildNumber + "'"
                    + "\nscmBranch: '" + manifest.scmBranch + "'"
                    + "\nscmCommitId: '" + manifest.scmCommitId + "'"
                    + "\nbuildStartTime: '" + manifest.buildStartTime + "'"
                    + "\nprojectId: '" + manifest.projectId + "'"
                    + "\nbundleId: '" + manifest.bundleId + "'"
                    + "\nxcodeVersion: '" + manifest.xcodeVersion + "'"
                    + "\nunityVersion: '" + manifest.unityVersion + "'";
                this.BuildInfo.text += "\nNotifiableDeviceReqistrationId=" + settings.NotifiableDeviceRegistrationId;
            }
        }
    }
}
