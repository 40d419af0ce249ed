/*
 * Keeps three in-memory lists for the signed-in player: pending friend requests, pending game
 * invitations and friends who are not offline. Each time one of them changes, an event is raised
 * carrying the whole list. The lists are filled from one combined REST call on Start and again on
 * every reconnect. Between loads, in-app notifications are dispatched by their "type" field
 * through HandleIAN to small add, delete and presence helpers. Requests and invitations not
 * addressed to settings.UserId are dropped, and duplicates, matched by request id or lobby key,
 * are ignored.
 */
using System.Collections.Generic;
using System;
using CarGame.Model;
using UnityEngine;
using CarGame.Network;
using Boomlagoon.JSON;
using CarGame.Settings;

namespace CarGame
{
    /// <summary>
    /// Game requests manager.
    /// It fetches information about data that needs synchronization to the player via REST API and handles
    /// updates received in realtime via the notification system.
    /// </summary>
    public class GameRequestsManager : IGameRequestsManager
    {
        /// <summary>
        /// Created lazily by Instance; instances from InstanceForTesting are never stored here, so
        /// they never replace the shared one.
        /// </summary>
        private static GameRequestsManager instance;
        /// <summary>Event is triggered when pending invitations change</summary>
        public event System.Action<List<Invite>> OnInvitationsChanged;
        /// <summary>Event is triggered when pending friend requests change</summary>
        public event System.Action<List<FriendRequest>> OnFriendRequestsChanged;
        /// <summary>Event is triggered when list of online friends changes</summary>
        public event System.Action<List<Friend>> OnPresentFriendsChanged;

        /// Maintains an ordered list of current friend requests received for the player
        public List<FriendRequest> PendingFriendRequests { get; private set; }

         /// Maintains an ordered list of pending invites received for the player
        public List<Invite> PendingInvites { get; private set; }

        /// Maintains an ordered list of friends that are currently online
        public List<Friend> PresentFriends { get; private set; }


        /// <summary>
        /// Supplies the player's UserId and access token, and receives the username, email,
        /// notification flags and client versions parsed in LoadRequests.
        /// </summary>
        private ISettings settings;
        private IRestApi restApi;
        /// <summary>
        /// Set by the first Start call so that later calls do nothing.
        /// </summary>
        private bool started;

        /// <summary>Singleton is not used for initialization.
        /// Use GameRequestsManager.Instance property instead.</summary>
        private GameRequestsManager(INotifications notifications, ISettings settings, IRestApi restApi)
        {
            // The lists start empty, so lookups, deletes and events that arrive before the first
            // load work on empty lists rather than null.
            PendingFriendRequests = new List<FriendRequest>();
            PendingInvites = new List<Invite>();
            PresentFriends = new List<Friend>();

            this.settings = settings;
            this.restApi = restApi;

            // Subscribing in the constructor means notifications are handled whether or not Start
            // has run; a reconnect calls LoadRequests even before Start and without the
            // access-token check.
            notifications.OnInAppNotification += HandleIAN;
            notifications.OnReconnected += HandleReconnect;
        }
        
        /// Game requests manager global instance
        public static GameRequestsManager Instance
        {
            get
            {
                // Created on first access from the Notifications component found in the loaded
                // scene, so that first access must happen while one exists.
                if (instance == null) {
                    instance = new GameRequestsManager(UnityEngine.Object.FindObjectOfType<Notifications>(), new Settings.Settings(), RestApi.Instance);
                }
                return instance;
            }
        }

        /// <summary>Creates a separate instance with the given dependencies.</summary>
        public static GameRequestsManager InstanceForTesting(INotifications notifications, ISettings settings, IRestApi restApi)
        {
            // Each call builds a new, independent instance with its own lists and subscriptions.
            return new GameRequestsManager(notifications, settings, restApi);
        }

        /// <summary>Must only be called once.</summary>
        public void Start()
        {
            // After this, full reloads come only from reconnects.
            if(!started)
            {
                started = true;
                // With no access token no request is sent, and the lists stay empty until a
                // reconnect triggers a load.
                if (!string.IsNullOrEmpty(settings.AccessToken))
                {
                    LoadRequests();
                }
                else
                {
                    Debug.Log("Not going to call RestApi.GetCombinedInfo() because access token is null. This means we have a brand new user, which is not yet fully initialized.");
                }
            }
        }

