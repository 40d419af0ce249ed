using System;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// A message with one or more buttons, shown on top of everything else on the root canvas.
    /// The dialog is built in code: a full-screen dimmed background holding the message text and
    /// one button per ButtonTextAndEvent, each with its label in a child Text.
    /// </summary>
    public class ModalDialog : MonoBehaviour
    {
        private static readonly Color BackgroundColor = new Color(0f, 0f, 0f, 0.5f);

        public static void ShowModalDialogWithOkButton(string text, Action okAction = null)
        {
            ShowModalDialog(text, new ButtonTextAndEvent("OK", okAction));
        }

        /// <summary>
        /// Each dialog is added as the last child of the root canvas, so a dialog shown while
        /// another is open lies on top of it.
        /// </summary>
        public static void ShowModalDialog(string text, params ButtonTextAndEvent[] buttons)
        {
            var dialogObject = CreateUIObject("ModalDialog", RootCanvasUtil.GetRootCanvas().transform);
            var rectTransform = (RectTransform)dialogObject.transform;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.sizeDelta = Vector2.zero;
            // The background covers the whole screen, so taps cannot reach the UI behind it.
            dialogObject.AddComponent<Image>().color = BackgroundColor;
            // On top, it takes taps even while the root canvas is not interactable (as while logging in).
            dialogObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;

            var dialog = dialogObject.AddComponent<ModalDialog>();
            CreateUIObject("Message", dialogObject.transform).AddComponent<Text>().text = text;
            foreach (var button in buttons)
            {
                dialog.AddButton(button);
            }
        }

        private static GameObject CreateUIObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private void AddButton(ButtonTextAndEvent buttonTextAndEvent)
        {
            var buttonObject = CreateUIObject(buttonTextAndEvent.ButtonText, transform);
            var button = buttonObject.AddComponent<Button>();
            button.targetGraphic = buttonObject.AddComponent<Image>();
            CreateUIObject("Text", buttonObject.transform).AddComponent<Text>().text = buttonTextAndEvent.ButtonText;
            button.onClick.AddListener(() => Close(buttonTextAndEvent.ButtonEvent));
        }

        /// <summary>
        /// The dialog is hidden at once and destroyed at the end of the frame; the button's action
        /// runs after that, so it may show a new dialog.
        /// </summary>
        private void Close(Action action)
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
            if (action != null)
            {
                action();
            }
        }

        public class ButtonTextAndEvent
        {
            internal readonly string ButtonText;
            internal readonly Action ButtonEvent;

            public ButtonTextAndEvent(string text, Action buttonEvent = null)
            {
                ButtonText = text;
                ButtonEvent = buttonEvent;
            }
        }
    }
}
