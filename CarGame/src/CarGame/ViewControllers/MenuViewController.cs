/*
 * Drives navigation in the menu scene. Each GoTo method logs an analytics screen name where it has
 * one, then calls ActivateOnlyOnePanel, which shows at most one scene panel and clears away lobby
 * and out-of-fuel views. Lobby and invite screens are not scene panels: they are prefab instances
 * created under the root canvas, configured and then activated. Start picks the first screen from
 * state recorded before it runs: the Android photo-resume flag, StartOnQuickGameMenu, the invite
 * parameters or the rematch parameters. SelectLevel stores a level that GoToOfflinePractice later
 * loads.
 */
using System;
using UnityEngine;
using Game = CarGame.Game;
using CarGame.Network;
using CarGame.Model;
using CarGame.Level;
using CarGame.Sound;
using CarGame.UI;
using CarGame.Settings;

namespace CarGame.ViewControllers
{
    /// <summary>
    /// Root of the menu scene: shows one panel at a time and opens lobby or invite prefabs on the
    /// root canvas.
    /// </summary>
    public class MenuViewController : MonoBehaviour
    {
        /// <summary>
        /// Every panel field from here to LevelAwardsPanel gets SetActive on each switch in
        /// ActivateOnlyOnePanel, so each must be assigned in the scene; one unassigned reference
        /// stops the switch before the lobby and out-of-fuel cleanup runs.
        /// </summary>
        public GameObject MainPanel;
        public GameObject LeaderboardPanel;
        public GameObject SettingsPanel;
        public GameObject AccountPanel;
        public GameObject ChangeAvatarPanel;
        /// <summary>
        /// Typed as its controller so GoToInput can hand it back to the caller, who configures the
        /// form after it is shown.
        /// </summary>
        public InputFormViewController InputFormPanel;
        public GameObject NotificationsSettingsPanel;
        public GameObject CreditsPanel;
        public GameObject SelectGameModePanel;
        public GameObject TutorialPanel;
        public GameObject DebugPanel;
        public GameObject SelectLevelMenuPanel;
        public GameObject PracticeModeMenuPanel;
        public GameObject GaragePanel;
        public GameObject GarageWheelsPanel;
		/// <summary>
		/// Typed as its controller so GoToCarDetailsGarage can call ShowCar; panel switching uses
		/// its gameObject.
		/// </summary>
		public CarDetailsGarageViewController CarDetailsGaragePanel;
        /// <summary>
        /// InterstitialAds and DebugButton are not handled by ActivateOnlyOnePanel; in this class
        /// only GoToHome changes them, so they keep their state across the other panel switches.
        /// </summary>
        public GameObject InterstitialAds;
        /// <summary>
        /// Prefabs rather than scene panels: each call to GoToLobby or
        /// InstantiateInviteFriendsPanel creates a new instance of one of them.
        /// </summary>
        public GameObject QuickPlayPanelPrefab;
        public GameObject InviteFriendsPanelPrefab;
        public GameObject LevelAwardsPanel;
        public GameObject DebugButton;

        /// <summary>
        /// Read only once, in Start, so setting it after Start has run changes nothing.
        /// </summary>
        public bool StartOnQuickGameMenu { get; set; }

        /// <summary>
        /// Set by SelectLevel; GoToOfflinePractice loads whatever is stored here.
        /// </summary>
        private LevelDescription level;

        /// <summary>
        /// Created in Awake and read by GoToSelectGameModeOrTutorial and by the client version
        /// check in Start.
        /// </summary>
        private ISettings settings;

        public void Awake()
        {
            SplashScreenManager.LoadSplashScreenSceneIfNotShownYet();

            settings = new Settings.Settings();
        }

        /// <summary>
        /// These are structs held in fields, so StartInInviteLobby and StartInRematchLobby assign
        /// straight into the stored values rather than into copies, and Start sees what they wrote.
        /// </summary>
        private struct InitialInviteGameParameters
        {
            public string LobbyServer;
            public string LobbyKey;
        }