        /// <summary>
        /// Delete pending invite
        /// </summary>
        public void DeletePendingInvite(string lobbyKey)
        {
            // At most one entry can match, because AddInvitation refuses duplicate lobby keys; an
            // unknown key is a no-op and raises no event.
            int index = PendingInvites.FindIndex(i => i.LobbyKey.Equals(lobbyKey));
            if (index != -1)
            {
                PendingInvites.RemoveAt(index);
                if (OnInvitationsChanged != null)
                {
                    OnInvitationsChanged(PendingInvites);
                }
            }
        }

        /// Registers a friend coming online in PresentFriends
        public void RegisterNewOnlineFriend(string userId, string username)
        {
            // Only adds: a friend already in the list keeps the username and presence it had, and
            // no event is raised.
            int index = PresentFriends.FindIndex(friend => friend.UserId.Equals(userId));
            if (index == -1)
            {
                PresentFriends.Add(new Friend(userId, username, "online"));
                if (OnPresentFriendsChanged != null)
                {
                    OnPresentFriendsChanged(PresentFriends);
                }
            }
        }

        /// <summary>Called internally on in-app notification</summary>
        private void HandleIAN(JSONObject notification)
        {
            // A type that matches no case is ignored without logging.
            string type = notification.GetString("type");
            switch(type)
            {
                // Notification-driven adds raise one event per request, unlike the batch load that
                // passes false.
                case "friend_request_created": AddFriendRequest(notification.GetObject("friend_request"), true); break;
                case "friend_request_deleted": DeleteFriendRequest(notification.GetObject("friend_request")); break;
                case "invitation_changed": AddInvitation(notification.GetObject("invitation")); break;
                // Goes through the JSONObject overload, which reads "lobby_key" and then calls the
                // public string overload.
                case "invitation_deleted": DeletePendingInvite(notification.GetObject("invitation")); break;

                // Invoked when a friend comes online or goes away.
                case "presence": case "friend_changed": UpdatePresence(notification.GetObject("user")); break;
            }
        }

        /// <summary>Called internally on reconnect</summary>
        private void HandleReconnect()
        {
            // A full reload replaces all three lists, so changes missed while disconnected are
            // picked up.
            LoadRequests();
        }

