/*
 * Shows the post-race results screen of a multiplayer race and keeps the lobby connection alive
 * while players decide what to do next. Awake finds the Lobby and subscribes to its events. Start
 * builds one result sprite per player, keyed by username, then applies the lobby's current
 * disconnect, chat and rematch state. After that, the lobby event handlers update those sprites as
 * messages arrive. The Rematch, Home and error paths either toggle the local rematch request or
 * send a disconnect and load another scene, and OnDestroy removes every handler added in Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CarGame.Model;
using CarGame.Network;
using CarGame.UI;
using CarGame.Game;
using CarGame.Settings;
using CarGame.Sound;
using CarGame.Level;
using CarGame.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class MultiplayerRaceResultViewController : MonoBehaviour
    {
        // ReSharper disable InconsistentNaming
#pragma warning disable 649 // Assigned to with Inspector
        public GameObject PlayerResultSpritePrefab;
        public ChatButton ChatButton;
        public RectTransform ResultsPanel;
        public LeaderboardViewController LeaderboardViewController;
        public GameObject ReplayButtonContainer;
        public GameObject ReplayFpsTooLowWarning;
        public ImageWithSeparateAlpha VideoRecordingThumbnail;
        public GameObject ChatPanelPrefab;
#pragma warning restore 649
        // ReSharper restore InconsistentNaming

        public RaceResults RaceResults;

        /// <summary>
        /// Found in Awake and shared by the chat button, the chat panel and every network call in
        /// this class.
        /// </summary>
        private Lobby lobby;
        private ISettings settings;
        /// <summary>
        /// Maps each player's username to their result sprite; every Mark method ignores usernames
        /// missing from it, so messages about unknown players do nothing.
        /// </summary>
        private Dictionary<string, PlayerResultSprite> playerResultSprites;

        /// <summary>
        /// Non-null only while a chat panel is open; it blocks a second panel and lets OnDestroy
        /// remove a panel still open.
        /// </summary>
        private GameObject currentChatPanel;
        /// <summary>
        /// Local rematch state, flipped before the server answers and restored if sending fails.
        /// </summary>
        private bool localUserWantsRematch;
        /// <summary>
        /// Set once a quick-menu load has begun, so repeated taps don't disconnect and load twice.
        /// </summary>
        private bool isLoadingQuickMenu;

        // ReSharper disable once UnusedMember.Local
        public void Awake() {
            playerResultSprites = new Dictionary<string, PlayerResultSprite>();

            lobby = FindObjectOfType<Lobby>();
            // Each handler added here has a matching removal in OnDestroy; keep both lists in step
            // when adding events.
            lobby.OnPlayerDisconnectedReceived += Lobby_OnPlayerDisconnectedReceived;
            lobby.OnPlayerListReceived += Lobby_OnPlayerListReceived;
            lobby.OnReadError += Lobby_OnReadError;
            lobby.OnPingReceived += Lobby_OnPingReceived;
            lobby.OnRematchReadyReceived += Lobby_OnRematchReadyReceived;
            lobby.OnConnectedReceived += Lobby_OnConnectedReceived;
            lobby.OnUnknownContentReceived += Lobby_OnUnknownContentReceived;
            settings = new Settings.Settings();

            ChatButton.Lobby = lobby;

            Everyplay.WasClosed += ShareReplayModalDialogWasClosed;
        }

        // ReSharper disable once UnusedMember.Local
        public void Start() {
            // Sprites must exist before the Mark calls below, because those calls skip usernames
            // not yet in the dictionary; Dictionary.Add throws if two results share a username.
            foreach (PlayerResult playerResult in RaceResults.PlayerResults) {
                var resultSpriteGameObject = Instantiate(PlayerResultSpritePrefab);
                var resultSprite = resultSpriteGameObject.GetComponent<PlayerResultSprite>();
                playerResultSprites.Add(playerResult.Username, resultSprite);
                resultSpriteGameObject.transform.SetParent(ResultsPanel, false);
                resultSprite.ShowResult(playerResult);
                // Rematch badges start hidden and are shown only for players the lobby already
                // lists as wanting a rematch.
                resultSprite.RematchBadge.gameObject.SetActive(false);
            }

            UpdateChatBadges(lobby.PlayerList);

            foreach (string disconnectedPlayer in lobby.DisconnectedPlayers) {
                MarkPlayerAsDisconnected(disconnectedPlayer);
            }

            foreach (string playerWantingRematch in lobby.PlayersWantingRematch) {
                MarkPlayerWantingRematch(playerWantingRematch, true);
            }

            // If recording stopped for a low frame rate, replay recording is switched off in
            // settings and the warning replaces the replay button.
            if (VideoRecorder.DidStopLastRecordingBecauseFramerateWasTooLow()) {
                settings.ShouldRecordReplays = false;
                ReplayFpsTooLowWarning.SetActive(true);
                ReplayButtonContainer.SetActive(false);
            }
            else {
                ReplayFpsTooLowWarning.SetActive(false);
                ReplayButtonContainer.SetActive(VideoRecorder.DidRecord);
                if (VideoRecorder.DidRecord) {
                    VideoRecorder.StartUpdateOfAnimatedThumbnailSprite(VideoRecordingThumbnail);
                }
            }

            LeaderboardViewController.ShowForLevel(LevelLoader.CurrentLevel);

            // Starts the ping chain, since each ping reply schedules the next ping through
            // Lobby_OnPingReceived.
            PingLobbyToKeepConnectionAlive();
        }

        // ReSharper disable once UnusedMember.Local
        public void OnDestroy()
        {
            lobby.OnPlayerDisconnectedReceived -= Lobby_OnPlayerDisconnectedReceived;
            lobby.OnPlayerListReceived -= Lobby_OnPlayerListReceived;
            lobby.OnReadError -= Lobby_OnReadError;
            lobby.OnPingReceived -= Lobby_OnPingReceived;
            lobby.OnRematchReadyReceived -= Lobby_OnRematchReadyReceived;
            lobby.OnConnectedReceived -= Lobby_OnConnectedReceived;
            lobby.OnUnknownContentReceived -= Lobby_OnUnknownContentReceived;
            Everyplay.WasClosed -= ShareReplayModalDialogWasClosed;

            // The chat panel is parented to the root canvas, not to this object, so it is
            // destroyed here explicitly.
            if (currentChatPanel != null) {
                Destroy(currentChatPanel);
                currentChatPanel = null;
            }
        }

        public void HomeTapped() {
            DisconnectFromServer();
            LevelLoader.GotoMainMenu();
        }

        public void ChatTapped() {
            if (currentChatPanel != null) {
                Debug.LogWarning("Chat panel is already open");
                return;
            }

            ChatButton.MarkAllChatMessagesAsReadAndUpdateBadge();
            currentChatPanel = Instantiate(ChatPanelPrefab);
            currentChatPanel.transform.SetParent(RootCanvasUtil.GetRootCanvas().transform, false);
            var chatViewController = currentChatPanel.GetComponent<ChatViewController>();
            chatViewController.Lobby = lobby;

            // Closing the chat shows the results view again, destroys the panel and clears the
            // badge, so messages read inside the chat don't count as unread.
            chatViewController.OnBackTapped += () => {
                gameObject.SetActive(true);
                Destroy(currentChatPanel);
                currentChatPanel = null;
                ChatButton.MarkAllChatMessagesAsReadAndUpdateBadge();
            };

            // The results view stays hidden while chat is open; only the OnBackTapped handler
            // above shows it again.
            gameObject.SetActive(false);
        }

        public void RematchTapped() {
            if (lobby.IsFriendGame) {
                // In a friend game each tap toggles the request, so the first tap sends true and
                // the second sends false. On failure the dialog's OK restores the previous value;
                // IOExceptions skip the error log but still show the dialog.
                bool newState = !localUserWantsRematch;
                localUserWantsRematch = newState;
                lobby.SendPlayerReadyForRematch(newState, exception => {
                    if (!(exception is System.IO.IOException)) {
                        Debug.LogError("Error when requesting/cancelling rematch: " + exception);
                        Debug.LogException(exception);
                    }
                    ModalDialog.ShowModalDialogWithOkButton("Could not request rematch.\nPlease try again.", () => {
                        localUserWantsRematch = !newState;
                    });
                });
            }
            else if (!isLoadingQuickMenu) {
                // Outside friend games the tap leaves the lobby and opens the quick menu instead
                // of requesting a rematch.
                isLoadingQuickMenu = true;
                DisconnectFromServer();
                LevelLoader.GotoQuickMenu();
            }
        }

        public void ShareReplayTapped() {
            BitAnalytics.Instance.LogButtonTap("Replay", "RaceResults");
            // Music is paused for the sharing modal and resumed by ShareReplayModalDialogWasClosed
            // when the Everyplay dialog closes.
            MenuMusicPlayer.Instance.Pause();
            VideoRecorder.ShowSharingModal();
        }

        private void ShareReplayModalDialogWasClosed() {
            MenuMusicPlayer.Instance.Play();
        }

        private void MarkPlayerAsDisconnected(string username) {
            if (playerResultSprites.ContainsKey(username)) {
                playerResultSprites[username].MarkPlayerAsDisconnected();
            }
        }

        private void MarkPlayerInOrOutOfChat(string username, bool isInChat) {
            // The local player's own chat badge is never shown.
            bool itsUs = settings.Username.Equals(username);
            if (playerResultSprites.ContainsKey(username) && !itsUs) {
                playerResultSprites[username].ChatBadge.gameObject.SetActive(isInChat);
            }
        }

        private void MarkPlayerWantingRematch(string username, bool wantRematch) {
            if (playerResultSprites.ContainsKey(username)) {
                playerResultSprites[username].RematchBadge.gameObject.SetActive(wantRematch);
            }
        }

        private void DisconnectFromServer() {
            if (lobby != null) {
                // Disconnect failures are only logged, with IOExceptions as warnings and anything
                // else as errors, since callers load another scene regardless.
                lobby.SendDisconnectedForPlayer(settings.Username, (e) => {
                    if (e is System.IO.IOException) {
                        Debug.LogWarning("Network error when sending disconnected message to multiplayer lobby. Ignoring this error. Error was: " + e);
                    }
                    else {
                        Debug.LogError("Failed sending disconnected message to multiplayer lobby. Ignoring this error. Error was: " + e);
                        Debug.LogException(e);
                    }
                });
            }
        }

        private void Lobby_OnPlayerDisconnectedReceived(string username) {
            MarkPlayerAsDisconnected(username);
        }

        private void Lobby_OnPlayerListReceived(List<Player> players) {
            UpdateChatBadges(players);
        }

        private void UpdateChatBadges(List<Player> playerList) {
            foreach (Player player in playerList) {
                MarkPlayerInOrOutOfChat(player.Username, player.IsInChatView);
            }
        }

        private void Lobby_OnRematchReadyReceived(bool ready, string username) {
            MarkPlayerWantingRematch(username, ready);
        }

        private void Lobby_OnConnectedReceived(string lobbyId, LevelDescription level) {
            Debug.LogFormat("Received connect message for lobby with id {0} and level {1}.", lobbyId, level.Id);

            // A connect message here means a rematch lobby was formed, so old rematch-request chat
            // messages are removed before moving to it.
            lobby.RemoveRematchRequestChatMessages();
            LevelLoader.GotoRematchLobby(lobby, lobbyId, level);
        }

        private void Lobby_OnUnknownContentReceived() {
            ModalDialog.ShowModalDialogWithOkButton(Messages.UnknownContent, HomeTapped);
        }

        private void Lobby_OnReadError(Exception exception) {
            HandleLobbyNetworkError(exception);
        }

        private void HandleLobbyNetworkError(Exception exception) {
            // We only want to log this as a warning, because this error will occur
            // during gameplay when page is backgrounded (which is not an error...), and
            // when the player chooses to close the game without letting it warm up
            // again. The latter case is fine, we just don't want to flood our error reporting
            // with errors that do not warrant any actual action from us!
            Debug.LogWarning("Network error while in Race Result view: " + exception);
            // Acknowledging the dialog runs HomeTapped, which disconnects and returns to the main
            // menu.
            ModalDialog.ShowModalDialogWithOkButton(Messages.ConnectionError, HomeTapped);
        }

        private void Lobby_OnPingReceived(double latencyInSeconds, DateTime serverTimeAtResponse, DateTime localTimeAtRequest) {
            // Each ping reply schedules the next ping, so the chain stops when a ping fails or no
            // reply arrives.
            PingLobbyToKeepConnectionAlive();
        }

        private void PingLobbyToKeepConnectionAlive() {
            Debug.LogFormat("Pinging every {0} seconds to keep friend lobby connection alive after race.", 10f);
            // Invoke with a method and a float delay; PingLobby runs after 10 seconds, matching
            // the logged interval.
            this.Invoke(PingLobby, 10f);
        }

        private void PingLobby() {
            // A failed ping goes to the same handler as read errors, which ends the view with the
            // connection error dialog.
            lobby.SendPing(HandleLobbyNetworkError);
        }
    }
}
