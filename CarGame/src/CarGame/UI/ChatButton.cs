using System.Collections.Generic;
using CarGame.Model;
using CarGame.Network;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// The button that opens the chat of a lobby, with a badge counting the lobby's unread chat
    /// messages. Without a lobby it cannot be tapped and shows no badge.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class ChatButton : MonoBehaviour
    {
        public GameObject Badge;
        public Text BadgeLabel;

        private ILobby lobby;

        public ILobby Lobby
        {
            set
            {
                if (lobby != null)
                {
                    lobby.OnChatMessagesReceived -= OnChatMessagesReceived;
                }
                lobby = value;
                if (lobby != null)
                {
                    lobby.OnChatMessagesReceived += OnChatMessagesReceived;
                }
                GetComponent<Button>().interactable = lobby != null;
                UpdateBadge();
            }
        }

        /// <summary>
        /// The lobby outlives this button, so its event is let go here.
        /// </summary>
        public void OnDestroy()
        {
            if (lobby != null)
            {
                lobby.OnChatMessagesReceived -= OnChatMessagesReceived;
            }
        }

        public void MarkAllChatMessagesAsReadAndUpdateBadge()
        {
            lobby.MarkAllChatMessagesAsRead();
            UpdateBadge();
        }

        private void OnChatMessagesReceived(IList<ChatMessage> allChatMessages)
        {
            UpdateBadge();
        }

        private void UpdateBadge()
        {
            int unreadCount = lobby == null ? 0 : lobby.CountNumberOfUnreadChatMessages();
            Badge.SetActive(unreadCount > 0);
            BadgeLabel.text = unreadCount.ToString();
        }
    }
}
