/*
 * Manages the chat panel's scroll list and input field. Message rows are parented under the scroll
 * content, cleared by destroying them, and the list is scrolled to the bottom one frame after
 * being asked.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    public class ChatView : MonoBehaviour, IChatView
    {
        public ScrollRect ScrollView;
        public InputField InputField;

        public void Awake()
        {
        }

        public void ClearMessageList()
        {
            var messageList = ScrollView.content.transform;
            // Destroy is deferred to the end of the frame, so childCount and the child indices
            // stay stable while this loop runs.
            for (int i = 0; i < messageList.childCount; ++i)
            {
                Destroy(messageList.GetChild(i).gameObject);
            }
        }

        public void AddChatMessage(IChatMessageView chatMessage)
        {
            var messageList = ScrollView.content.transform;
            // worldPositionStays false keeps the row's local layout values instead of its world
            // position.
            chatMessage.gameObject.transform.SetParent(messageList, false);
        }

        public void ScrollToLastChatMessage(bool animated)
        {
            StartCoroutine(ScrollOneFrameDelayed(animated));
        }

        public void SetInputValidator(InputField.OnValidateInput inputValidator)
        {
            // Validators are added with +=, so each call stacks another handler on the input
            // field.
            InputField.onValidateInput += inputValidator;
        }

        public string GetInputText()
        {
            return InputField.text;
        }

        public void SetInputText(string text)
        {
            InputField.text = text;
        }

        private IEnumerator ScrollOneFrameDelayed(bool animated)
        {
            // Scrolling too early will have no effect. Therefore, first wait a bit.
            yield return null;

            // Stop any inertial velocity first, to avoid weird sliding.
            ScrollView.velocity = Vector2.zero;

            // Normalized position 0 is the bottom of the list. When animated, a 0.3-second tween
            // scrolls there from the current position.
            if (animated)
                DOTween.To(() => ScrollView.verticalNormalizedPosition, value => ScrollView.verticalNormalizedPosition  = value, 0, 0.3f);
            else
                ScrollView.verticalNormalizedPosition = 0;
        }
    }
}