        /// <summary>Loads requests, invitations, user data and friends via RestApi.GetCombinedInfo</summary>
        private void LoadRequests()
        {
            // The error callback only logs, so on failure the current lists and settings stay as
            // they were.
            restApi.GetCombinedInfo(
                (combinedInfo) =>
                {
                    Debug.Log("Retrieved combined info from server.");

                    // Parse friend requests.
                    if (this.PendingFriendRequests.Count > 0)
                    {
                        // Clearing first and raising an event on the now-empty list lets listeners
                        // see the reset even when the response carries no requests; no event is
                        // raised when the list was already empty.
                        this.PendingFriendRequests.Clear();
                        if (OnFriendRequestsChanged != null)
                        {
                            OnFriendRequestsChanged(this.PendingFriendRequests);
                        }
                    }
                    if (combinedInfo.ContainsKey("friend_requests"))
                    {
                        JSONArray friendRequests = combinedInfo.GetArray("friend_requests");
                        for (int i = 0; i < friendRequests.Length; i++)
                        {
                            // Passing false suppresses the per-item event; entries addressed to
                            // another user, duplicates and entries that fail to parse are skipped.
                            AddFriendRequest(friendRequests[i].Obj, false);
                        }
                        // One event for the batch, once its requests are added; a batch that adds
                        // none raises none.
                        if (this.PendingFriendRequests.Count > 0 && OnFriendRequestsChanged != null)
                        {
                            OnFriendRequestsChanged(this.PendingFriendRequests);
                        }
                    }

                    // Parse invitations.
                    if (this.PendingInvites.Count > 0)
                    {
                        // Same clear-then-notify reset as for friend requests.
                        this.PendingInvites.Clear();
                        if (OnInvitationsChanged != null)
                        {
                            OnInvitationsChanged(this.PendingInvites);
                        }
                    }
                    if (combinedInfo.ContainsKey("invitations"))
                    {
                        JSONArray invitations = combinedInfo.GetArray("invitations");
                        foreach (JSONValue value in invitations)
                        {
                            // Unlike friend requests, each added invitation raises its own event,
                            // so a load that replaces one old invitation with three new ones
                            // raises four events: one for the clear and three for the adds.
                            AddInvitation(value.Obj);
                        }
                    }

                    // Parse user info.
                    if (combinedInfo.ContainsKey("user_info"))
                    {
                        JSONObject userInfo = combinedInfo.GetObject("user_info");
                        // Only written when "user_info" is present; otherwise the values already
                        // in settings are kept.
                        settings.Username = userInfo.GetString("username");
                        settings.Email = userInfo.GetString("email");
                    }

                    // Parse user settings.
                    if (combinedInfo.ContainsKey("user_settings"))
                    {
                        JSONObject userSettings = combinedInfo.GetObject("user_settings");
                        // Both flags are overwritten together whenever "user_settings" is present.
                        settings.IsFriendsPresenceNotificationsEnabled = userSettings.GetBoolean("friends_presence_notifications");
                        settings.IsLeaderboardNotificationsEnabled = userSettings.GetBoolean("leaderboard_notifications");
                    }

                    // Parse friends.
                    if (this.PresentFriends.Count > 0)
                    {
                        // After the clear, only friends whose presence is not "offline" are
                        // re-added, each add raising its own event.
                        this.PresentFriends.Clear();
                        if (OnPresentFriendsChanged != null)
                        {
                            OnPresentFriendsChanged(this.PresentFriends);
                        }
                    }
                    if (combinedInfo.ContainsKey("friends"))
                    {
                        JSONArray friends = combinedInfo.GetArray("friends");
                        foreach (JSONValue value in friends)
                        {
                            // UpdatePresence catches nothing, so a malformed friend entry ends
                            // this callback here and the version info below is not read.
                            this.UpdatePresence(value.Obj);
                        }
                    }

                    // Parse version information
                    if (combinedInfo.ContainsKey("version_info"))
                    {
                        JSONObject versionInfo = combinedInfo.GetObject("version_info");
                        Debug.Log("Version info from server: " + versionInfo);
                        // GetNumber yields a double; Convert.ToInt32 rounds it to the nearest
                        // integer, so 12.0 becomes 12.
                        settings.RequiredClientVersion = Convert.ToInt32(versionInfo.GetNumber("required_client_version"));
                        settings.NewestClientVersion = Convert.ToInt32(versionInfo.GetNumber("newest_client_version"));
                    }
                },
                (err) => Debug.LogWarning("GameRequestManager failed getting combined info: " + err)
                );
        }

        #region private helpers

        /// <summary>
        /// Add friend request and trigger event
        /// </summary>
        private void AddFriendRequest(JSONObject friendRequest, bool doTriggerEvent)
        {
            try
            {
                // Ids arrive as JSON numbers and are compared in their string form; for example,
                // 42 becomes "42" before being matched against settings.UserId.
                string receiverId = friendRequest.GetObject("receiver").GetNumber("id").ToString();
                if (!settings.UserId.Equals(receiverId))
                {
                    return;
                }
                // The numeric id becomes the key used for duplicate checks here and for removal in
                // DeleteFriendRequest.
                UInt64 requestId = (UInt64)friendRequest.GetNumber("id");

                // Check if request was already added; a request can be reported more than once.
                if (PendingFriendRequests.FindIndex(r => r.RequestId == requestId) != -1)
                {
                    Debug.Log("Ignored duplicate friend request " + requestId);
                    return;
                }

                JSONObject issuer = friendRequest.GetObject("issuer");

                FriendRequest request = new FriendRequest(requestId, issuer.GetString("username"), issuer.GetNumber("id").ToString());
                // The request is added only after every field has been read, so an entry that
                // fails to parse never partly enters the list.
                PendingFriendRequests.Add(request);

                if (doTriggerEvent && OnFriendRequestsChanged != null)
                {
                    OnFriendRequestsChanged(PendingFriendRequests);
                }
            }
            catch (Exception ex)
            {
                // A missing key or wrong type anywhere above is logged together with the raw JSON,
                // and that one request is skipped.
                Debug.LogErrorFormat("Error while parsing new friend request: {0}: {1}", ex, friendRequest);
            }
        }