        /// <summary>
        /// A non-null Lobby is what Start treats as a rematch; LobbyKey and Level are passed
        /// unchanged into FriendLobbySession.
        /// </summary>
        private struct RematchParameters
        {
            public ILobby Lobby;
            public string LobbyKey;
            public LevelDescription Level;
        }

        /// <summary>
        /// Filled by StartInInviteLobby or StartInRematchLobby, which must be called before Start
        /// to take effect.
        /// </summary>
        private InitialInviteGameParameters initialInviteGameParameters = new InitialInviteGameParameters();
        private RematchParameters rematchParameters = new RematchParameters();

        public void Start()
        {
            // A rematch keeps its existing Lobby object; in every other case a leftover Lobby from
            // an earlier game is destroyed.
            bool isRematch = rematchParameters.Lobby != null;

            // FindObjectOfType returns a single active Lobby, so only that one instance is
            // destroyed here.
            if (!isRematch)
            {
                var lobbyServer = UnityEngine.Object.FindObjectOfType<Lobby>();

                if (lobbyServer != null)
                {
                    UnityEngine.Object.Destroy(lobbyServer.gameObject);
                }
            }

            MemoryWarningMessageReceiver.DoMemoryMaintenance();

            MenuMusicPlayer.Instance.Play();

            // Android can restart the Unity activity while the camera is open; the avatar flow
            // resumes on the account panel instead of the normal start screen.
            if (Application.platform == RuntimePlatform.Android && AvatarImageGetterAndroid.UnityWasRestartedWhileUserWasTakingPhoto())
            {
                Debug.Log ("Unity activity was restarted while the user was taking a photo. Going to resume that operation.");

                GoToAccount ();
                // The resumed flow ends in GoToChangeAvatar, which replaces the account panel with
                // the change-avatar panel.
                AvatarImageGetterAndroid avatarImageGetter = UnityEngine.Object.FindObjectOfType<AvatarImageGetterAndroid>();
				// On success the avatar getter calls GoToChangeAvatar with the new texture.
				avatarImageGetter.ResumeAvatarImageGetterAfterRestart(
					GoToChangeAvatar,
					(string errorMessage) => { ModalDialog.ShowModalDialogWithOkButton(errorMessage, null); });
            }
            else if (StartOnQuickGameMenu)
            {
                // Start destinations are checked in a fixed order: photo resume, quick play,
                // invite, rematch, then home.
                GoToQuickPlay();
            }
            else if (initialInviteGameParameters.LobbyServer != null)
            {
                // Only LobbyServer is tested to pick this branch; LobbyKey is passed on as stored,
                // even if it was never set.
                GoToInvitedByFriend(initialInviteGameParameters.LobbyServer, initialInviteGameParameters.LobbyKey);
            }
            else if (isRematch)
            {
                // The struct is passed by value, so GoToFriendRematch gets a copy of the three
                // stored values.
                GoToFriendRematch(rematchParameters);
            }
            else
            {
                GoToHome();

                // Check if client version has expired
                ClientVersionChecker clientVersionChecker = new ClientVersionChecker(settings);
                // The version check runs only on this default home path, not when the menu opens
                // on quick play, an invite, a rematch or the photo resume.
                clientVersionChecker.CheckClientVersion();
            }
        }

        public void GoToHome()
        {
            BitAnalytics.Instance.LogScreen("Home");

            ActivateOnlyOnePanel(MainPanel);
            InterstitialAds.SetActive(true);
            DebugButton.SetActive(false);
        }

        public void GoToLeaderboard()
        {
            BitAnalytics.Instance.LogScreen("AllLeaderBoards");

            ActivateOnlyOnePanel(LeaderboardPanel);
        }

        public void GoToSettings()
        {
            BitAnalytics.Instance.LogScreen("Settings");

            ActivateOnlyOnePanel(SettingsPanel);
        }

        public void GoToAccount()
        {
            BitAnalytics.Instance.LogScreen("AccountSettings");

            ActivateOnlyOnePanel(AccountPanel);
        }

