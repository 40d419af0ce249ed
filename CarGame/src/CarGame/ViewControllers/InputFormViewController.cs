/*
 * Edits one text value in a form. SetInputFormParameters fills in the heading, text, placeholder,
 * content type and length limit, and stores the caller's save coroutine. Save runs that coroutine
 * with the field's text while the busy indicator shows. ValueChanged turns the save button on only
 * while the field is not empty. Awake must run before SetInputFormParameters, which uses the
 * indicator and placeholder it creates.
 */
using System;
using System.Collections;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers {
    public class InputFormViewController : MonoBehaviour {
        public Text HeadingText;
        public InputField InputField;
        public GameObject BusyIndicator;
        public Button BackButton;
        public Button SaveButton;

        /// <summary>
        /// Given by the caller in SetInputFormParameters and called with the field's text; the save
        /// counts as finished when the IEnumerator it returns completes.
        /// </summary>
        private Func<string, IEnumerator> saveCallback;

        Text placeholder;
        ActivityIndicator activityIndicator;

        public void Awake() {
            activityIndicator = new ActivityIndicator(BusyIndicator, BackButton, null);
            placeholder = InputField.placeholder as Text;
            // Each typed character goes through UserInputSanitizer, which may replace it.
            InputField.onValidateInput += ValidateInput;
        }

        public void SetInputFormParameters(string heading, string value, string placeholderText, InputField.ContentType contentType, int maxLength, Func<string, IEnumerator> onSave) {
            activityIndicator.Hide();
            HeadingText.text = heading;
            InputField.characterLimit = maxLength;
            InputField.text = value;
            placeholder.text = placeholderText;
            InputField.contentType = contentType;
            saveCallback = onSave;
            // Focus is taken only on platforms other than Android.
            if (Application.platform != RuntimePlatform.Android) {
                InputField.ActivateInputField();
            }
        }

        public void Save() {
            StartCoroutine(SaveCoroutine());
        }

        public void ValueChanged(string value) {
            if (string.IsNullOrEmpty(value)) {
                SaveButton.interactable = false;
            } else {
                SaveButton.interactable = true;
            }
        }

        char ValidateInput(string text, int charIndex, char addedChar) {
            return UserInputSanitizer.Validate(addedChar);
        }

        /// <summary>
        /// The busy indicator is hidden even when the save callback throws or the coroutine is
        /// stopped partway.
        /// </summary>
        IEnumerator SaveCoroutine() {
            try {
                activityIndicator.Show();
                // Yielding the returned IEnumerator runs it as a nested coroutine, so Hide waits
                // for the whole save.
                yield return saveCallback(InputField.text);
            } finally {
                activityIndicator.Hide();
            }
        }
    }
}