        /// <summary>
        /// Delete pending friend request
        /// </summary>
        private void DeleteFriendRequest(JSONObject friendRequest)
        {
            try
            {
                // Matches on the same numeric id AddFriendRequest stored; an unknown id is a no-op
                // and raises no event.
                UInt64 id = (UInt64)friendRequest.GetNumber("id");
                int index = PendingFriendRequests.FindIndex(r => r.RequestId == id);
                if (index != -1)
                {
                    PendingFriendRequests.RemoveAt(index);
                    if (OnFriendRequestsChanged != null)
                    {
                        OnFriendRequestsChanged(PendingFriendRequests);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogErrorFormat("Error while parsing delete friend request: {0}: {1}", ex, friendRequest);
            }
        }

        /// <summary>
        /// Add invitation and trigger event
        /// </summary>
        private void AddInvitation(JSONObject jsonInvite)
        {
            try
            {
                string inviteeId = jsonInvite.GetObject("invitee").GetNumber("id").ToString();
                // Invitations addressed to anyone but this player are dropped silently.
                if (!settings.UserId.Equals(inviteeId))
                {
                    return;
                }

                // The lobby key serves as the invitation's identity, both for duplicate checks and
                // for deletion.
                string lobbyKey = jsonInvite.GetString("lobby_key");

                // Check if invitation was already added; an invitation can be reported more than once.
                if (PendingInvites.FindIndex(i => i.LobbyKey.Equals(lobbyKey)) != -1)
                {
                    Debug.Log("Ignored duplicate invite " + lobbyKey);
                    return;
                }

                // The Invite is built and added only after all reads succeed, so a parse failure
                // leaves the list untouched.
                Invite invite = new Invite();
                JSONObject inviter = jsonInvite.GetObject("inviter");
                invite.InviterUserId = inviter.GetNumber("id").ToString();
                invite.InviterUsername = inviter.GetString("username");
                invite.LobbyServer = jsonInvite.GetString("lobby_server");
                invite.LobbyKey = lobbyKey;

                PendingInvites.Add(invite);

                // Always raised on an add, with no flag to suppress it, including during batch
                // loads.
                if (OnInvitationsChanged != null)
                {
                    OnInvitationsChanged(PendingInvites);
                }
            }
            catch (Exception ex)
            {
                Debug.LogErrorFormat("Error while parsing new invite: {0}: {1}", ex, jsonInvite);
            }
        }

        /// <summary>
        /// Delete pending invite
        /// </summary>
        private void DeletePendingInvite(JSONObject invitation)
        {
            try
            {
                string lobbyKey = invitation.GetString("lobby_key");
                // Reuses the public overload, so removal and event behave the same as a direct
                // call.
                this.DeletePendingInvite(lobbyKey);
            }
            catch (Exception ex)
            {
                Debug.LogErrorFormat("Error while parsing delete invite request: {0}: {1}", ex, invitation);
            }
        }

        /// <summary>
        /// Update friend presence and trigger event if necessary
        /// </summary>
        private void UpdatePresence(JSONObject user)
        {
            // Not wrapped in try/catch, so a missing field throws out to the caller.
            string userId = user.GetNumber("id").ToString();
            string username = user.GetString("username");
            string presence = user.GetString("presence");

            int index = PresentFriends.FindIndex(friend => friend.UserId.Equals(userId));

            // An exact, case-sensitive comparison: any other value, such as "online", counts as
            // present and is stored as the friend's status.
            if (presence.Equals("offline"))
            {
                if (index != -1)
                {
                    PresentFriends.RemoveAt(index);
                    if (OnPresentFriendsChanged != null)
                    {
                        OnPresentFriendsChanged(PresentFriends);
                    }
                }
            }
            else
            {
                // An existing entry is left unchanged, even if its presence moves from one
                // non-offline value to another.
                if (index == -1)
                {
                    PresentFriends.Add(new Friend(userId, username, presence));
                    if (OnPresentFriendsChanged != null)
                    {
                        OnPresentFriendsChanged(PresentFriends);
                    }
                }
            }
        }
        #endregion
    }

}
