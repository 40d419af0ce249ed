/*
 * Runs one race scene from car setup to the end-of-game screen, in both a practice mode with no
 * lobby and a networked mode driven by lobby events. Awake builds the local car and wires it to
 * the camera, HUD and race progress; Start places it at the level's start marker and begins a
 * local countdown or, online, sends readiness, spawns remote cars and subscribes to lobby
 * messages. Incoming car states, finishes, timeouts and disconnects update remote cars and the
 * score board, while the local finish records a race time and tells the lobby with retries. A
 * game-finished message or a practice finish leads to the end-of-game screen over a faded
 * screenshot. Analytics, fuel use and XP are recorded there or on quit, and OnDestroy removes the
 * event handlers.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using CarGame.Camera;
using CarGame.Car;
using CarGame.Car.GameState;
using CarGame.Game;
using CarGame.Level;
using CarGame.Model;
using CarGame.Network;
using CarGame.Settings;
using CarGame.Extensions;
using CarGame.Sound;
using CarGame.UI;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Plane = UnityEngine.Plane;

namespace CarGame.ViewControllers {
	public class GameViewController : MonoBehaviour {
		public GameHud GameHud;
		public CountdownViewController Countdown;
		public ScoreBoardViewController ScoreBoard;
		public PracticeEndOfGameViewController PracticeEndOfGame;
		public MultiplayerEndOfGameViewController MultiplayerEndOfGame;
		public UnityEngine.Camera VignetteCamera;
		public RemotePlayerIndicator RemotePlayerIndicatorPrefab;
		public TextMeshProUGUI RaceTimeoutCountdownLabel;
		public TextMeshProUGUI RaceAlreadyFinishedLabel;

		/// <summary>
		/// Read for car name, skin, wheel, user id, username and experience points; created in
		/// Awake before the local car is built, because CreateLocalPlayerCar depends on it.
		/// </summary>
		private ISettings settings;
		/// <summary>
		/// Time.fixedTime when the countdown completes; it stays 0 until then, which OnQuit uses to
		/// tell whether any play time should cost fuel.
		/// </summary>
		private float timeAtRaceStart;
		/// <summary>
		/// Difference of fixed times between race start and the local finish line; for example, a
		/// start at 10.0 and a finish at 52.5 gives 42.5.
		/// </summary>
		private float localPlayerRaceTime;
		private Vector3 startPosition;
		private CarControl localCar;
		private RaceProgress raceProgress;
		private RaceResults raceResults;
		private CameraController cameraController;
		private Lobby lobby;
		private bool isPracticeMode;
		private bool localCarDidPassFinishLine;
		private bool gameIsFinished;
		/// <summary>
		/// Keeps the FollowLeadingCar loop running while true; it is cleared at the start of each
		/// leader-watch delay and when the game finishes.
		/// </summary>
		private bool doTrackLeadingOpponent;
		private bool didLogAnalytics;
		/// <summary>
		/// Set once a lobby-announced timeout deadline passes; it is only reported in multiplayer
		/// analytics.
		/// </summary>
		private bool raceTimedOut;
		private string localCarId;

		/// <summary>
		/// Remote cars keyed by username, since lobby messages identify players by username; a
		/// repeated username would make Add throw in CreateRemoteCars.
		/// </summary>
		private readonly Dictionary<string, CarControl> remoteCarControlsForUsername = new Dictionary<string, CarControl>();
		/// <summary>
		/// Usernames of remote players that have finished, skipped when choosing which opponent the
		/// camera follows.
		/// </summary>
		private readonly HashSet<string> finishedPlayers = new HashSet<string>();
		/// <summary>
		/// The local car's x position at each reset, reported with the analytics.
		/// </summary>
		private readonly IList<float> towTruckCalls = new List<float>();
		private RenderTexture endOfGameScreenshot;
		/// <summary>
		/// The local car's x position at each HUD power-up click, reported with the analytics.
		/// </summary>
		private readonly IList<float> userActivatedPowerUps = new List<float>();

		public void Awake() {
			// The order matters: settings, the race-progress object and the camera controller must
			// all exist before CreateLocalPlayerCar uses them.
			settings = new Settings.Settings();
			lobby = FindObjectOfType<Lobby>();
			// With no Lobby object in the scene, the race is treated as practice, and every
			// lobby-dependent path is skipped.
			isPracticeMode = lobby == null;
			raceProgress = FindObjectOfType<RaceProgress>();
			cameraController = UnityEngine.Camera.main.GetComponent<CameraController>();

			CreateLocalPlayerCar();
			PracticeEndOfGame.gameObject.SetActive(false);
			MultiplayerEndOfGame.gameObject.SetActive(false);
			RaceTimeoutCountdownLabel.gameObject.SetActive(false);
			RaceAlreadyFinishedLabel.gameObject.SetActive(false);

			raceResults = new RaceResults(LevelLoader.CurrentLevel.Name);
			GameHud.OnQuit += OnQuit;
		}

		/// <summary>
		/// Runs as a coroutine so it can wait for the level's start marker, which may not exist on
		/// the first frame.
		/// </summary>
		public IEnumerator Start() {
			BitAnalytics.Instance.LogScreen("Game");

			var start = GameObject.Find("start");
			if (start == null) {
				Debug.LogError("start was null at first frame. Going to try next 5 seconds.");
				// The lambda assigns the found object back to start, so a successful wait leaves
				// start non-null for the checks below.
				yield return new WaitUntilWithTimeout(5, () => (start = GameObject.Find("start")) != null);

				if (start == null) {
					Debug.LogError("Error when loading level " + LevelLoader.CurrentLevel + ". Start was not found.");
					ModalDialog.ShowModalDialogWithOkButton("Error when loading level", () => {
						OnQuit();
						LevelLoader.GotoMainMenu();
					});
					yield break;
				}
			}

			// Only x and y come from the start marker (y raised by 1); z is fixed, and remote cars
			// are spaced from this position along z.
			this.startPosition = new Vector3(start.transform.position.x, start.transform.position.y + 1, 73);
			this.PlaceCarOnGround(localCar, startPosition);
			// Called after the car is placed; in practice the bonus object is destroyed, online it
			// tracks the local car.
			InitAirborneBonus();

			if (isPracticeMode) {
				// Local game: Let car idle on start position for 3 seconds then start countdown.
				var whenToStart = DateTime.UtcNow + TimeSpan.FromSeconds(3 + SceneFader.SceneTransitionDuration / 2);
				StartCountdown(whenToStart);
				
			} else {
				// Network game: Send ready and wait for race start time.
				localCar.gameObject.AddComponent<WriteCarStateToNetworkComponent>();
				
				lobby.SendPlayerReady(OnNetworkErrorAtStartOfGame);
				CreateRemoteCars(lobby.PlayerList);

				// Recording starts after half a second rather than at once.
				this.Invoke(MaybeStartRecording, 0.5f);
				
				lobby.OnStartReceived += DidReceiveStartAtTime;
				
				// A default DateTime means no start time has arrived yet.
				var startTimeForAlreadyStartedRace = lobby.StartTimeForCurrentRace;
				if (startTimeForAlreadyStartedRace != default(DateTime)) {
					// We have already received the start time, but can only start now as we have registered the previous
					// event handler on lobby.OnStartReceived. (This may happen when the local player selects a car and
					// lobby readiness results in a start event after the countdown has started.)
					DidReceiveStartAtTime(startTimeForAlreadyStartedRace);
				}
			}

			// Subscribed last, so the finish handler can rely on the start position and mode setup
			// above.
			localCar.OnCarPassedFinishLine += LocalCarPassedFinishLine;
		}

		/// <summary>
		/// Removes every handler added in Start, CreateLocalPlayerCar and CreateRemoteCars;
		/// removing a C# event handler that was never added does nothing, so practice mode needs no
		/// special case.
		/// </summary>
		public void OnDestroy() {
			VideoRecorder.StopRecordingIfAny();
			if (endOfGameScreenshot != null) {
				// The screenshot texture stays in use by the end-of-game background until this
				// point.
				RenderTexture.ReleaseTemporary(endOfGameScreenshot);
			}
			
			if(lobby != null) {
				lobby.OnStartReceived -= DidReceiveStartAtTime;
				lobby.OnStateReceived -= DidReceiveState;
				lobby.OnPlayerFinishedReceived -= DidReceivePlayerFinished;
				lobby.OnRaceTimeoutReceived -= DidReceiveRaceTimeout;
				lobby.OnGameFinishedReceived -= DidReceiveGameFinished;
				lobby.OnPlayerDisconnectedReceived -= DidReceivePlayerDisconnected;
				lobby.OnLobbyDisbandedReceived -= DidReceiveLobbyDisbanded;
				lobby.OnConnectedReceived -= DidReceiveConnectedReceived;
			}

			if (localCar != null) {
				localCar.OnCarReset -= RegisterTowTruckPositionWhenUsed;
				localCar.OnCarPassedFinishLine -= LocalCarPassedFinishLine;
			}

			GameHud.OnQuit -= OnQuit;
			GameHud.OnPowerupClicked -= RegisterPowerupPositionWhenUsed;
		}

		/// <summary>
		/// Looks up the chosen car description, loads its prefab and hooks it up as the camera
		/// target, the HUD's car, the player indicator's body and the local race-progress entry.
		/// </summary>
		private void CreateLocalPlayerCar() {
			var car = CarDescriptionRepository.Instance.GetDescription(settings.CarName, settings.CarSkin);
			localCarId = car.Id;
			var carGameObject = CarLoader.LoadCar(localCarId);
			carGameObject.tag = "LocalCar";
			localCar = carGameObject.GetComponentInChildren<CarControl>();
			// The local engine is played at volume 1; remote engines use 0.6.
			localCar.AddSoundComponents(car.EngineSound, 1);
			localCar.AddLocalCarComponents();
			localCar.OnCarReset += RegisterTowTruckPositionWhenUsed;
			
			var localCarBody = localCar.gameObject;
			var localCarWheel = settings.GetSelectedWheelForCar(car.Id);
			localCar.SetWheelSprites(localCarWheel);
			cameraController.TargetBody = localCarBody;
			GameHud.CarControl = localCar;
			GameHud.OnPowerupClicked += RegisterPowerupPositionWhenUsed;

			var playerIndicator = FindObjectOfType<PlayerIndicator>();
			playerIndicator.CarBody = localCarBody;
			// Moving the indicator to first sibling draws it behind the other UI under the same
			// parent.
			playerIndicator.transform.SetAsFirstSibling();
			
			raceProgress.AddPlayer(true, localCarBody, settings.UserId, settings.Username);
		}

		private void RegisterTowTruckPositionWhenUsed() {
			towTruckCalls.Add(localCar.transform.position.x);
		}
		
		private void RegisterPowerupPositionWhenUsed() {
			userActivatedPowerUps.Add(localCar.transform.position.x);
		}

		/// <summary>
		/// Spawns one car per lobby player other than the local user, matching by UserId, and then
		/// subscribes to the lobby's race events.
		/// </summary>
		private void CreateRemoteCars(List<Player> playerList) {
			var zOffset = 0f;
			foreach (var player in playerList) {
				if (player.UserId == settings.UserId) {
					continue;
				}
				
				var carGameObject = CarLoader.LoadCar(player.CarDescription.Id);
				var carControl = carGameObject.GetComponentInChildren<CarControl>();
				
				carControl.AddSoundComponents(player.CarDescription.EngineSound, 0.6f, startEngineAtSustainPoint: true);
				carControl.SetWheelSprites(player.WheelId);
				
				var carBody = carControl.gameObject;
				
				// Each remote car sits 2 units further along z than the last: with three
				// opponents, they land at +2, +4 and +6 from the local car.
				zOffset += 2f;
				PlaceCarOnGround(carControl, startPosition + new Vector3(0, 0, zOffset));

				var playerIndicator = Instantiate(RemotePlayerIndicatorPrefab);
				playerIndicator.transform.SetParent(RootCanvasUtil.GetRootCanvas().transform, false);
				playerIndicator.transform.SetAsFirstSibling();

				playerIndicator.SetUsername(player.Username);
				playerIndicator.CarBody = carBody;
				
				remoteCarControlsForUsername.Add(player.Username, carControl);
				raceProgress.AddPlayer(false, carBody, player.UserId, player.Username);
			}
			
			// Subscribed after all remote cars exist, so incoming states can find their car in the
			// dictionary.
			lobby.OnStateReceived += DidReceiveState;
			lobby.OnPlayerFinishedReceived += DidReceivePlayerFinished;
			lobby.OnRaceTimeoutReceived += DidReceiveRaceTimeout;
			lobby.OnGameFinishedReceived += DidReceiveGameFinished;
			lobby.OnPlayerDisconnectedReceived += DidReceivePlayerDisconnected;
			lobby.OnLobbyDisbandedReceived += DidReceiveLobbyDisbanded;
			lobby.OnConnectedReceived += DidReceiveConnectedReceived;
		}

		private void InitAirborneBonus() {
			var airborneBonus = FindObjectOfType<AirborneBonus>();
			if (isPracticeMode) {
				Destroy(airborneBonus.gameObject);
			} else {
				airborneBonus.CarControl = localCar;
			}
		}

		private void DidReceiveStartAtTime(DateTime raceStartTime) {
			// The Unity null check returns early if this component or its object has already been
			// destroyed when a lobby event arrives; every lobby handler below opens with the same
			// check.
			if (!this || !gameObject) {
				return;
			}
			
			StartCountdown(raceStartTime);
		}

		private void DidReceiveState(CarState carState) {
			if (!this || !gameObject) {
				return;
			}
			
			// States are dropped after the game finishes, and also for usernames with no spawned
			// car, such as the local player.
			if (!gameIsFinished && carState != null && remoteCarControlsForUsername.ContainsKey(carState.Username)) {
				remoteCarControlsForUsername[carState.Username].ApplyState(carState);
			}
		}

		private void DidReceivePlayerFinished(string username, float raceTime) {
			if (!this || !gameObject) {
				return;
			}
			// After the final results arrive, any further finish messages are ignored so they
			// cannot overwrite them.
			if (gameIsFinished) {
				return;
			}
			
			var isLocalPlayer = username.Equals(settings.Username);
			SetRaceResult(FindUserId(username), username, raceTime, isLocalPlayer);

			// The local player's own finish is recorded here only as a result; the camera and
			// engine steps are for opponents.
			if (!isLocalPlayer) {
				KillEngineForOpponent(username);

				// If the local car has already finished, the camera moves on to the leading
				// opponent 2 seconds after each opponent finishes.
				if (localCarDidPassFinishLine) {
					StartCoroutine(StartLookingAtLeaderCar(2));
				}

				ScoreBoard.SetResults(raceResults);
				// Added after the camera coroutine starts, but that coroutine waits before
				// choosing a target, so this opponent is already excluded by then.
				finishedPlayers.Add(username);
			}
		}

		private void DidReceiveRaceTimeout(DateTime time) {
			if (!this || !gameObject) {
				return;
			}
			
			StartCoroutine(CheckRaceTimeout(time));
		}

		/// <summary>
		/// Applies the final times from the lobby, stops the race if the local car never finished,
		/// and starts the end-of-game transition; localPlayerImprovedRaceTime is not read here.
		/// </summary>
		private void DidReceiveGameFinished(Dictionary<string, float> playerTimes, bool localPlayerImprovedRaceTime) {
			if (!this || !gameObject) {
				return;
			}
			
			// Set first, so state, finish and leader-watch code that checks this flag stops acting
			// on the race.
			gameIsFinished = true;

			foreach (var row in playerTimes) {
				var username = row.Key;
				var raceTime = row.Value;
				var isLocalPlayer = username.Equals(settings.Username);
				
				SetRaceResult(FindUserId(username), username, raceTime, isLocalPlayer);
			}

			ScoreBoard.SetResults(raceResults);
			
			RaceTimeoutCountdownLabel.gameObject.SetActive(false);
			RaceAlreadyFinishedLabel.gameObject.SetActive(false);
			
			if (!localCarDidPassFinishLine) {
				StopRacing();
			}
			
			GameWorld.Instance.BroadcastGameFinished();

			// This ends the FollowLeadingCar loop at its next half-second check.
			doTrackLeadingOpponent = false;
			GameHud.HideBackButton();

			StartCoroutine(TransitionToEndOfGameScene());
		}

		private void DidReceivePlayerDisconnected(string username) {
			if (!this || !gameObject) {
				return;
			}
			
			ScoreBoard.MarkPlayerAsDisconnected(username);
		}
		
		/// <summary>
		/// Shows a notice, then after the 2.5-second delay and a 0.1-second fade ends the race
		/// locally with no results from the server.
		/// </summary>
		private void DidReceiveLobbyDisbanded() {
			if (!this || !gameObject) {
				return;
			}
			
			if (gameIsFinished) {
				return;
			}
			Debug.Log("Reconnected but game was finished on server.");
			RaceAlreadyFinishedLabel.gameObject.SetActive(true);
			RaceAlreadyFinishedLabel.alpha = 1;
			DOTween.To(() => RaceAlreadyFinishedLabel.alpha, (a) => RaceAlreadyFinishedLabel.alpha = a, 0, 0.1f)
			       .SetDelay(2.5f)
			       .OnComplete(() => {
				       	// A real game-finished message during the delay takes precedence, and the
				       	// local fallback is skipped.
				       	if (gameIsFinished) {
					       	return;
				       	}

				       	// The local time is removed so the end screen does not report a finish the
				       	// server did not accept.
				       	raceResults.RemoveRaceTimeForLocalPlayer();
				       	DidReceiveGameFinished(new Dictionary<string, float>(), localPlayerImprovedRaceTime: false);
			       });
		}

		private void DidReceiveConnectedReceived(string lobbyId, LevelDescription level) {
			// If local player passed finish line before ws connection broke and was able to send the finished message,
			// then it's ok (finished event is buffered in lobby and will be sent later returning from this method).
			// However, if local player passed finish line before ws connection broke and network ping and ping were not
			// able to finish within 5 sec and therefore set the native ws connection state to error, the finished message
			// will fail due to the error state of the native ws connection. This is why reconnection needs to check for
			// whether this situation can occur and resend the finished message.
			if (!this || !gameObject) {
				return;
			}
			
			// Both messages are resent only when the local car finished and no final results have
			// arrived; send failures that are network errors are not logged.
			if (localCarDidPassFinishLine && !gameIsFinished) {
				Debug.Log("Sending state and player finished after reconnect.");
				lobby.SendPlayerState(localCar.GetState(), e => {
					if (!Lobby.ExceptionIsNetworkError(e)) {
						Debug.LogError("Failed sending player state: " + e);
						Debug.LogException(e);
					}
				});
				
				lobby.SendPlayerFinished(localPlayerRaceTime, e => {
					if (!Lobby.ExceptionIsNetworkError(e)) {
						Debug.LogError("Failed sending player finished: " + e);
						Debug.LogException(e);
					}
				});
			}
		}
		
		private string FindUserId(string username) {
			// Resolves a username to a user id through the lobby player list, so it is only used
			// in network mode.
			return lobby.PlayerList.Find(p => p.Username.Equals(username)).UserId;
		}
		
		private void SetRaceResult(string userId, string username, float raceTime, bool isLocalPlayer) {
			raceResults.AddRaceTime(userId, username, raceTime, isLocalPlayer);
			Debug.LogFormat("Registered race time {0} for user {1} (id {2}).", raceTime, username, userId);
		}
		
		private void KillEngineForOpponent(string username) {
			CarControl remoteCar;
			if (!remoteCarControlsForUsername.TryGetValue(username, out remoteCar)) {
				Debug.Log("No remote car control for user " + username + ". Ignoring.");
				return;
			}
			
			// The delay gives the opponent's engine sound 3 seconds after finishing before it is
			// stopped.
			Debug.Log(DateTime.Now.TimeOfDay + ": Shutting down engine for opponent "+username+" in 3 seconds.");
			StartCoroutine(ShutdownEngine(remoteCar, 3));
		}

		private void ShutdownAllEnginesImmediately() {
			ShutdownEngineImmediately(localCar);
			foreach (var car in remoteCarControlsForUsername.Values) {
				ShutdownEngineImmediately(car);
			}
		}

		/// <summary>
		/// The car may be destroyed during the wait, so it is checked again before the engine sound
		/// is stopped.
		/// </summary>
		private IEnumerator ShutdownEngine(Component car, float delay) {
			yield return new WaitForSeconds(delay);
			if (car == null || car.gameObject == null) {
				yield break;
			}
			ShutdownEngineImmediately(car);
		}

		/// <summary>
		/// Cars without a CarSoundPlayer are skipped without error.
		/// </summary>
		private void ShutdownEngineImmediately(Component car) {
			if (car != null) {
				var soundPlayer = car.GetComponent<CarSoundPlayer>();
				if (soundPlayer != null) {
					soundPlayer.ShutdownEngine();
				}
			}
		}

		private void StartCountdown(DateTime whenToStart) {
			Debug.Log("Starting game at local time " + whenToStart.ToLocalTime() + ". (Local time is now: " + DateTime.Now + ".)");
			// GameStarted is passed as the callback for the end of the countdown.
			Countdown.Animate(whenToStart, GameStarted);
		}

		private void GameStarted() {
			// Fixed time is used for both ends of the race-time measurement, so the result follows
			// physics steps.
			timeAtRaceStart = Time.fixedTime;
			GameWorld.Instance.BroadcastGameStarted();
		}

		private void LocalCarPassedFinishLine() {
			localCarDidPassFinishLine = true;
			// The handler removes itself, so only the first crossing of the finish line counts.
			localCar.OnCarPassedFinishLine -= LocalCarPassedFinishLine;
			localPlayerRaceTime = Time.fixedTime - timeAtRaceStart;
			cameraController.KeepLookingAtTargetBodyFinishPosition = true;

			// Make camera track as quickly as possible for a while after car finishes.
			cameraController.DefaultPositionSmoothing = 0.02f;
			
			// Practice goes straight to the end screen; online the finish is sent to the lobby and
			// the camera watches the leader 3 seconds later.
			if (isPracticeMode) {
				GameWorld.Instance.BroadcastGameFinished();
				
				StartCoroutine(TransitionToEndOfGameScene());
				
			} else {
				SendPlayerFinishedAndRetryIfError();
				StartCoroutine(StartLookingAtLeaderCar(3));
			}
			
			// The local time is recorded directly, whatever the lobby later sends, so the score
			// board shown by StopRacing already includes it.
			SetRaceResult(settings.UserId, settings.Username, localPlayerRaceTime, true);
			
			StopRacing();
		}

		/// <summary>
		/// Each failure schedules this method again after 2 seconds, so sending repeats until a
		/// call finishes without reporting an error.
		/// </summary>
		private void SendPlayerFinishedAndRetryIfError() {
			lobby.SendPlayerFinished(localPlayerRaceTime, e => {
				if (!Lobby.ExceptionIsNetworkError(e)) {
					Debug.LogError("Failed sending player finished: " + e);
					Debug.LogException(e);
				}

				// If local player passed finish line but is unable to send player finished, we need to again try sending
				// again later, for instance when network connection has been re-established.
				if (this != null) {
					this.Invoke(SendPlayerFinishedAndRetryIfError, 2);
				}
			});
		}

		/// <summary>
		/// Shared by the local finish and by a game end that comes before the local car finishes;
		/// it shows the score board, hides the local player indicator and stops the local engine
		/// after 1 second.
		/// </summary>
		private void StopRacing() {
			GameWorld.Instance.BroadcastStopRacing();
			if (ScoreBoard != null) {
				ScoreBoard.SetScoreBoardVisible();
				ScoreBoard.SetResults(raceResults);
			}

			var indicator = FindObjectOfType<PlayerIndicator>();
			if (indicator != null && indicator.gameObject != null) {
				indicator.gameObject.SetActive(false);
			}

			StartCoroutine(ShutdownEngine(localCar, 1));
		}

		private IEnumerator TransitionToEndOfGameScene() {
			// The fuel cost uses the local race time, which stays 0 if the local car never
			// finished.
			FuelTank.Instance.ConsumeFuelForPlayTime(localPlayerRaceTime);
			LogAnalytics();
			
			// The race view stays on screen for 3 seconds before the end-of-game panel appears.
			yield return new WaitForSeconds(3);

			VideoRecorder.SetMetaData(raceResults.LevelName, localPlayerRaceTime, settings.Username);
			VideoRecorder.StopRecordingIfAny();
			
			GameObject endOfGame = null;
			
			if (isPracticeMode) {
				endOfGame = PracticeEndOfGame.gameObject;
				PracticeEndOfGame.SetRaceResults(raceResults);
				GameHud.HideBackButton();	
			} else {
				endOfGame = MultiplayerEndOfGame.gameObject;
				MultiplayerEndOfGame.SetRaceResults(raceResults, settings.ExperiencePoints, localCar.BonusXP);
				
				// Earned XP is the car's bonus plus the race-result XP for the local player.
				XPSynchronizer.Instance.SaveEarnedXP(localCar.BonusXP + raceResults.GetXPForLocalPlayer());
				
				foreach (var indicator in FindObjectsOfType<PlayerIndicator>()) {
					indicator.gameObject.SetActive(false);
				}
			}

			endOfGame.SetActive(true);
			ScoreBoard.gameObject.SetActive(false);
			
			// The main camera's view is rendered once into a temporary texture, which becomes the
			// faded screenshot behind the end-of-game screen. The second Render with no target
			// draws the same frame to the screen.
			// Kept until this controller is destroyed, which releases it.
			var renderTexture = endOfGameScreenshot = RenderTexture.GetTemporary(Screen.width, Screen.height);
			var cam = VignetteCamera;
			cam.CopyFrom(UnityEngine.Camera.main);
			cam.gameObject.SetActive(true);
			cam.targetTexture = renderTexture;
			yield return new WaitForEndOfFrame();

			cam.Render();
			cam.targetTexture = null;
			cam.Render();
			
			cam.gameObject.SetActive(false);
			
			// Display a black background with a faded screenshot
			var black = new GameObject("Black background");
			// The CanvasGroup lets the whole background, screenshot included, fade in as one.
			var canvasGroup = black.AddComponent<CanvasGroup>();
			var rootCanvas = RootCanvasUtil.GetRootCanvas();
			black.transform.SetParent(rootCanvas.transform, false);
			// As first sibling of the root canvas, the background is drawn beneath the end-of-game
			// panel and the other UI.
			black.transform.SetAsFirstSibling();
			var blackBackground = black.AddComponent<Image>();
			blackBackground.color = Color.black;
			var rt = black.transform as RectTransform;
			// Zero size with anchors from (0,0) to (1,1) stretches the background to fill the
			// canvas.
			rt.sizeDelta = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.anchorMin = Vector2.zero;

			var screenshot = new GameObject("Screenshot");
			screenshot.transform.SetParent(black.transform, false);
			var rawImage = screenshot.AddComponent<RawImage>();
			rawImage.texture = renderTexture;
			var rectTransform = (RectTransform) screenshot.transform;
			rectTransform.anchoredPosition = new Vector2(0.5f, 0.5f);
			rectTransform.anchorMin = Vector2.zero;
			rectTransform.anchorMax = Vector2.one;
			rectTransform.offsetMax = Vector2.zero;
			rectTransform.offsetMin = Vector2.zero;
			// From() turns this into a fade in: alpha starts at 0 and rises to its current value
			// of 1 over 0.8 seconds.
			canvasGroup.DOFade(0, 0.8f).From();
		}

		/// <summary>
		/// Called both from the end-of-game transition and from quitting; the flag makes sure only
		/// the first call reports anything.
		/// </summary>
		private void LogAnalytics() {
			if (didLogAnalytics) {
				return;
			}
			didLogAnalytics = true;
			
			// The car's current x position at the moment of logging, not a tow-truck position.
			var localCarPositionX = localCar.gameObject.transform.position.x;
			
			if (isPracticeMode) {
				
				BitAnalytics.Instance.LogPracticeGame(LevelLoader.CurrentLevel.Id, localCarId, localPlayerRaceTime, localCarDidPassFinishLine, localCarPositionX, towTruckCalls, userActivatedPowerUps);

			} else {
				
				double average = 0;
				double first = 0;
				double last = 0;
				double p90 = 0;
				double p99 = 0;

				var networkIndicatorViewController = FindObjectOfType<NetworkIndicatorViewController>();
				var pingLatencies = networkIndicatorViewController != null
					? networkIndicatorViewController.GetPingLatencies()
					: new List<double>();
				
				var latencyCount = pingLatencies.Count;
				if (latencyCount > 0) {
					// The latencies are sorted so that first and last are the minimum and maximum,
					// and the percentiles are read by index.
					var sortedPingLatencies = pingLatencies.OrderBy(d => d).ToList();
					
					double sum = 0;
					for (int i=0; i<latencyCount; i++) {
						var latency = sortedPingLatencies[i];
						if (i == 0) {
							first = latency;
						}
						if (i == latencyCount - 1) {
							last = latency;
						}
						// The percentile index uses integer division: with 20 samples, 90*20/100-1
						// gives index 17 for p90 and 99*20/100-1 gives index 18 for p99; with a
						// single sample both indices are -1, so p90 and p99 stay 0.
						if (i == 90 * latencyCount / 100 - 1) {
							p90 = latency;
						}
						if (i == 99 * latencyCount / 100 - 1) {
							p99 = latency;
						}
						sum += latency;
					}
					average = sum / latencyCount;
				}

				BitAnalytics.Instance.LogMultiplayerGame(LevelLoader.CurrentLevel.Id, localCarId, localPlayerRaceTime, localCarDidPassFinishLine, raceTimedOut,
					localCarPositionX, towTruckCalls, userActivatedPowerUps, lobby.IsFriendGame, 
					first, last, average, latencyCount, p90, p99);
			}
		}

		/// <summary>
		/// Plain IOExceptions are logged as warnings; every other failure is logged as an error.
		/// Either way, the player is sent back to the menu.
		/// </summary>
		private void OnNetworkErrorAtStartOfGame(Exception e) {
			if (e is IOException) {
				Debug.LogWarning("Network error at start of game. Will go to menu. Error: " + e);
			} else {
				Debug.LogError("Network error at start of game. Will go to menu. Error: " + e);
				Debug.LogException(e);
			}
			
			ModalDialog.ShowModalDialogWithOkButton("There was a network error starting the\ngame. Please try again.", LevelLoader.GotoMainMenu);
		}

		/// <summary>
		/// Updates the countdown label about once per second until the lobby's UTC deadline passes,
		/// then marks the race as timed out.
		/// </summary>
		private IEnumerator CheckRaceTimeout(DateTime time) {
			RaceTimeoutCountdownLabel.gameObject.SetActive(true);
			while (true) {
				var seconds = (time - DateTime.UtcNow).TotalSeconds;
				if (seconds <= 0) {
					raceTimedOut = true;
					RaceTimeoutCountdownLabel.gameObject.SetActive(false);
					break;
				}
				// Seconds are rounded for display: 4.6 remaining shows as 5.
				UpdateRaceTimeoutCountdownLabel((int)Math.Round(seconds));
				yield return new WaitForSeconds(1);
			}
		}

		/// <summary>
		/// Waits before switching the camera to opponents, and does not switch if final results
		/// arrive in the meantime.
		/// </summary>
		private IEnumerator StartLookingAtLeaderCar(float delay) {
			Debug.LogFormat("Will start looking at leader in {0} seconds.", delay);

			// Don't look at opponent until a few seconds after local player has finished.
			doTrackLeadingOpponent = false;
			yield return new WaitForSeconds(delay);

			if (gameIsFinished) {
				yield break;
			}
			
			doTrackLeadingOpponent = true;
			cameraController.MicrophoneAtTargetBody = false;
			StartCoroutine(FollowLeadingCar());
			cameraController.KeepLookingAtTargetBodyFinishPosition = false;
		}

		private IEnumerator FollowLeadingCar() {
			while (doTrackLeadingOpponent) {
				// The target is chosen again every half second, so the camera moves to whichever
				// unfinished opponent leads.
				cameraController.TargetBody = FindLeadingOpponent();
				yield return new WaitForSeconds(0.5f);
			}
		}

		/// <summary>
		/// The leader is the unfinished remote car with the largest x: cars at x=120 and x=95 give
		/// the one at 120. If every opponent has finished, the result is null.
		/// </summary>
		private GameObject FindLeadingOpponent() {
			GameObject leadingCar = null;
			foreach (var p in remoteCarControlsForUsername) {
				if (finishedPlayers.Contains(p.Key)) {
					continue;
				}
				if (leadingCar == null || leadingCar.transform.position.x < p.Value.transform.position.x) {
					leadingCar = p.Value.gameObject;
				}
			}
			return leadingCar;
		}

		private void UpdateRaceTimeoutCountdownLabel(int seconds) {
			// A separate branch handles the singular wording; other values go through TextMeshPro
			// formatting into {0}.
			if (seconds == 1) {
				RaceTimeoutCountdownLabel.text = "Race finishes in 1 second";
			} else {
				RaceTimeoutCountdownLabel.SetText("Race finishes in {0} seconds", seconds);
			}
		}

		private void OnQuit() {
			// Fuel is charged for elapsed fixed time only after the countdown has completed, since
			// timeAtRaceStart stays 0 until then.
			if (timeAtRaceStart > 0) {
				FuelTank.Instance.ConsumeFuelForPlayTime(Time.fixedTime - timeAtRaceStart);
			}
			LogAnalytics();
			ShutdownAllEnginesImmediately();
			if (lobby != null) {
				// Sent in network games so the lobby learns the player left; network errors are
				// logged as warnings only.
				lobby.SendDisconnectedForPlayer(settings.Username, e => {
					if (Lobby.ExceptionIsNetworkError(e)) {
						Debug.LogWarning("Network error when sending disconnected message. Error was: " + e);
					} else {
						Debug.LogError("Failed sending disconnected message: " + e);
						Debug.LogException(e);
					}
				});
			}
		}

		private void MaybeStartRecording() {
			VideoRecorder.MaybeStartRecording(localCar.gameObject);
			StartCoroutine(VideoRecorder.StopRecordingIfFramerateIsTooLow());
		}

		private void PlaceCarOnGround(CarControl car, Vector3 position) {
			// The car's parent transform and the car itself are both moved to the same position.
			car.transform.parent.position = position;
			car.SetCarPosition(position);
		}
	}
}
