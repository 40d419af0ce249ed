/*
 * Fills one chat message row: the message text, the sender's name in italics, and an avatar loaded
 * asynchronously. The avatar loader is given a scene-wide AvatarContainer that Awake looks up
 * once.
 */
using CarGame.Network;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    public class ChatMessageView : MonoBehaviour, IChatMessageView
    {
        public Text MessageText;
        public Text UsernameText;
        public ImageWithSeparateAlpha AvatarImage;

        private AvatarContainer avatarContainer;

        public void Awake()
        {
            // Looks up the first AvatarContainer in the scene, which may be null; LoadAvatarImage
            // passes it to the avatar client.
            avatarContainer = FindObjectOfType<AvatarContainer>();
        }

        /// <summary>
        /// Explicit interface implementation that exposes the component's own GameObject to callers
        /// that only hold IChatMessageView.
        /// </summary>
        GameObject IChatMessageView.gameObject
        {
            get { return base.gameObject; }
        }

        public void SetMessage(string message)
        {
            MessageText.text = message;
        }

        public void SetUsername(string username)
        {
            // Wraps the name in rich-text italic tags, which render only if the Text component has
            // rich text enabled.
            UsernameText.text = string.Format("<i>{0}</i>", username);
        }

        public void LoadAvatarImage(string userId, string username)
        {
            // The coroutine runs on this row's MonoBehaviour. If the row is destroyed before the
            // avatar arrives, the null check drops the sprite.
            StartCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(userId, username, (Sprite sprite) =>
            {
                if (AvatarImage != null)
                    AvatarImage.sprite = sprite;
            }, (string errorMessage) =>
            {
                Debug.LogWarning("Could not update avatar image for chat message: " + errorMessage);
            }, avatarContainer));
        }
    }
}
