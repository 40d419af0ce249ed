/*
 * Shows and hides a busy graphic and can set its caption. While the graphic is visible, the given
 * back button is made non-interactable, and Hide makes it interactable again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CarGame
{
    public class ActivityIndicator
    {
        private readonly GameObject activityIndicatorGraphics;
        private readonly Text optionalActivityText;
        private readonly Button backButton;
        
        public ActivityIndicator(GameObject activityIndicatorGraphics, Button backButton, Text optionalActivityText = null)
        {
            this.backButton = backButton;
            this.activityIndicatorGraphics = activityIndicatorGraphics;
            this.optionalActivityText = optionalActivityText;
        }

        public void Show(string activityText = null)
        {
            this.activityIndicatorGraphics.SetActive(true);

            // The caption changes only when a text field was supplied and a text is passed;
            // otherwise the previous caption stays.
            if (this.optionalActivityText != null && activityText != null)
            {
                this.optionalActivityText.text = activityText;
            }

            this.backButton.interactable = false;
        }

        public void Hide()
        {
            this.activityIndicatorGraphics.SetActive(false);

            this.backButton.interactable = true;
        }
    }
}
