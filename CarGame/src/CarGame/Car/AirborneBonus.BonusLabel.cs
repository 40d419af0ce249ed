using System;
using CarGame.Model;
using DG.Tweening;
using FMODUnity;
using UnityEngine;

namespace CarGame.Car
{
    public partial class AirborneBonus
    {
        private const float BonusLabelShowDuration = 2f;
        private const float BonusLabelFadeOutDuration = 0.5f;

        /// <summary>
        /// A bonus earned while the label still shows belongs to the same airborne sequence: it is
        /// added to the label and the fade-out starts over. Once the label has faded out, the next
        /// bonus starts a new sequence.
        /// </summary>
        private void AddBonus(string name, int xp)
        {
            if (fadeOutSequence != null)
            {
                fadeOutSequence.Kill();
            }

            if (!bonusesForCurrentSequence.Contains(name))
            {
                bonusesForCurrentSequence.Add(name);
            }
            xpForCurrentSequence += xp;

            var text = string.Join("\n", bonusesForCurrentSequence);
            // At the maximum level earned XP is dropped, so none is shown.
            if (!ExperiencePoints.HasReachedMaxLevel(experiencePointsAtStart))
            {
                text += string.Format("\n+{0} XP", xpForCurrentSequence);
            }
            bonusLabel.text = text;
            bonusLabel.gameObject.SetActive(true);

            PlayEarnedBonusXpSound();

            fadeOutSequence = DOTween.Sequence()
                .AppendInterval(BonusLabelShowDuration)
                .Append(AnimateAlpha(bonusLabel, 1f, 0f, BonusLabelFadeOutDuration))
                .AppendCallback(EndSequence);
        }

        private void EndSequence()
        {
            fadeOutSequence = null;
            bonusesForCurrentSequence.Clear();
            xpForCurrentSequence = 0;
            HideBonusLabel();
        }

        private void PlayEarnedBonusXpSound()
        {
            if (new Settings.Settings().SoundEffectsMuted)
            {
                return;
            }

            try
            {
                RuntimeManager.PlayOneShot(EarnedBonusXpSound);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Failed to play bonus xp sound: " + e);
            }
        }
    }
}
