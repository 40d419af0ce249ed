/*
 * Makes the tow truck button pulse red while the car lies upside down on the ground. Update checks
 * the car every frame and starts one delayed coroutine when that state begins. It cancels the
 * coroutine and rewinds the colour tween as soon as the state ends or the car is reset. When
 * racing stops, the component destroys itself, and OnDestroy then unsubscribes both events.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections;
using CarGame.Car;
using CarGame.Game;

namespace CarGame.UI
{
	public class TowTruckButtonBlinker : MonoBehaviour
	{
		public ICarControl CarControl;
		public Button TowTruckButton;

		private bool isHighlightTowTruckButtonScheduled = false;
		private Coroutine highlightTowTruckButtonCoroutine;
		private Image image;

		public void Start()
		{
			CarControl.OnCarReset += OnCarReset;
			GameWorld.Instance.OnStopRacing += StopRacing;

			image = TowTruckButton.GetComponent<Image>();
		}

		public void Update()
		{
			if (CarIsUpsideDownTouchingGround())
			{
				if (!isHighlightTowTruckButtonScheduled)
				{
					isHighlightTowTruckButtonScheduled = true;
					highlightTowTruckButtonCoroutine = StartCoroutine(HighlightTowTruckButton());
				}
			}
			else
			{
				CancelHighlightingOfTowTruckButton();
			}
		}

		public void OnDestroy()
		{
			CarControl.OnCarReset -= OnCarReset;
			GameWorld.Instance.OnStopRacing -= StopRacing;
		}

		private void StopRacing()
		{
			Destroy(this);
		}

		private void OnCarReset()
		{
			CancelHighlightingOfTowTruckButton();
		}

		private bool CarIsUpsideDownTouchingGround()
		{
			return CarControl.IsUpsideDownTouchingGround();
		}

		private void CancelHighlightingOfTowTruckButton()
		{
			if (highlightTowTruckButtonCoroutine != null)
			{
				StopCoroutine(highlightTowTruckButtonCoroutine);
				image.DORewind();
			}
			isHighlightTowTruckButtonScheduled = false;
		}

		private IEnumerator HighlightTowTruckButton()
		{
			// The car must still be upside down after 2 seconds, so a brief flip never starts the
			// blink.
			yield return new WaitForSeconds(2f);
			if (!CarIsUpsideDownTouchingGround())
			{
				isHighlightTowTruckButtonScheduled = false;
				yield break;
			}

			image.DOKill();
			// Loops without end, fading to red and back in half-second legs, until DORewind
			// restores the original colour.
			image.DOColor(Color.red, 0.5f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);
		}
	}
}