        public void GoToChangeAvatar(Texture2D newAvatarTexture)
        {
            // The texture is handed over before activation, so the panel already has it when it
            // becomes visible.
            ChangeAvatarPanel.GetComponent<ChangeAvatarViewController>().SetNewAvatarTexture(newAvatarTexture);
            ActivateOnlyOnePanel(ChangeAvatarPanel);
        }

        public InputFormViewController GoToInput()
        {
            ActivateOnlyOnePanel(InputFormPanel.gameObject);
            return InputFormPanel;
        }

        public void GoToCredits()
        {
            BitAnalytics.Instance.LogScreen("Credits");

            ActivateOnlyOnePanel(CreditsPanel);
        }

        public void GoToNotificationsSettings()
        {
            BitAnalytics.Instance.LogScreen("NotificationSettings");

            ActivateOnlyOnePanel(NotificationsSettingsPanel);
        }

        public void GoToSelectGameModeOrTutorial()
        {
            // Players without a completed tutorial get TutorialPanel, and no screen is logged for
            // that branch. LoginViewController sets HasCompletedTutorial after a login, so a
            // logged-in user goes straight to game mode selection.
            if (settings.HasCompletedTutorial)
            {
                BitAnalytics.Instance.LogScreen("SelectGameMode");

                ActivateOnlyOnePanel(SelectGameModePanel);
            }
            else
            {
                ActivateOnlyOnePanel(TutorialPanel);
            }
        }

        public void GoToSelectLevelMenu()
        {
            ActivateOnlyOnePanel(SelectLevelMenuPanel);
        }

        public void GoToPracticeModeMenu()
        {
            BitAnalytics.Instance.LogScreen("PracticeLobby");

            ActivateOnlyOnePanel(PracticeModeMenuPanel);
        }

        public void GoToOfflinePractice()
        {
            // Uses whatever SelectLevel last stored; if SelectLevel was never called, level is
            // still null when it is passed here.
            LevelLoader.LoadLevel (level);
            MenuMusicPlayer.Instance.FadeOut();
        }

        public void GoToQuickPlay()
        {
            // Panels are hidden first; this also closes any existing lobby view before a new one
            // opens.
            DeactivateAllPanels();
            // A null session and a false flag set quick play apart from the friend and rematch
            // paths, which pass a session and true.
            GoToLobby(null, false);
        }

		public void GoToInviteFriends()
		{
			BitAnalytics.Instance.LogScreen("InviteFriends");

			DeactivateAllPanels();

            InstantiateInviteFriendsPanel(
                (InviteFriendsViewController inviteFriendsViewController) => { inviteFriendsViewController.StartAsTheInviter(); },
                (GameObject go, ILobbySession lobbySession) => {
                    // The invite panel instance is destroyed before moving on, whether or not a
                    // session came back.
                    Destroy(go);

                    if (lobbySession != null)
                    {
                        GoToLobby(lobbySession, true);
                    }
                    else
                    {
                        // The inviter goes back to game mode selection; an invitee instead goes
                        // home.
                        GoToSelectGameModeOrTutorial();
                    }
                });
		}

        public void StartInInviteLobby(string lobbyServer, string lobbyKey)
        {
            initialInviteGameParameters.LobbyServer = lobbyServer;
            initialInviteGameParameters.LobbyKey = lobbyKey;
        }

        public void StartInRematchLobby(ILobby lobby, string lobbyKey, LevelDescription level)
        {
            rematchParameters.Lobby = lobby;
            rematchParameters.LobbyKey = lobbyKey;
            rematchParameters.Level = level;
        }

