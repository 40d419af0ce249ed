/*
 * A passive Unity view implementing IBetaView. Each call shows or hides one beta-related element,
 * sets the badge number, opens a modal dialog, or opens a URL in the browser.
 */
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    public class BetaView : MonoBehaviour, IBetaView
    {
        public GameObject BetaButton;
        public GameObject BetaLabel;
        public GameObject Badge;
        public Text BadgeLabel;

        public void Awake()
        {
        }

        public void ShowBetaWelcomeDialog(string text)
        {
            ModalDialog.ShowModalDialogWithOkButton(text);
        }

        public void ShowBetaLabel(bool visible)
        {
            BetaLabel.SetActive(visible);
        }

        public void ShowBetaForumButton(bool visible)
        {
            BetaButton.SetActive(visible);
        }

        public void ShowBetaBadge(int numberForBadge)
        {
            // Showing the badge and setting its number happen together, so a visible badge always
            // shows the last number passed in.
            Badge.SetActive(true);
            BadgeLabel.text = numberForBadge.ToString();
        }

        public void HideBetaBadge()
        {
            Badge.SetActive(false);
        }

        public void OpenUrlInBrowser(string url)
        {
            // Hands the URL to Unity, which opens it outside the app.
            Application.OpenURL(url);
        }
    }
}
