using System;
using System.Collections;
using CarGame.Model;
using CarGame.Network;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// A friend, or a friend request the player sent, in the invite list: name, status, avatar
    /// and a checkbox that invites to the race. In edit mode the checkbox gives way to a delete
    /// button.
    /// </summary>
    public class FriendListTableCell : MonoBehaviour
    {
        public Text UsernameText;
        public Text StatusText;
        public ImageWithSeparateAlpha AvatarImage;
        public Toggle InviteToggle;
        public Button DeleteButton;

        private FriendListItem friend;

        /// <summary>
        /// Set while the checkbox is changed by code, so only the player's taps raise events.
        /// </summary>
        private bool preventToggleOnValueChange;

        public event Action<FriendListTableCell, FriendListItem> OnInvite;
        public event Action<FriendListTableCell, FriendListItem> OnCancelInvite;
        public event Action<FriendListTableCell, FriendListItem> OnDeleteFriend;

        /// <summary>
        /// Online friends first, then the other friends, then sent friend requests, each group by
        /// username regardless of case.
        /// </summary>
        public static string SortKey(FriendListTableCell cell)
        {
            string group;
            if (cell.friend is FriendRequest)
            {
                group = "2";
            }
            else if (cell.friend.Status == "offline")
            {
                group = "1";
            }
            else
            {
                group = "0";
            }
            return group + cell.friend.Username.ToLowerInvariant();
        }

        public void Awake()
        {
            DeleteButton.gameObject.SetActive(false);
            InviteToggle.onValueChanged.AddListener(InviteToggled);
            DeleteButton.onClick.AddListener(() =>
            {
                if (OnDeleteFriend != null)
                {
                    OnDeleteFriend(this, friend);
                }
            });
        }

        /// <summary>
        /// The avatar is downloaded through the given coroutine starter, which may belong to an
        /// object that outlives this cell.
        /// </summary>
        public void ShowFriend(FriendListItem friend, Func<IEnumerator, Coroutine> startCoroutine)
        {
            this.friend = friend;
            UsernameText.text = friend.Username;
            StatusText.text = friend.Status;
            startCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(friend.UserId, friend.Username,
                sprite =>
                {
                    // The cell may be gone when the download finishes.
                    if (AvatarImage != null)
                    {
                        AvatarImage.sprite = sprite;
                    }
                },
                errorMessage => Debug.LogWarning("Could not update avatar image for friend list: " + errorMessage)));
        }

        public void SetEditMode(bool on)
        {
            InviteToggle.gameObject.SetActive(!on);
            DeleteButton.gameObject.SetActive(on);
        }

        public void SetCheckboxState(bool isChecked)
        {
            preventToggleOnValueChange = true;
            InviteToggle.isOn = isChecked;
            preventToggleOnValueChange = false;
        }

        public bool IsChecked()
        {
            return InviteToggle.isOn;
        }

        /// <summary>
        /// A friend request keeps its status; only friends go on- and offline.
        /// </summary>
        public void MarkFriendOnline()
        {
            friend.MarkAsOnline();
            StatusText.text = friend.Status;
        }

        public void MarkFriendOffline()
        {
            friend.MarkAsOffline();
            StatusText.text = friend.Status;
        }

        private void InviteToggled(bool isOn)
        {
            if (preventToggleOnValueChange)
            {
                return;
            }

            var handler = isOn ? OnInvite : OnCancelInvite;
            if (handler != null)
            {
                handler(this, friend);
            }
        }
    }
}
