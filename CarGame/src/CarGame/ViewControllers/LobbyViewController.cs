/*
 * Runs the multiplayer lobby screen. It connects through a lobby session, fills the player boxes
 * from each received player list, shows the countdown, and loads the level when the server closes
 * the lobby. Session events are subscribed in Start and unsubscribed in OnDestroy, and the
 * component runs the session's coroutines through ICoroutineRunner. The car and wheel menus swap
 * places with the main lobby panel, and a selection that is allowed is sent to the server as the
 * new car configuration. Errors restore the panels, disconnect and show a dialog that leads back
 * to game mode selection.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

using TMPro;

using CarGame.Level;
using CarGame.Network;
using CarGame.Settings;
using CarGame.Sound;
using CarGame.Model;
using CarGame.UI;

using Object = UnityEngine.Object;
using ICoroutineRunner = CarGame.Network.LobbySession.ICoroutineRunner;

namespace CarGame.ViewControllers
{
	/* LobbyViewController controls the view and relevant logic for showing the lobby
	 * with all players waiting to play. */
	public class LobbyViewController : MonoBehaviour, ICoroutineRunner
	{
		public TextMeshProUGUI StatusText;
		public GameObject NextLevelBackground;
		public TextMeshProUGUI LevelNameText;
		public GameObject ChangeUsernameTip;
		public MenuViewController MenuViewController;
		public GameObject LobbyServerPrefab;

		public GameObject ChangeCarButton;
		public GameObject ChangeWheelsButton;
		public AvatarContainer AvatarContainer;

		public GameObject LobbyGUI;
		public GameObject CarMenuScrollView;
		public GameObject WheelMenuGUI;
		public GameObject LockedWheelPurchaseTip;

		private LevelDescription level = LevelDescription.None;
		private ISettings settings;
		private List<Player> playerList;
		private LobbyPlayerSpriteViewController[] playerBoxes;
		private CarMenu carMenu;
		private WheelMenu wheelMenu;
		/// <summary>
		/// Can be set before Start to supply a session; otherwise Start creates one.
		/// </summary>
		public ILobbySession LobbySession;
		private bool isLoadingNewLevel; // Indicates that we are transitioning to the selected level

		public bool IsFriendlyGame;

		public void Awake()
		{
			settings = new Settings.Settings();
			playerList = new List<Player>();
			// Boxes are found once, and their count caps how many players can be shown.
			playerBoxes = GetComponentsInChildren<LobbyPlayerSpriteViewController>();
			carMenu = CarMenuScrollView.GetComponentInChildren<CarMenu>();
			carMenu.OnCarSelected += CarSelected;
			wheelMenu = WheelMenuGUI.GetComponentInChildren<WheelMenu>();
			wheelMenu.OnWheelSelected += WheelSelected;

			// The tip appears only when settings say the username was generated.
			ChangeUsernameTip.SetActive(settings.GeneratedUsername);
			NextLevelBackground.SetActive(false);
			ChangeCarButton.SetActive(false);
			ChangeWheelsButton.SetActive(false);
		}

		public void Start()
		{
			if (LobbySession == null)
			{
				// The session receives CreateLobby to build lobby objects and this component as
				// its coroutine runner.
				LobbySession = new global::CarGame.Network.LobbySession(
					CreateLobby,
					this,
					null,
					null);
			}

			LobbySession.OnConnectedReceived += ReceivedConnect;
			LobbySession.OnPlayerListReceived += ReceivedPlayerList;
			LobbySession.OnCountdownReceived += ReceivedCountdown;
			LobbySession.OnLobbyClosedReceived += ReceivedLobbyClosed;
			LobbySession.OnUnknownContentReceived += ReceivedUnknownContent;
			LobbySession.OnConnectionError += OnConnectionError;
			// Handlers are attached before connecting starts, so events raised while connecting
			// reach them.
			LobbySession.StartConnectingToLobby();
		}

		public void OnDestroy()
		{
			carMenu.OnCarSelected -= CarSelected;
			wheelMenu.OnWheelSelected -= WheelSelected;

			LobbySession.OnConnectedReceived -= ReceivedConnect;
			LobbySession.OnPlayerListReceived -= ReceivedPlayerList;
			LobbySession.OnCountdownReceived -= ReceivedCountdown;
			LobbySession.OnLobbyClosedReceived -= ReceivedLobbyClosed;
			LobbySession.OnUnknownContentReceived -= ReceivedUnknownContent;
			LobbySession.OnConnectionError -= OnConnectionError;
			LobbySession.UnsubscribeFromLobbyEvents();
		}

		/* Resets lobby session and destroy it. Used when going back out of the lobby scene
			or receiving LobbyClosed from websocket server. */
		public void DisconnectAndExit()
		{
			try
			{
				// finally destroys the object even when disconnecting throws, and the exception
				// still propagates.
				LobbySession.DisconnectAndDestroy();
			}
			finally
			{
				Destroy(this.gameObject);
			}
		}

		/* OnBack is called when the player presses the back button in player menu */
		public void OnBack()
		{
			CarMenuScrollView.SetActive(false);
			GoToSelectGameMode();
		}

		public void OnChangeCar()
		{
			LobbyGUI.SetActive(false);
			CarMenuScrollView.SetActive(true);
		}

		public void OnChangeWheel()
		{
			CarDescription carConfig = CarDescriptionRepository.Instance.GetDescription(settings.CarName, settings.CarSkin);
			// Passing true includes inactive children, because WheelMenuGUI is only activated
			// further down.
			CarPreview carPreview = WheelMenuGUI.GetComponentInChildren<CarPreview>(true);
			string carId = carPreview.ChooseCar(carConfig.Id, false);
			carPreview.WheelDescriptionId = settings.GetSelectedWheelForCar(carConfig.Id);
			carPreview.UpdatePreview();
			string carName = carConfig.CarName + " " + carConfig.CarSkin;

			LobbyGUI.SetActive(false);
			WheelMenuGUI.SetActive(true);

			wheelMenu.SetupMenu(carId, carName);
		}

		private void GoToSelectGameMode()
		{
			this.MenuViewController.GoToSelectGameModeOrTutorial();
			Destroy(this.gameObject);
			// Unity's Destroy takes effect at the end of the frame, so this call still runs on a
			// live component.
			LobbySession.DisconnectAndDestroy();
		}

		private bool IsDestroyed()
		{
			// Relies on Unity's overloaded ==, under which a destroyed object compares equal to
			// null.
			return this.gameObject == null;
		}

		private void ShowErrorAndExit(string err)
		{
			if(IsDestroyed())
			{
				return;
			}

			WheelMenuGUI.SetActive(false);
			CarMenuScrollView.SetActive(false);
			LobbyGUI.SetActive(true);

			// A failure to disconnect is only logged, so the error dialog is still shown.
			try
			{
				LobbySession.DisconnectAndDestroy();
			}
			catch (System.Exception e)
			{
				Debug.LogWarning("Unexpected error when disconnecting from lobby server. (Disconnect-error will be ignored.) " + e);
			}

			StatusText.text = string.Empty;

			Debug.Log(err);
			// OK leads to GoToSelectGameMode, which leaves the lobby menu and destroys this object
			// and the session.
			ModalDialog.ShowModalDialog(err, new ModalDialog.ButtonTextAndEvent("OK", GoToSelectGameMode));
		}

		private global::CarGame.Network.Lobby CreateLobby(string servername, int portNumber)
		{
			return global::CarGame.Network.Lobby.CreateLobbyFromPrefab(servername, portNumber, LobbyServerPrefab);
		}

		private void ReceivedConnect(string lobbyId, LevelDescription level)
		{
			if(IsDestroyed())
			{
				// Lobby closed before we received the ping
				return;
			}

			UpdateStatusLabelWaitingForPlayers();
			this.level = level;
			LevelNameText.text = level.Name;
			NextLevelBackground.SetActive(true);
		}

		private void ReceivedUnknownContent()
		{
			ShowErrorAndExit(Messages.UnknownContent);
		}

		private void ReceivedPlayerList(List<Player> newPlayerList)
		{
			// Keep self as the first player in the list
			playerList = newPlayerList.OrderBy(player => player.UserId != settings.UserId).ToList();

			// Show config buttons after we are connected and received the list of players
			ChangeCarButton.SetActive(true);
			ChangeWheelsButton.SetActive(true);

			// Players beyond the number of boxes are not shown, and boxes beyond the player count
			// are set empty.
			for (int i = 0; i < playerBoxes.Length; i++)
			{
				// Display player boxes with saved car configurations
				if (i < playerList.Count)
				{
					playerBoxes[i].SetPlayer(playerList[i].Username);
					playerBoxes[i].DownloadAndSetAvatar(playerList[i].UserId, playerList[i].Username, AvatarContainer);
					playerBoxes[i].ShowCarPreview(playerList[i].CarDescription, playerList[i].WheelId);

					// Store selected car configuration for self player
					if(i == 0)
					{
						// After sorting, index 0 is the own player whenever their id is in the
						// list, and their car and wheels are written to settings so the menus
						// start from them.
						var carDescription = playerList[i].CarDescription;
						settings.CarName = carDescription.CarName;
						settings.CarSkin = carDescription.CarSkin;
						settings.SetSelectedWheelForCar(carDescription.Id, playerList[i].WheelId);
					}
				}
				else // Display remaining boxes as empty
				{
					playerBoxes[i].SetEmpty();
				}
			}
		}

		private void ReceivedCountdown(int counter)
		{
			// Show 'Waiting for players' if user is the only player currently in the Lobby.
			if (playerList.Count == 1)
			{
				UpdateStatusLabelWaitingForPlayers();
				return;
			}

			// A counter of 1 gives "Starting in 1 second." and 5 gives "Starting in 5 seconds.".
			StatusText.text = string.Format("Starting in {0} second{1}.", counter, (counter <= 1) ? string.Empty : "s");
		}

		private void ReceivedLobbyClosed()
		{
			// The flag makes the level load happen once, even if the close event arrives again.
			if (isLoadingNewLevel)
			{
				Debug.LogWarning("Received LobbyClosed, but we are already loading a level. Did the server send double events? Ignoring this.");
				return;
			}
			isLoadingNewLevel = true;

			LobbySession.DontDestroyLobbyOnLoad();

			LevelLoader.LoadLevel(level);

			MenuMusicPlayer.Instance.FadeOut();
		}

		private void UpdateStatusLabelWaitingForPlayers()
		{
			StatusText.text = IsFriendlyGame ? "Waiting for players..." : "Searching for players...";
		}

		private void CarSelected(string carId)
		{
			var carDescription = CarDescriptionRepository.Instance.GetDescriptionWithId(carId);

			// Ask the player to purchase the car if it is premium
			int userLevel = ExperiencePoints.GetLevelForXP(settings.ExperiencePoints);
			// The lock check uses the level that matches the player's current XP.
			bool isUnlocked = CarDescriptionRepository.IsUnlocked(carDescription.ProductId, userLevel);
			if (!isUnlocked)
			{
				int requiredLevel = ExperienceRewards.LevelFor(carDescription.ProductId);
				// PurchaseOnly marks cars that no level unlocks, so the dialog only mentions
				// buying.
				if(requiredLevel == ExperienceRewards.PurchaseOnly)
				{
					ModalDialog.ShowModalDialogWithOkButton("The " + carDescription.CarName + " is a premium car that must be purchased.", null);
				}
				else
				{
					ModalDialog.ShowModalDialogWithOkButton("The " + carDescription.CarName + " is locked until you\npurchase it or reach level " + requiredLevel + ".", null);
				}

				return;
			}

			CarMenuScrollView.SetActive(false);
			LobbyGUI.SetActive(true);
			// The car keeps the wheels last saved for it in settings.
			var wheelDescriptionId = settings.GetSelectedWheelForCar(carId);
			LobbySession.SendCarConfig(carDescription.CarName, carDescription.CarSkin, wheelDescriptionId);
		}

		private void WheelSelected(string wheelProductId, bool unlocked)
		{
			// The tip shows only for locked wheels; picking a locked wheel only updates the
			// preview and leaves the wheel menu open.
			LockedWheelPurchaseTip.SetActive(!unlocked);

			if (!unlocked)
			{
				// Only show wheel preview if wheel is not unlocked
				var carPreview = WheelMenuGUI.GetComponentInChildren<CarPreview>();
				carPreview.WheelDescriptionId = wheelProductId;
				carPreview.UpdatePreview();
				return;
			}

			WheelMenuGUI.SetActive(false);
			LobbyGUI.SetActive(true);

			// Uses the car stored in settings, which ReceivedPlayerList updates from the server's
			// configuration for the own player.
			var carName = settings.CarName;
			var carSkin = settings.CarSkin;
			LobbySession.SendCarConfig(carName, carSkin, wheelProductId);
		}

		private void OnConnectionError(string errorMessage)
		{
			ShowErrorAndExit(errorMessage);
		}

		Coroutine ICoroutineRunner.StartCoroutine(System.Collections.IEnumerator coroutine)
		{
			// Forwards to MonoBehaviour.StartCoroutine, so the session's coroutines run on this
			// component and stop when it is destroyed.
			return StartCoroutine(coroutine);
		}
	}
}
