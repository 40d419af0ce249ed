/*
 * Turns the game invitations and friend requests reported by GameRequestsManager into toasts.
 * Toasts are keyed by the sender's username, so each sender has at most one open toast of each
 * kind. The component subscribes only while enabled. Each change event walks the whole list and
 * shows a toast and plays a sound only for senders without an open toast. A toast's dismiss
 * callback removes its entry, so a later event can show that sender again. Accepting an invite
 * locks the root canvas behind a spinner until the REST call answers, then opens the invited
 * lobby.
 */
using System;
using System.Collections.Generic;
using CarGame.Level;
using CarGame.Model;
using CarGame.Network;
using UnityEngine;
using UnityEngine.UI;
using CarGame.UI;

namespace CarGame
{
    public class ToastPresenter : MonoBehaviour
    {
        [FMODUnity.EventRef]
        public string ToastNotificationSound;

        public GameObject FriendInviteAcceptActivityIndicator;

        /// <summary>
        /// When true, invite events are dropped entirely, and any invites skipped this way get
        /// toasts on a later event that still lists them. Friend requests are not affected.
        /// </summary>
        public bool IgnoreInvites { get; set; }

        /// <summary>
        /// Maps each sender's username to the toast now on screen; entries leave only through the
        /// toast's dismiss callback.
        /// </summary>
        private readonly Dictionary<string, Toast> activeInvitationToasts = new Dictionary<string, Toast>();
        private readonly Dictionary<string, Toast> activeFriendRequestToasts = new Dictionary<string, Toast>();

        private CarGame.ViewControllers.MenuViewController menuViewController;

        private CanvasGroup rootCanvasGroup;

        public void Awake()
        {
            var rootCanvas = RootCanvasUtil.GetRootCanvas();
            this.rootCanvasGroup = rootCanvas.GetComponent<CanvasGroup>();

            // This can be null when no menu is in the scene; AcceptInvite then falls back to
            // LevelLoader.
            this.menuViewController = FindObjectOfType<CarGame.ViewControllers.MenuViewController>();
        }

        public void OnEnable()
        {
            GameRequestsManager.Instance.OnInvitationsChanged += OnInvitationsChanged;
            GameRequestsManager.Instance.OnFriendRequestsChanged += OnFriendRequestsChanged;
        }

        public void OnDisable()
        {
            GameRequestsManager.Instance.OnInvitationsChanged -= OnInvitationsChanged;
            GameRequestsManager.Instance.OnFriendRequestsChanged -= OnFriendRequestsChanged;
        }

        /// <summary>
        /// Does nothing when that user has no open invite toast.
        /// </summary>
        public void RemoveToastForInviteFrom(string username)
        {
            Toast toastForCurrentUser;
            if (activeInvitationToasts.TryGetValue(username, out toastForCurrentUser))
            {
                toastForCurrentUser.Dismiss();
            }
        }

        public void RemoveToastForFriendRequestFrom(string username)
        {
            Toast toastForCurrentUser;
            if (activeFriendRequestToasts.TryGetValue(username, out toastForCurrentUser))
            {
                toastForCurrentUser.Dismiss();
            }
        }

        private static void AcceptFriendRequest(FriendRequest friendRequest)
        {
            CarGame.ViewControllers.FriendRequestsViewController.RespondToFriendRequest(friendRequest, true);
        }

        private void OnInvitationsChanged(List<Invite> invites)
        {
            if (this.IgnoreInvites) return;
            // Go over all invites in list.
            foreach (var invite in invites)
            {
                var inviteUsername = invite.InviterUsername;

                // Is there already an active toast for this invite?
                if (activeInvitationToasts.ContainsKey(inviteUsername))
                    continue;

                var toastText = string.Format("{0} challenges you to a race!", inviteUsername);
                // The lambdas capture this iteration's invite and username, and foreach gives each
                // iteration its own variables, so every toast accepts and removes its own invite.
                var newToast = Toast.ShowToast(toastText, "Accept", () =>
                        {
                            AcceptInvite(invite);
                        },
                        () =>
                        {
                            // Called when the toast dismisses.
                            activeInvitationToasts.Remove(inviteUsername);
                        }
                );

                // The ContainsKey check above keeps Add from throwing when the same inviter
                // appears twice in one list; the second entry is simply skipped.
                this.activeInvitationToasts.Add(inviteUsername, newToast);

                // One sound is played per new toast, so three new invites in one event play it
                // three times.
                this.PlayNotificationSound();
            }
        }

        /// <summary>
        /// Unlike invites, friend requests are toasted even while IgnoreInvites is set.
        /// </summary>
        private void OnFriendRequestsChanged(List<FriendRequest> friendRequests)
        {
            // Go over all friend requests in list.
            foreach (var friendRequest in friendRequests)
            {
                var requesterUsername = friendRequest.Username;

                // Is there already an active toast for this friend request?
                if (activeFriendRequestToasts.ContainsKey(requesterUsername))
                    continue;

                var toastText = string.Format("{0} wants to be your friend", requesterUsername);
                var newToast = Toast.ShowToast(toastText, "Accept", () =>
                    {
                        AcceptFriendRequest(friendRequest);
                    },
                    () =>
                    {
                        // Called when the toast dismisses.
                        activeFriendRequestToasts.Remove(requesterUsername);
                    }
                );

                this.activeFriendRequestToasts.Add(requesterUsername, newToast);

                this.PlayNotificationSound();
            }
        }

        /// <summary>
        /// The spinner and locked canvas stay until one of the two callbacks runs. On success the
        /// pending invite is deleted before navigating; on failure the error text is shown in a
        /// dialog.
        /// </summary>
        private void AcceptInvite(Invite invite)
        {
            this.ShowActivityIndicator(true);
            // The user id is read from a fresh Settings object at the moment of accepting.
            RestApi.Instance.RespondToInvite(true, new CarGame.Settings.Settings().UserId, invite.LobbyKey,
                () => {
                    GameRequestsManager.Instance.DeletePendingInvite(invite.LobbyKey);
                    this.ShowActivityIndicator(false);
                    // Uses the menu's own navigation when a menu was found in Awake, otherwise
                    // loads the invite lobby directly.
                    if (this.menuViewController != null) {
                        this.menuViewController.GoToInvitedByFriend(invite.LobbyServer, invite.LobbyKey);
                    } else {
                        LevelLoader.GotoInviteLobby(invite.LobbyServer, invite.LobbyKey);
                    }
                },
                (string error) => { CarGame.UI.ModalDialog.ShowModalDialogWithOkButton(error, null); this.ShowActivityIndicator(false); });
        }

        private void ShowActivityIndicator(bool visible)
        {
            // Making the root canvas group non-interactable blocks all UI input while the
            // indicator is shown.
            this.rootCanvasGroup.interactable = !visible;

            this.FriendInviteAcceptActivityIndicator.SetActive(visible);
        }

        private void PlayNotificationSound()
        {
            // The mute flag is read again for every toast, so a settings change applies to the
            // next one. A failure to play is logged and does not stop the toast.
            var userSettings = new CarGame.Settings.Settings();

            if (!userSettings.SoundEffectsMuted)
            {
                try
                {
                    FMODUnity.RuntimeManager.PlayOneShot(ToastNotificationSound, Vector3.zero);
                }
                catch (Exception e)
                {
                    Debug.LogError("Error playing ToastNotificationSound: " + e);
                }
            }
        }
    }
}
