/*
 * Listens to a CarControl's airtime and flip bonus events and passes each one to AddBonus with a
 * label and its XP, tracking bonus names and XP for the current sequence. The handlers are removed
 * when the car is replaced or this component is destroyed. Start records the XP stored in
 * settings, checks the bonus sound event by creating and releasing an instance, and finds the
 * label, including an inactive one. Fading works with DOTween tweens on the label's alpha.
 */
using System;
using System.Collections.Generic;
using CarGame.Extensions;
using CarGame.Fmod;
using CarGame.Settings;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace CarGame.Car
{
    /// <summary>
    /// Spawns texts on the screen representing the bonus earned in the air.
    /// </summary>
    public partial class AirborneBonus : MonoBehaviour
    {
        private CarControl carControl;
        private List<string> bonusesForCurrentSequence = new List<string>();

        private TextMeshProUGUI bonusLabel;
        private Sequence fadeOutSequence;

        private int xpForCurrentSequence;

        private int experiencePointsAtStart;

        [FMODUnity.EventRef]
        public string EarnedBonusXpSound = "event:/In Game/Earned Bonus XP";

        public CarControl CarControl
        {
            // Write-only; the value must be non-null because its events are subscribed directly,
            // and the previous car is unsubscribed first so each bonus is handled once.
            set
            {
                CleanUpCarControl();

                carControl = value;
                carControl.OnAirtimeBonus += OnAirtimeBonus;
                carControl.OnFlipBonus += OnFlipBonus;
            }
        }

        public void Start()
        {
            // XP from settings at the start, kept as a baseline.
            experiencePointsAtStart = new Settings.Settings().ExperiencePoints;

            try
            {
                // Creating and then releasing an instance checks the event path early; a failure
                // is logged but does not stop Start.
                var clip = FMODUnity.RuntimeManager.CreateInstance(EarnedBonusXpSound);
                clip.release().AssertIsOk("Clean up bonus xp sound after check");
            }
            catch (Exception e)
            {
                Debug.LogError("Error creating bonus xp earned sound event: " + e);
                Debug.LogException(e);
            }

            // The true argument also finds the label while its object is inactive, since
            // HideBonusLabel deactivates it.
            bonusLabel = GetComponentInChildren<TextMeshProUGUI>(true);
        }

        public void OnDestroy()
        {
            CleanUpCarControl();
        }

        public void OnAirtimeBonus(int xp)
        {
            AddBonus("Air time", xp);
        }

        public void OnFlipBonus(int xp)
        {
            AddBonus("Flip", xp);
        }

        private void CleanUpCarControl()
        {
            if (carControl != null)
            {
                carControl.OnAirtimeBonus -= OnAirtimeBonus;
                carControl.OnFlipBonus -= OnFlipBonus;
            }
        }

        /// <summary>
        /// Animates the alpha value of the specified text element.
        /// </summary>
        /// <returns>The tween.</returns>
        /// <param name="text">Text.</param>
        private Tween AnimateAlpha(TextMeshProUGUI text, float fromValue, float toValue, float duration)
        {
            // The start alpha is set immediately so the tween begins from fromValue; the getter
            // and setter lambdas bind the tween to text.alpha.
            text.alpha = fromValue;
            return DOTween.To(() => text.alpha, a => text.alpha = a, toValue, duration);
        }

        private void HideBonusLabel()
        {
            bonusLabel.gameObject.SetActive(false);
        }

    }
}
