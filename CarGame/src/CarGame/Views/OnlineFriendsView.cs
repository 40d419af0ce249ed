using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    /// <summary>
    /// The online friends button: avatars spread along its width, a label and the button itself.
    /// An avatar's x position is a fraction of the container's width (0 left, 1 right).
    /// </summary>
    public class OnlineFriendsView : MonoBehaviour, IOnlineFriendsView
    {
        public RectTransform AvatarContainer;
        public Text Label;
        public GameObject OnlineFriendsButton;

        public void Awake()
        {
        }

        /// <summary>
        /// Called from the controller's Awake, so it relies on nothing set up in this view's own
        /// Awake.
        /// </summary>
        public void Reset()
        {
            var avatars = AvatarContainer.transform;
            // Destroy is deferred, so the children stay in place during the loop.
            for (int i = 0; i < avatars.childCount; ++i)
            {
                Destroy(avatars.GetChild(i).gameObject);
            }
        }

        public void AddAvatar(GameObject onlineFriendAvatar, float xPosition)
        {
            onlineFriendAvatar.transform.SetParent(AvatarContainer.transform, false);
            MoveAvatar(onlineFriendAvatar, xPosition);
        }

        public void MoveAvatar(GameObject onlineFriendAvatar, float newXPosition)
        {
            var rectTransform = (RectTransform)onlineFriendAvatar.transform;
            rectTransform.anchorMin = new Vector2(newXPosition, rectTransform.anchorMin.y);
            rectTransform.anchorMax = new Vector2(newXPosition, rectTransform.anchorMax.y);
        }

        public void RemoveAvatar(GameObject onlineFriendAvatar)
        {
            Destroy(onlineFriendAvatar);
        }

        public void SetLabelText(string text)
        {
            Label.text = text;
        }

        public void ShowButton()
        {
            OnlineFriendsButton.SetActive(true);
        }

        public void HideButton()
        {
            OnlineFriendsButton.SetActive(false);
        }
    }
}