        public void GoToInvitedByFriend(string lobbyServer, string lobbyKey)
        {
            BitAnalytics.Instance.LogScreen("InviteFriends");

            DeactivateAllPanels();

            InstantiateInviteFriendsPanel(
                (InviteFriendsViewController inviteFriendsViewController) =>
                {
                    Debug.Log ("Invited by friend, we now set server name and key.");
                    // The arguments go in key, then server order, the reverse of this method's own
                    // parameters.
                    inviteFriendsViewController.StartAsBeingInvited(lobbyKey, lobbyServer);
                },
                (GameObject go, ILobbySession lobbySession) =>
                {
                    Destroy(go);

                    if (lobbySession != null)
                    {
                        GoToLobby(lobbySession, true);
                    }
                    else
                    {
                        GoToHome();
                    }
                });
        }

        public void GoToDebugMenu()
        {
            ActivateOnlyOnePanel(DebugPanel);
        }

        public void GoToGarage(string carIdToUpdate = null)
        {
            if (!string.IsNullOrEmpty(carIdToUpdate))
            {
                // Wheel choices for that car are refreshed before the garage is shown.
                GaragePanel.GetComponentInChildren<CarMenu>(true).UpdateWheelForCarWithId(carIdToUpdate);
            }

            BitAnalytics.Instance.LogScreen("Garage");

            ActivateOnlyOnePanel(GaragePanel);
        }

        public void GoToGarageFromPracticeMode()
        {
            // Subscription is removed in ReturnToPracticeModeMenuFromGarage, so the first car
            // selection returns to practice mode just once.
            GaragePanel.GetComponent<GarageViewController>().OnCarSelected += ReturnToPracticeModeMenuFromGarage;

            BitAnalytics.Instance.LogScreen("Garage");

            ActivateOnlyOnePanel(GaragePanel);
        }

        public void ReturnToPracticeModeMenuFromGarage()
        {
            GaragePanel.GetComponent<GarageViewController>().OnCarSelected -= ReturnToPracticeModeMenuFromGarage;

            ActivateOnlyOnePanel(PracticeModeMenuPanel);
        }

        public void GoToWheelsGarage(string carId = null)
        {
            if (!string.IsNullOrEmpty(carId))
            {
                // Looked up only when an id is given; otherwise the wheels view keeps the car
                // description it had before.
                CarDescription carDescription = CarDescriptionRepository.Instance.GetDescriptionWithId(carId);
                GarageWheelsPanel.GetComponentInChildren<GarageWheelsViewController>(true).CarDescription = carDescription;
            }

            BitAnalytics.Instance.LogScreen("GarageWheels");

            ActivateOnlyOnePanel(GarageWheelsPanel);
        }

        public void GoToCarDetailsGarage(CarDescription carDescription)
        {
            BitAnalytics.Instance.LogScreen("GarageDetail");

            // First show content, then switch panels
            CarDetailsGaragePanel.ShowCar(carDescription);

            ActivateOnlyOnePanel(CarDetailsGaragePanel.gameObject);
        }

        public void SelectLevel(LevelDescription level)
        {
            // Only stores the level; nothing is loaded until GoToOfflinePractice runs.
            this.level = level;
        }

        public void GoToLevelAwardsMenu()
        {
            BitAnalytics.Instance.LogScreen("PlayerLevel");

            ActivateOnlyOnePanel(LevelAwardsPanel);
        }

        private void GoToFriendRematch(RematchParameters rematchParameters)
        {
            DeactivateAllPanels();

            // The last argument is true for rematches.
            var lobbySession = new FriendLobbySession(rematchParameters.Lobby, rematchParameters.LobbyKey, rematchParameters.Level, true);

            GoToLobby(lobbySession, true);
        }

        /// <summary>
        /// onStart runs after CompletionHandler is set and before activation, so its setup is in
        /// place when the panel starts.
        /// </summary>
        private void InstantiateInviteFriendsPanel(Action<InviteFriendsViewController> onStart,
                                                   Action<GameObject, ILobbySession> onComplete)
        {
            var rootCanvas = RootCanvasUtil.GetRootCanvas();

            var go = Instantiate(InviteFriendsPanelPrefab);
            // false keeps the prefab's local layout instead of preserving its world position under
            // the canvas.
            go.transform.SetParent(rootCanvas.transform, false);

            var inviteFriendsViewController = go.GetComponent<InviteFriendsViewController>();
            // The handler receives the panel's GameObject so the caller can destroy it, plus a
            // lobby session or null; both callers in this class branch on that null.
            inviteFriendsViewController.CompletionHandler = onComplete;

            onStart(inviteFriendsViewController);

            go.SetActive(true);
        }

