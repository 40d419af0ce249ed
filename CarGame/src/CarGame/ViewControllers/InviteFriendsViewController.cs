/*
 * Runs a friend-race lobby menu in one of two modes. In the first, the inviting player loads
 * friends and outgoing friend requests, connects to the best lobby server and invites friends. In
 * the second, an invited player connects straight to the server and lobby key from the invite.
 * Once connected, lobby events fill the player boxes and drive a ping loop that first measures
 * clock skew and then keeps the connection alive. When the lobby resumes, the lobby is handed to a
 * FriendLobbySession passed to CompletionHandler. OnDisable cancels invites, destroys any lobby
 * still held and drops notification listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using CarGame.Network;
using CarGame.Model;
using UnityEngine;
using Boomlagoon.JSON;
using System.Linq;
using CarGame.Settings;
using CarGame.UI;
using CarGame.Extensions;

namespace CarGame.ViewControllers
{
	/// <summary>
	/// Exposes this MonoBehaviour's StartCoroutine through LobbySession.ICoroutineRunner via the
	/// explicit implementation at the bottom of the class.
	/// </summary>
	public class InviteFriendsViewController : MonoBehaviour, LobbySession.ICoroutineRunner
	{
		public GameObject GuiContainer;
		public FriendGamePlayerBox[] PlayerBoxes;
		public GameObject WaitingForHostFrame;
		public Button PlayButton;
		public ChatButton ChatButton;
		public GameObject FriendsList;
		public GameObject AddFriendPrefab;
		public GameObject NoFriendsPrefab;
		public RectTransform FriendListContent;
		public GameObject FriendListTableCellPrefab;
		public GameObject BusyIndicator;
		public Text BusyIndicatorText;
		public Button BackButton;
		public GameObject LobbyServerPrefab;
		public GameObject ChatPanelPrefab;
        /// <summary>
        /// Invoked with this gameObject and either null (back, error dialog, disband, full lobby,
        /// no friends) or a FriendLobbySession once the lobby resumes; it must be assigned before
        /// any of those paths run, since it is invoked without a null check.
        /// </summary>
        public Action<GameObject, ILobbySession> CompletionHandler;
		private ISettings settings;
		/// <summary>
		/// Set by Initialize; selects which widgets are shown and which invites OnDisable cancels.
		/// </summary>
		private bool inviterMode;
		/// <summary>
		/// Non-null from ConnectToLobby until OnDisable destroys it or ReceivedLobbyResumed hands
		/// it to the session.
		/// </summary>
		private Lobby lobby;
		private TimeSynchronizer timeSynchronizer;
		private LevelDescription level;
		private CarGame.Network.Notifications notifications;
		/// <summary>
		/// Maps a user id to its list cell so presence and notification handlers can update
		/// existing rows; AddFriendListCell overwrites an entry with the same id, and
		/// ClearFriendsTable empties it.
		/// </summary>
		private Dictionary<string, FriendListTableCell> userIdToTableCellMap;
		private ToastPresenter toastPresenter;
		private GameObject currentChatPanel;
		/// <summary>
		/// False while pings measure clock skew, true afterwards, when each pong only schedules the
		/// next keep-alive ping.
		/// </summary>
		private bool pingIsForKeepAlive;
		private string lobbyServerName;
		/// <summary>
		/// For an invitee this is the key from the invite; for the inviter it stays empty until
		/// ReceivedConnect stores the key the server assigned.
		/// </summary>
		private string lobbyKey;
		private ActivityIndicator activityIndicator;
		/// <summary>
		/// Stops repeated LoadFriendsList calls from subscribing the same handlers twice.
		/// </summary>
		private bool hasRegisteredForInAppNotifications;
		
		/// <summary>
		/// Builds the shared helpers; it must run before StartAsTheInviter or StartAsBeingInvited,
		/// because Initialize uses activityIndicator and toastPresenter.
		/// </summary>
		public void Awake ()
		{
			settings = new CarGame.Settings.Settings ();
			userIdToTableCellMap = new Dictionary<string, FriendListTableCell>();
			toastPresenter = FindObjectOfType<ToastPresenter>();
			activityIndicator = new ActivityIndicator(BusyIndicator, BackButton, BusyIndicatorText);
		}
		
		public void StartAsTheInviter ()
		{
			Initialize(true);
		}

		/// <summary>
		/// Key and server are stored before Initialize so ConnectToLobby targets that server and,
		/// with a non-empty key, asks not to host.
		/// </summary>
		public void StartAsBeingInvited(string invitedToLobbyKey, string invitedToLobbyServer)
		{
			lobbyKey = invitedToLobbyKey;
			lobbyServerName = invitedToLobbyServer;
			Initialize(false);
		}
		
		/// <summary>
		/// Inviter mode cancels all invites for the lobby only when at least one cell is checked;
		/// invitee mode cancels the player's own invite. Failures are only logged.
		/// </summary>
		public void OnDisable ()
		{
			if (inviterMode) {
				if (HasInvitedFriends ()) {
					RestApi.Instance.CancelAllInvites (lobbyKey, delegate (string err) {
						if (err != null) {
							Debug.LogWarningFormat ("Failed to delete pending invites for lobby {0}: {1}", lobbyKey, err);
						}
					});
				}
			} else {
				RestApi.Instance.CancelInvite(settings.UserId, lobbyKey, delegate (string err) {
					if (err != null) {
						Debug.LogWarningFormat ("Failed to delete invite for user {0} to lobby {1}: {2}", settings.UserId, lobbyKey, err);
					}
				});
			}

			// After ReceivedLobbyResumed this field is null, so a lobby now owned by the session
			// is not destroyed here.
			if (lobby != null) {
				lobby.DisconnectAndDestroy();
				RemoveLobbyEventListeners();
				ChatButton.Lobby = null;
				lobby = null;
			}
			UnregisterForInAppNotifications();
			
			ClearFriendsTable();
			toastPresenter.IgnoreInvites = false;
			
			if (currentChatPanel != null) {
				Destroy(currentChatPanel);
				currentChatPanel = null;
			}
		}
		
		public void BackTapped ()
		{
			ExitInviteFriendsMenu();
		}
		
		/// <summary>
		/// Allows only one chat panel at a time; it hides the menu GUI while open, and its back
		/// handler restores the GUI and destroys the panel. Messages are marked read both on open
		/// and on close.
		/// </summary>
		public void ChatTapped ()
		{
			if (currentChatPanel != null) {
				Debug.LogWarning ("Chat panel is already open");
				return;
			}
			ChatButton.MarkAllChatMessagesAsReadAndUpdateBadge ();
			currentChatPanel = Instantiate(ChatPanelPrefab);
			currentChatPanel.transform.SetParent (RootCanvasUtil.GetRootCanvas ().transform, false);
			ChatViewController chatController = currentChatPanel.GetComponent<ChatViewController>();
			chatController.Lobby = lobby;
			chatController.OnBackTapped += delegate {
				GuiContainer.SetActive(true);
				Destroy(currentChatPanel);
				currentChatPanel = null;
				ChatButton.MarkAllChatMessagesAsReadAndUpdateBadge ();
			};
			GuiContainer.SetActive (false);
		}
		
		/// <summary>
		/// Play only becomes interactable once ReceivedPlayerList sees two or more players. The
		/// success callback is empty; the busy indicator stays up until ReceivedLobbyResumed hides
		/// it and hands the lobby off.
		/// </summary>
		public void PlayTapped ()
		{
			activityIndicator.Show("Entering lobby");
			lobby.SendResumeLobby(delegate {}, delegate (Exception err) {
				HandleNetworkError("Resume lobby fail: " + err.Message);
			});
		}
		
		public void AddFriendTapped ()
		{
			// After a request is sent, the list reloads without reconnecting and may be empty,
			// since a new request alone can be the only row.
			AddFriendViewController.Show (GuiContainer, AddFriendPrefab, delegate (bool hasSent) {
				if (hasSent) {
					LoadFriendsList (false, true);
				}
			});
		}
		
		public void EditFriendToggled (bool on)
		{
			FriendListTableCell[] cells = FriendListContent.GetComponentsInChildren<FriendListTableCell>();
			foreach (var cell in cells) {
				cell.SetEditMode(on);
			}
		}

		/// <summary>
		/// Resets all player boxes and disables Play. The inviter's GUI stays hidden until the
		/// friend list loads, which then shows it and connects. The invitee sees the GUI without
		/// the list and connects at once. Invite toasts are suppressed until OnDisable.
		/// </summary>
		private void Initialize (bool inviterMode)
		{
			this.inviterMode = inviterMode;
			activityIndicator.Hide();
			WaitingForHostFrame.SetActive(!inviterMode);
			PlayButton.gameObject.SetActive(inviterMode);

			// Initially, no one is in the lobby.
			PlayButton.interactable = false;
			foreach (var box in PlayerBoxes) {
				box.ShowAsEmpty();
			}

			if (inviterMode) {
				// Inviter has to wait for the list to load before displaying GUI. Other player is in a lobby and allowed to
				// invite more friends. Inviter should invite at least one.
				LoadFriendsList (true, false);
				GuiContainer.SetActive(false);
			} else {
				GuiContainer.SetActive(true);
				FriendsList.SetActive(false);
				ConnectToLobby();
			}
			toastPresenter.IgnoreInvites = true;
		}
		
		/// <summary>
		/// Chains GetFriends and then GetFriendRequests; an error at either step goes to
		/// HandleNetworkError and stops. Example: 0 friends and 1 outgoing request gives one row.
		/// With 0 and 0 and allowEmptyList false, the no-friends screen opens instead. Only the
		/// initial load and the no-friends retry pass connectToLobbyAfter as true.
		/// </summary>
		private void LoadFriendsList (bool connectToLobbyAfter = true, bool allowEmptyList = false)
		{
			ClearFriendsTable();
			activityIndicator.Show("Loading friends list");
			RestApi.Instance.GetFriends (delegate (JSONArray friendArray, string friendError) {
				if (friendError != null) {
					HandleNetworkError("GetFriends failed: " + friendError);
					return;
				}

				RestApi.Instance.GetFriendRequests (delegate (JSONArray friendRequestArray, string friendRequestsError) {
					if (friendRequestsError != null) {
						HandleNetworkError("GetFriendRequests failed: " + friendRequestsError);
						return;
					}
					
					activityIndicator.Hide();
					RegisterForInAppNotifications();
					// The query is lazy, so Any() and PopulateFriendsList each enumerate it and
					// parse the JSON again.
					var friends = friendArray.Select((val) => Friend.ParseFriendJson(val.Obj))
							.Concat(friendRequestArray.Where(IsRequestFromLocalPlayer)
							.Select((val) => ParseFriendRequest(val.Obj)));
					
					// Only show the list if the user has at least one friend or an empty list is allowed.
					if (friends.Any() || allowEmptyList) {
						PopulateFriendsList (friends);
						if (connectToLobbyAfter) {
							ConnectToBestLobby ();
						}
					} else {
						GoToNoFriends();
					}
				});
			});
		}
		
		private void ExitInviteFriendsMenu ()
		{
			CompletionHandler.Invoke(gameObject, null);
		}
		
		/// <summary>
		/// Compares the string form of the issuer's numeric id with settings.UserId.
		/// </summary>
		private bool IsRequestFromLocalPlayer (JSONValue friendRequest)
		{
			// We only want to display friend requests which were made by the local player. 
			// Friend requests sent to us will be handled by GameRequestsManager.
			return friendRequest.Obj.GetObject ("issuer").GetNumber ("id").ToString().Equals (settings.UserId);
		}
		
		/// <summary>
		/// The request's own id becomes the FriendRequest id, while the receiver's username and id
		/// label the row, so the cell shows the person the request went to.
		/// </summary>
		private FriendListItem ParseFriendRequest (JSONObject request)
		{
			JSONObject receiver = request.GetObject ("receiver");
			return new FriendRequest ((ulong)request.GetNumber ("id"), receiver.GetString ("username"), receiver.GetNumber("id").ToString ());
		}

		/// <summary>
		/// Hides the menu GUI behind a no-friends screen. If that screen reports a sent request,
		/// the GUI returns and the list reloads with connecting enabled; otherwise the menu exits.
		/// </summary>
		private void GoToNoFriends ()
		{
			GameObject noFriendsMenu = Instantiate(NoFriendsPrefab);
			noFriendsMenu.transform.SetParent (RootCanvasUtil.GetRootCanvas ().transform, false);
			NoFriendsViewController noFriends = noFriendsMenu.GetComponent<NoFriendsViewController>();
			// Prefer using NoFriendViewController's existing add friend prefab but use our own prefab as a fail-safe.
			noFriends.AddFriendPrefab = AddFriendPrefab;
			noFriends.CompletionHandler = delegate (bool didSendRequest) {
				noFriendsMenu.SetActive(false);
				Destroy(noFriendsMenu);
				if (didSendRequest)	{
					// Retry loading the list
					GuiContainer.SetActive(true);
					FriendsList.SetActive(true);
					LoadFriendsList(true);
				}
				else {
					ExitInviteFriendsMenu();
				}
			};
			GuiContainer.SetActive(false);
		}
		
		private void PopulateFriendsList (IEnumerable<FriendListItem> friends)
		{
			GuiContainer.SetActive(true);
			FriendsList.SetActive(true);
			foreach (FriendListItem friend in friends) {
				AddFriendListCell(friend);
			}
			SortFriendsList();
		}
		
		/// <summary>
		/// Passes StartCoroutine so the cell can run coroutines on this component; SetParent with
		/// false keeps the prefab's local layout inside the list content.
		/// </summary>
		private void AddFriendListCell (FriendListItem friend)
		{
			GameObject cell = Instantiate(FriendListTableCellPrefab);
			FriendListTableCell tableCell = cell.GetComponent<FriendListTableCell>();
			tableCell.ShowFriend(friend, StartCoroutine);
			tableCell.OnInvite += OnInviteTapped;
			tableCell.OnCancelInvite += OnCancelInviteTapped;
			tableCell.OnDeleteFriend += OnDeleteFriendTapped;
			cell.transform.SetParent(FriendListContent.transform, false);
			
			userIdToTableCellMap[friend.UserId] = tableCell;
		}
		
		/// <summary>
		/// Moves each cell to the last sibling in SortKey order, so the final sibling order matches
		/// the sort. It searches every child of this GameObject rather than only FriendListContent.
		/// </summary>
		private void SortFriendsList ()
		{
			FriendListTableCell[] friendListTableCells = GetComponentsInChildren<FriendListTableCell>();
			if (friendListTableCells != null) {
				IOrderedEnumerable<FriendListTableCell> sorted = friendListTableCells.OrderBy(FriendListTableCell.SortKey);
				foreach (FriendListTableCell child in sorted) {
					child.transform.SetAsLastSibling();
				}
			}
		}
		
		/// <summary>
		/// Uses the first server in the returned list. An empty list shows a dialog that does not
		/// exit the menu. CreateLobby is passed to the locator as the lobby factory.
		/// </summary>
		private void ConnectToBestLobby ()
		{
			activityIndicator.Show("Connecting to lobby server");
			LobbyServerLocator.Instance.GetBestServers (delegate (IList<string> servers) {
				activityIndicator.Hide();
				if (!servers.Any()) {
					ModalDialog.ShowModalDialogWithOkButton(Messages.NoLobbyServers, null);
				}
				else {
					lobbyServerName = servers[0];
					ConnectToLobby();
				}
			}, delegate (string err) {
				HandleNetworkError("GetBestServers fail: " + err);
			}, CreateLobby);
		}
		
		/// <summary>
		/// A pending FriendRequest cannot be invited, so its checkbox is reverted. Otherwise the
		/// invite names this server and lobbyKey, and a failure unchecks the cell. Checked cells
		/// are what HasInvitedFriends and the invitation notifications rely on.
		/// </summary>
		private void OnInviteTapped (FriendListTableCell cell, FriendListItem friend)
		{
			if (friend is FriendRequest) {
				cell.SetCheckboxState(false);
				string message = string.Format("{0} hasn't accepted your friend\nrequest yet. Try again later.", friend.Username);
				ModalDialog.ShowModalDialogWithOkButton(message, null);
				return;
			}
			BitAnalytics.Instance.LogButtonTap("SendInvite", "InviteFriends");
			activityIndicator.Show("Sending game invite");
			RestApi.Instance.Invite (friend.UserId, lobbyServerName, lobbyKey, delegate (string err) {
				activityIndicator.Hide();
				if (err != null) {
					cell.SetCheckboxState(false);
					ModalDialog.ShowModalDialogWithOkButton(err, null);
				}
			});
		}
		
		/// <summary>
		/// Mirrors OnInviteTapped: on failure the checkbox is set back to checked.
		/// </summary>
		private void OnCancelInviteTapped (FriendListTableCell cell, FriendListItem friend)
		{
			activityIndicator.Show("Cancelling game invite");
			RestApi.Instance.CancelInvite (friend.UserId, lobbyKey, delegate (string err) {
				activityIndicator.Hide();
				if (err != null) {
					cell.SetCheckboxState(true);
					ModalDialog.ShowModalDialogWithOkButton(err, null);
				}
			});
		}
		
		private void OnDeleteFriendTapped(FriendListTableCell cell, FriendListItem friend)
		{
			string confirmMessage = string.Format("Are you sure you want to delete \"{0}\" from your friend list?", friend.Username);
			// Delete runs DeleteFriend; Cancel has no action.
			ModalDialog.ShowModalDialog (confirmMessage, new ModalDialog.ButtonTextAndEvent ("Delete", () => DeleteFriend (friend)), new ModalDialog.ButtonTextAndEvent ("Cancel"));
		}
		
		private void DeleteFriend (FriendListItem friend)
		{
			activityIndicator.Show ("Deleting friend");
			RestApi.Instance.DeleteFriend (friend.UserId, delegate(string err) {
				activityIndicator.Hide();
				if (err != null) {
					ModalDialog.ShowModalDialogWithOkButton (err, null);
				} else {
					// Reloads with allowEmptyList true, so deleting the last friend keeps the menu
					// open instead of opening the no-friends screen.
					LoadFriendsList (false, true);
				}
			});
		}
		
		private Lobby CreateLobby (string servername, int port)
		{
			return Lobby.CreateLobbyFromPrefab(servername, port, LobbyServerPrefab);
		}
		
		private void ConnectToLobby ()
		{
			activityIndicator.Show("Connecting to lobby server");
			// The port is fixed at 443, and each connection gets a fresh TimeSynchronizer, so
			// samples never mix across lobbies.
			lobby = CreateLobby(lobbyServerName, 443);
			timeSynchronizer = new TimeSynchronizer();
			
			String carName = settings.CarName;
			String carSkin = settings.CarSkin;
			var carId = CarDescriptionRepository.Instance.GetDescription(carName, carSkin).Id;
			var wheels = settings.GetSelectedWheelForCar(carId);
			
			// Handlers are attached before the connect message is sent; RemoveLobbyEventListeners
			// must detach this same set.
			lobby.OnConnectedReceived += ReceivedConnect;
			lobby.OnPingReceived += ReceivedPing;
			lobby.OnPlayerListReceived += ReceivedPlayerList;
			lobby.OnCountdownReceived += ReceivedCountdown;
			lobby.OnLobbyClosedReceived += ReceivedLobbyClosed;
			lobby.OnReadError += ReceivedReadError;
			lobby.OnLobbyDisbandedReceived += ReceivedLobbyDisbanded;
			lobby.OnLobbyFullReceived += ReceivedLobbyFull;
			lobby.OnLobbyResumedReceived += ReceivedLobbyResumed;
			lobby.OnUnknownContentReceived += ReceivedUnknownContent;

			ChatButton.Lobby = lobby;
				
			// lobbyKey will be set for the invitee but not for the inviter.
			// It will be set by backend upon receipt of how-do-you-do.
			var wantToHost = string.IsNullOrEmpty (lobbyKey);
			lobby.ConnectWithConnectMessage(settings.Username, settings.AccessToken, settings.UserId, carName, carSkin, wheels, wantToHost, settings.UserIsNewbie, true, lobbyKey, delegate (Exception err) {
				HandleNetworkError("ConnectWithConnectMessage fail: " + err.Message);
			});
		}
		
		/// <summary>
		/// The inviter learns the lobby key here, and invites need it. The level is kept for the
		/// session. The first Sync starts the clock-skew phase.
		/// </summary>
		private void ReceivedConnect (string lobbyId, LevelDescription level)
		{
			Debug.Log("Received connect, level is " + level.Id);
			this.lobbyKey = lobbyId;
			this.level = level;
			activityIndicator.Hide();
			pingIsForKeepAlive = false;
			Sync();
		}
		
		/// <summary>
		/// During sync, each pong adds a latency sample. If the skew cannot be computed yet,
		/// another ping follows 0.3 s later. On success the skew is stored on the lobby,
		/// Synchronized is sent and keep-alive starts. In keep-alive, each pong schedules one ping
		/// 10 s later, so only one ping is ever pending.
		/// </summary>
		private void ReceivedPing (double latencyInSeconds, DateTime serverTimeAtResponse, DateTime localTimeAtRequest)
		{
			if (pingIsForKeepAlive) {
				PingToKeepLobbyConnectionAlive();
				return;
			}
			timeSynchronizer.AddRoundtripLatency (latencyInSeconds, serverTimeAtResponse, localTimeAtRequest);
			double offset;
			bool success = timeSynchronizer.CalculateClockSkew (out offset);
			if (success) {
				Debug.Log ("Synchronized with clock skew " + offset);
				lobby.ClockSkew = offset;
				SendSynchronized();
				pingIsForKeepAlive = true;
				PingToKeepLobbyConnectionAlive();
			} else {
				this.Invoke (Sync, 0.3f);
			}
		}

		private void PingToKeepLobbyConnectionAlive ()
		{
			Debug.LogFormat ("Pinging every {0} seconds to keep friend lobby connection alive.", 10f);
			this.Invoke (Sync, 10f);
		}

		/// <summary>
		/// Example: 3 boxes and 2 players fill boxes 0 and 1, show box 2 as empty and enable Play.
		/// Players beyond the box count are not shown.
		/// </summary>
		private void ReceivedPlayerList (List<Player> players)
		{
			for (var idx = 0; idx < PlayerBoxes.Length; ++idx) {
				if (idx < players.Count) {
					PlayerBoxes[idx].ShowPlayer(players[idx]);
				}
				else {
					PlayerBoxes[idx].ShowAsEmpty();
				}
			}

			PlayButton.interactable = players.Count > 1;
		}
		
		private void ReceivedCountdown (int counter)
		{
			Debug.Log("Received countdown.");
		}

		private void ReceivedLobbyClosed ()
		{
			Debug.Log("Received lobby closed.");
		}

		private void ReceivedReadError (Exception err)
		{
			HandleNetworkError("Received read error: " + err);
		}
		
		/// <summary>
		/// Listeners are removed and the field is cleared before CompletionHandler runs, so this
		/// controller stops reacting to the lobby and OnDisable leaves it alone.
		/// </summary>
		private void ReceivedLobbyResumed ()
		{
			activityIndicator.Hide();
            var lobbySession = new FriendLobbySession(lobby, lobbyKey, level, false);
            // We're transferring ownership of this lobby to an external game session. 
            RemoveLobbyEventListeners();
            lobby = null;
            ChatButton.Lobby = null;
			CompletionHandler.Invoke(gameObject, lobbySession);
		}
		
		private void ReceivedLobbyDisbanded ()
		{
			ModalDialog.ShowModalDialogWithOkButton("The inviter decided not to race after all.", ExitInviteFriendsMenu);
		}
		
		private void ReceivedLobbyFull ()
		{
			ModalDialog.ShowModalDialogWithOkButton("Sorry, the race lobby is already full.", ExitInviteFriendsMenu);
		}

		private void ReceivedUnknownContent ()
		{
			HandleError(Messages.UnknownContent);
		}
		
		/// <summary>
		/// Replies arrive through ReceivedPing; a send failure exits via HandleNetworkError.
		/// </summary>
		private void Sync ()
		{
			lobby.SendPing (delegate (Exception err) {
				HandleNetworkError("Sync/SendPing fail: " + err.Message);
			});
		}
		
		private void SendSynchronized ()
		{
			lobby.SendSynchronized (delegate (Exception err) {
				HandleNetworkError("SendSynchronized fail: " + err.Message);
			});
		}

		/// <summary>
		/// The Notifications lookup and the presence subscription happen once per cycle;
		/// UnregisterForInAppNotifications resets the flag so a later load registers again.
		/// </summary>
		private void RegisterForInAppNotifications ()
		{
			if (hasRegisteredForInAppNotifications) {
				// The Notification script is a singleton.
				return;
			}
			hasRegisteredForInAppNotifications = true;
			if (notifications == null) {
				notifications = FindObjectOfType<CarGame.Network.Notifications> ();
				notifications.OnInAppNotification += Notifications_OnInAppNotification;
			}
			GameRequestsManager.Instance.OnPresentFriendsChanged += GameRequestsManager_OnPresentFriendsChanged;
		}

		private void UnregisterForInAppNotifications ()
		{
			if (notifications != null) {
				notifications.OnInAppNotification -= Notifications_OnInAppNotification;
				notifications = null;
			}
			GameRequestsManager.Instance.OnPresentFriendsChanged -= GameRequestsManager_OnPresentFriendsChanged;
			hasRegisteredForInAppNotifications = false;
		}
		
		/// <summary>
		/// Every FriendListTableCell in the scene is first marked offline, then each present friend
		/// with a cell is marked online. A present friend without a cell gets a new row, and the
		/// list is re-sorted.
		/// </summary>
		private void GameRequestsManager_OnPresentFriendsChanged (List<Friend> friends)
		{
			Debug.Log ("Changed presence.");
			// Show everything as offline and only mark online as needed.
			FriendListTableCell[] tableCells = FindObjectsOfType<FriendListTableCell>();
			foreach (var cell in tableCells) {
				cell.MarkFriendOffline();
			}
			foreach (Friend friend in friends) {
				FriendListTableCell tableCell;
				if (userIdToTableCellMap.TryGetValue (friend.UserId, out tableCell)) {
					tableCell.MarkFriendOnline ();
				} else {
					// It's a new friend. Add cell for him.
					Debug.Log ("Didn't find friend " + friend + " in userIdToTableCellMap. This means it is a new online friend");
					AddFriendListCell (friend);
				}
			}
			SortFriendsList ();
		}

		/// <summary>
		/// new_friend updates or adds a row. invitation_changed unchecks the invitee only for this
		/// lobby and state "rejected". invitation_deleted unchecks for this lobby regardless of
		/// state. Other types are ignored.
		/// </summary>
		private void Notifications_OnInAppNotification (JSONObject notification)
		{
			string type = notification.GetString ("type");
			if (type.Equals ("new_friend")) {
				JSONObject user = notification.GetObject ("user");
				Friend friend = Friend.ParseFriendJson (user);
				FriendListTableCell tableCell;
				if (userIdToTableCellMap.TryGetValue (friend.UserId, out tableCell)) {
					// User is already in list. Update cell.
					tableCell.ShowFriend (friend, StartCoroutine);
				} else {
					// New friend added, since being shown this menu. Add cell for him to list.
					AddFriendListCell (friend);
				}
				SortFriendsList ();
			} else if (type.Equals ("invitation_changed")) { // Invitee has rejected invitation
				JSONObject invitation = notification.GetObject ("invitation");
				if (IsInvitationForThisRace(invitation) && IsInvitationRejected(invitation)) {
					UncheckFriend(invitation);
				}
			} else if (type.Equals ("invitation_deleted")) { // Invitee is not coming or the race timed out
				JSONObject invitation = notification.GetObject ("invitation");
				if (IsInvitationForThisRace(invitation)) {
					UncheckFriend(invitation);
				}
			}
		}
		
		private bool IsInvitationForThisRace (JSONObject invitation)
		{
			return invitation.GetString ("lobby_key").Equals (lobbyKey);
		}
		
		private bool IsInvitationRejected (JSONObject invitation)
		{
			return invitation.GetString ("state").Equals ("rejected");
		}
		
		/// <summary>
		/// The invitee is parsed only for its UserId; nothing happens when that user has no row.
		/// </summary>
		private void UncheckFriend (JSONObject invitation)
		{
			JSONObject invitee = invitation.GetObject ("invitee");
			Friend friend = Friend.ParseFriendJson (invitee);
			FriendListTableCell tableCell;
			if (userIdToTableCellMap.TryGetValue (friend.UserId, out tableCell)) {
				tableCell.SetCheckboxState(false);
			}
		}

		private void HandleNetworkError (string error)
		{
			Debug.LogWarning("Network error in InviteFriendsViewController: " + error);
			HandleError(Messages.ConnectionError);
		}

		/// <summary>
		/// Hides the busy indicator and shows the message; pressing OK exits the menu with a null
		/// session.
		/// </summary>
		private void HandleError (string error)
		{
			if (gameObject == null) {
				return;
			}
			activityIndicator.Hide();
			ModalDialog.ShowModalDialogWithOkButton (error, ExitInviteFriendsMenu);
		}
		
		/// <summary>
		/// A checked cell stands for an invite sent from this menu.
		/// </summary>
		private bool HasInvitedFriends ()
		{
			FriendListTableCell[] tableCells = FriendListContent.GetComponentsInChildren<FriendListTableCell>();
			return tableCells.Any((cell)=>cell.IsChecked());
		}
		
		/// <summary>
		/// Empties the id map, detaches the invite and cancel handlers from each cell, then
		/// destroys the cells.
		/// </summary>
		private void ClearFriendsTable ()
		{
			userIdToTableCellMap.Clear ();
			FriendListTableCell[] childCells = FriendListContent.GetComponentsInChildren<FriendListTableCell>();
			foreach (var child in childCells) {
				child.OnInvite -= OnInviteTapped;
				child.OnCancelInvite -= OnCancelInviteTapped;
				Destroy(child.gameObject);
			}
		}

		private void RemoveLobbyEventListeners ()
		{
			lobby.OnConnectedReceived -= ReceivedConnect;
			lobby.OnPingReceived -= ReceivedPing;
			lobby.OnPlayerListReceived -= ReceivedPlayerList;
			lobby.OnCountdownReceived -= ReceivedCountdown;
			lobby.OnLobbyClosedReceived -= ReceivedLobbyClosed;
			lobby.OnReadError -= ReceivedReadError;
			lobby.OnLobbyDisbandedReceived -= ReceivedLobbyDisbanded;
			lobby.OnLobbyFullReceived -= ReceivedLobbyFull;
			lobby.OnLobbyResumedReceived -= ReceivedLobbyResumed;
			lobby.OnUnknownContentReceived -= ReceivedUnknownContent;
		}

		#region ICoroutineRunner implementation

		/// <summary>
		/// Forwards to MonoBehaviour.StartCoroutine, so coroutines stop when this component's
		/// GameObject is disabled or destroyed.
		/// </summary>
		Coroutine LobbySession.ICoroutineRunner.StartCoroutine (System.Collections.IEnumerator coroutine)
		{
			return StartCoroutine (coroutine);
		}

		#endregion
	}
}
