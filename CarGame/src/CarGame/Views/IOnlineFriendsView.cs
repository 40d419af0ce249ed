/*
 * Contract for a strip of online-friend avatar GameObjects that are added, moved and removed by x
 * position, with a label, a button and Reset.
 */
using UnityEngine;

namespace CarGame.Views
{
    public interface IOnlineFriendsView
    {
        void Reset();
        void AddAvatar(GameObject onlineFriendAvatar, float xPosition);
        void MoveAvatar(GameObject onlineFriendAvatar, float newXPosition);
        void RemoveAvatar(GameObject onlineFriendAvatar);

        void SetLabelText(string text);
        void ShowButton();
        void HideButton();
    }
}