        /// <summary>
        /// Each call instantiates a fresh lobby view. Every caller in this class first runs
        /// DeactivateAllPanels, which asks an existing LobbyViewController to disconnect before the
        /// new one appears.
        /// </summary>
        private void GoToLobby(ILobbySession lobbySession, bool isFriendlyGame)
		{
			BitAnalytics.Instance.LogScreen("Lobby");

			var rootCanvas = RootCanvasUtil.GetRootCanvas();

			var go = Instantiate(QuickPlayPanelPrefab);
			
			go.transform.SetParent(rootCanvas.transform, false);
			
			var lobbyViewController = go.GetComponent<LobbyViewController>();
			// Session and flags are set while the prefab is still inactive, so its OnEnable can
			// read them.
			lobbyViewController.MenuViewController = this;
            lobbyViewController.LobbySession = lobbySession;
            lobbyViewController.IsFriendlyGame = isFriendlyGame;
			
			go.SetActive(true);
		}

        private void DeactivateAllPanels()
        {
            ActivateOnlyOnePanel(null);
        }

        /// <summary>
        /// Passing null hides every panel. Each panel switch also disconnects any open lobby and
        /// removes an out-of-fuel dialog.
        /// </summary>
        private void ActivateOnlyOnePanel(GameObject panel)
        {
            // Each panel is compared by reference with the argument, so null matches none of them
            // and a GameObject missing from this list is never shown by this method.
            MainPanel.SetActive(MainPanel == panel);
            LeaderboardPanel.SetActive(LeaderboardPanel == panel);
            SettingsPanel.SetActive(SettingsPanel == panel);
            CreditsPanel.SetActive(CreditsPanel == panel);
            AccountPanel.SetActive(AccountPanel == panel);
            NotificationsSettingsPanel.SetActive(NotificationsSettingsPanel == panel);
            ChangeAvatarPanel.SetActive(ChangeAvatarPanel == panel);
            InputFormPanel.gameObject.SetActive(InputFormPanel.gameObject == panel);
            NotificationsSettingsPanel.SetActive(NotificationsSettingsPanel == panel);
            SelectGameModePanel.SetActive(SelectGameModePanel == panel);
            PracticeModeMenuPanel.SetActive(PracticeModeMenuPanel == panel);
            SelectLevelMenuPanel.SetActive(SelectLevelMenuPanel == panel);
            TutorialPanel.SetActive(TutorialPanel == panel);
            DebugPanel.SetActive(DebugPanel == panel);
            GaragePanel.SetActive(GaragePanel == panel);
            GarageWheelsPanel.SetActive(GarageWheelsPanel == panel);
			CarDetailsGaragePanel.gameObject.SetActive(CarDetailsGaragePanel.gameObject == panel);
            LevelAwardsPanel.SetActive(LevelAwardsPanel == panel);
			
			// This runs on every switch, even between ordinary panels; FindObjectOfType finds just
			// one active LobbyViewController, so only that one is asked to disconnect.
			LobbyViewController lobbyViewController = UnityEngine.Object.FindObjectOfType<LobbyViewController>();
			
			if (lobbyViewController != null)
			{
				lobbyViewController.DisconnectAndExit();
			}

			// The out-of-fuel view is destroyed rather than hidden, so it has to be created again
			// to appear a second time.
			OutOfFuelViewController outOfFuelViewController = UnityEngine.Object.FindObjectOfType<OutOfFuelViewController>();
			
			if (outOfFuelViewController != null)
			{
				UnityEngine.Object.Destroy(outOfFuelViewController.gameObject);
			}
        }
    }
}
