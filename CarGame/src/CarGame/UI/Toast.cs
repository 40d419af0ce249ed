/*
 * Shows a temporary banner with a message and one action button that slides into view and later
 * slides back out. ShowToast clones the active scene object named "Toast" under the same parent.
 * The clone's Awake records its starting position as the offscreen spot. Show animates it down
 * into view and queues the return after ToastDuration seconds. Dismiss or a button tap replaces
 * that queued tween with an immediate one, and when the exit ends the completion runs and the
 * clone is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace CarGame.UI
{
	public class Toast : MonoBehaviour
	{
		private const float ToastDuration = 6f;

		public TextMeshProUGUI Text;
		public Button Button;
		public TextMeshProUGUI ButtonText;

		private Action buttonAction;
		private Action completion;

		private RectTransform rectTransform;
		private Vector2 offscreenPosition;
		private float toastHeight;
		private Tweener outAnimation;

		public static Toast ShowToast(string text, string buttonText, Action buttonAction, Action completion)
		{
			var toastPrefab = GameObject.Find("Toast");
			var go = Instantiate(toastPrefab);
			go.transform.SetParent(toastPrefab.transform.parent, false);
			go.transform.position = toastPrefab.transform.position;

			var toast = go.GetComponent<Toast>();
			toast.Show(text, buttonText, buttonAction, completion);
			return toast;
		}

		public void Awake()
		{
			rectTransform = transform as RectTransform;
			offscreenPosition = rectTransform.anchoredPosition;
			toastHeight = rectTransform.rect.size.y;
		}

		public void Show(string text, string buttonText, Action buttonAction, Action completion)
		{
			Text.text = text;
			ButtonText.text = buttonText;
			this.buttonAction = buttonAction;
			this.completion = completion;

			Button.interactable = true;
			var onScreenPosition = offscreenPosition;
			// Moves down by the toast's full height plus a 16-unit margin; with a height of 100
			// and an offscreen y of 0, the target y is -116.
			onScreenPosition.y -= (toastHeight + 16f);
			rectTransform.DOAnchorPos(onScreenPosition, 0.5f)
				.SetEase(Ease.OutBack);
			AnimateOut(true);
		}

		public void Dismiss()
		{
			Button.interactable = false;
			AnimateOut(false);
		}

		public void OnButtonTapped()
		{
			AnimateOut(false);
			buttonAction();
			Button.interactable = false;
		}

		private void AnimateOut(bool withDelay)
		{
			// Killing the pending exit keeps a single out tween alive, so completion and Destroy
			// run only once.
			if (outAnimation != null)
			{
				outAnimation.Kill();
			}

			outAnimation = rectTransform.DOAnchorPos(offscreenPosition, 0.5f)
				.SetEase(Ease.InBack)
				.OnComplete(() =>
				{
					if (completion != null)
					{
						completion();
					}
					Destroy(gameObject);
				});

			if (withDelay)
			{
				outAnimation.SetDelay(ToastDuration);
			}
		}
	}
}
