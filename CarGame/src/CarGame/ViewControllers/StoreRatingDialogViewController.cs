/*
 * Drives the app-store rating prompt shown at the end of a multiplayer game. While it is up, the
 * root canvas is made non-interactive. It animates in by fading the parent's background and
 * scaling up from 0.2. Each of the three buttons logs an analytics tap, passes the choice to
 * StoreRating, and then plays the reverse animation before destroying the whole dialog root.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    public class StoreRatingDialogViewController : MonoBehaviour
    {
        private const float AnimationDuration = 0.2f;

        private CanvasGroup rootCanvasGroup;
        private Image backgroundImage;
        
        public void Start()
        {
            // Blocks input to everything under the root canvas while the dialog is up; OnDestroy
            // restores it.
            rootCanvasGroup = CarGame.UI.RootCanvasUtil.GetRootCanvas().GetComponent<CanvasGroup>();
            backgroundImage = transform.parent.GetComponent<Image>();
            rootCanvasGroup.interactable = false;
            // From() plays these tweens from the given value to the current one, so the background
            // fades in from 0 and the dialog grows from 0.2 scale with an overshoot.
            backgroundImage.DOFade(0, AnimationDuration).From();
            transform.DOScale(0.2f, AnimationDuration).From().SetEase(Ease.OutBack);
        }

        public void OnDestroy()
        {
            rootCanvasGroup.interactable = true;
        }

        public void OnRateUsTapped()
        {
            Debug.Log("User wants to rate us now.");
            BitAnalytics.Instance.LogButtonTap("RateNow", "MultiplayerEndOfGame");
            StoreRating.Instance.RateNow();
            CloseDialog();
        }

        public void OnLaterTapped()
        {
            Debug.Log("User wants to rate us later.");
            BitAnalytics.Instance.LogButtonTap("RateLater", "MultiplayerEndOfGame");
            StoreRating.Instance.RateLater();
            CloseDialog();
        }

        public void OnNoThanksTapped()
        {
            Debug.Log("User does not want to rate us.");
            BitAnalytics.Instance.LogButtonTap("NoThanks", "MultiplayerEndOfGame");
            StoreRating.Instance.DeclineRating();
            CloseDialog();
        }

        private void CloseDialog()
        {
            // The parent object is the modal dialog root, and destroying it also destroys this
            // component, which triggers OnDestroy and re-enables the root canvas.
            var modalDialogRoot = transform.parent.gameObject;
            backgroundImage.DOFade(0, AnimationDuration);
            transform.DOScale(0.2f, AnimationDuration).SetEase(Ease.InBack).OnComplete(() => Destroy(modalDialogRoot));
        }
    }
}
