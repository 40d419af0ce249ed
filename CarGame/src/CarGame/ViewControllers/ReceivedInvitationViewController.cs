/*
 * Shows the first pending race invitation, with the inviter's name and avatar, and lets the user
 * accept or decline it. GameRequestsManager pushes list changes into UpdateInvitations, which
 * keeps the invite on screen in currentInvite and hides the GUI when the list is empty.
 * ButtonTapped asks the user through a modal dialog. RespondToInvitation sends the answer with
 * RestApi; on success it joins the lobby if the invite was accepted and deletes the pending invite
 * either way.
 */
using System;
using System.Collections.Generic;
using CarGame.Model;
using CarGame.Network;
using CarGame.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    /// <summary>
    /// Listens for invitations to race and gives the user the option to accept or reject them.
    /// </summary>
    public class ReceivedInvitationViewController : MonoBehaviour
    {
        public ImageWithSeparateAlpha AvatarImage;
        public Text UsernameText;
        public GameObject Gui;
        public ToastPresenter ToastPresenter;

        private MenuViewController menuViewController;
        private AvatarContainer avatarContainer;

        private Invite currentInvite;

        public void Awake()
        {
            this.menuViewController = FindObjectOfType<MenuViewController>();
            this.avatarContainer = FindObjectOfType<AvatarContainer>();
            Gui.SetActive(false);
        }

        public void OnEnable()
        {
            GameRequestsManager.Instance.OnInvitationsChanged += UpdateInvitations;
            GameRequestsManager.Instance.Start();
            // The current list is applied at once, so the GUI is right without waiting for a
            // change event.
            UpdateInvitations(GameRequestsManager.Instance.PendingInvites);
        }

        public void OnDisable()
        {
            GameRequestsManager.Instance.OnInvitationsChanged -= UpdateInvitations;
        }

        public void ButtonTapped()
        {
            // Expects currentInvite to be non-null.
            string question = $"Accept race challenge from {currentInvite.InviterUsername}?";
            // The answer goes to the invite shown; once another one has replaced it, it counts as
            // withdrawn.
            string shownLobbyKey = currentInvite.LobbyKey;
            // Example: if the list moves to another lobby before the user answers, the key no
            // longer matches and inviteShown yields null. RespondToInvitation then treats the
            // invite as withdrawn.
            Func<Invite> inviteShown = () => this.currentInvite != null && this.currentInvite.LobbyKey == shownLobbyKey ? this.currentInvite : null;
            ModalDialog.ShowModalDialog(question,
                new ModalDialog.ButtonTextAndEvent("Race", () => RespondToInvitation(inviteShown(), true)),
                new ModalDialog.ButtonTextAndEvent("No", () => RespondToInvitation(inviteShown(), false)));

            // The toast for this inviter is removed as soon as the dialog opens, before any answer
            // is given.
            this.ToastPresenter.RemoveToastForInviteFrom(currentInvite.InviterUsername);
        }

        private void UpdateInvitations(IList<Invite> pendingInvites)
        {
            // Clearing currentInvite here also makes the answer in any open dialog count as
            // withdrawn.
            if (pendingInvites.Count == 0)
            {
                currentInvite = null;
                Gui.SetActive(false);
            }
            else
            {
                Invite invite = pendingInvites[0];
                // Skips restarting the avatar download when the list changes but its first invite
                // is still the same.
                if (invite.Equals(currentInvite))
                {
                    // Already handled this
                }
                else
                {
                    currentInvite = invite;
                    UsernameText.text = invite.InviterUsername;

                    // The name appears at once and the avatar arrives later through the callback.
                    // A failed download only logs a warning and leaves the previous sprite in
                    // place.
                    StartCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(
                        invite.InviterUserId,
                        invite.InviterUsername,
                        sprite =>
                        {
                            // If the user has left the lobby already, do not change the sprite (the component may have been destroyed, which is checked with ==)
                            if (AvatarImage != null)
                            {
                                AvatarImage.sprite = sprite;
                            }
                        },
                        errorMessage =>
                        {
                            Debug.LogWarningFormat("Failed to download avatar for user {0}: {1}",
                                invite.InviterUserId, errorMessage);
                        },
                        avatarContainer));

                    Gui.SetActive(true);
                }
            }
        }

        private void RespondToInvitation(Invite invite, bool accept)
        {
            // For a withdrawn invite, accepting explains why nothing happens and declining does
            // nothing.
            if (invite == null)
            {
                if (accept)
                {
                    ModalDialog.ShowModalDialogWithOkButton("The inviter decided not to race after all.", null);
                }
            }
            else
            {
                // The answer is sent with the saved user id. On error the message is shown and the
                // invite stays pending.
                RestApi.Instance.RespondToInvite(accept, new Settings.Settings().UserId, invite.LobbyKey, () =>
                    {
                        // Unity's overloaded == reports a destroyed component as null, which keeps
                        // a late reply from acting on a closed screen.
                        if (this == null || this.gameObject == null)
                        {
                            // User has left, do not execute the callback (testing a destroyed instance may be true)
                            return;
                        }

                        if (accept)
                        {
                            ConnectToLobby(invite.LobbyServer, invite.LobbyKey);
                        }

                        // The invite is removed after a successful reply, whether it was accepted
                        // or declined.
                        GameRequestsManager.Instance.DeletePendingInvite(invite.LobbyKey);
                    },
                    error => { ModalDialog.ShowModalDialogWithOkButton(error, null); });
            }
        }

        private void ConnectToLobby(string lobbyServer, string lobbyKey)
        {
            menuViewController.GoToInvitedByFriend(lobbyServer, lobbyKey);
        }
    }
}
