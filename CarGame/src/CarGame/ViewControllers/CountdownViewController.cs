/*
 * Plays a "3, 2, 1, go" countdown that finishes at a given UTC start time, using one DOTween
 * sequence. Start makes all four images fully transparent, and Animate fades them in. Animate
 * squeezes the three digits into whatever time is left before the start. For each digit,
 * AnimateCountdown appends exactly that digit's share of time, so the appended timeline ends at
 * the start time. That is when onGo runs and the "go" image and sound are inserted.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using CarGame.Settings;
using System;

namespace CarGame.ViewControllers
{
    public class CountdownViewController : MonoBehaviour
    {
        public Image Countdown3;
        public Image Countdown2;
        public Image Countdown1;
        public Image Countdown0;

        [EventRef]
        public string NormalCountdownSoundEvent = "event:/In Game/Race Countdown 02";
        [EventRef]
        public string FinalCountdownSoundEvent = "event:/In Game/Race Countdown 01";

        public void Start()
        {
            MakeInvisible(Countdown0);
            MakeInvisible(Countdown1);
            MakeInvisible(Countdown2);
            MakeInvisible(Countdown3);
        }

        public void Animate(DateTime timeOfStart, Action onGo)
        {
            var sequence = DOTween.Sequence();

            // Time remaining until the start, clamped to 0 if the start has already passed.
            float timeLeft = Mathf.Max(0, (float)(timeOfStart - DateTime.UtcNow).TotalSeconds);

            float durationOfEachCountdown;
            float timeBeforeCountdownStarts;

            // Example: 5 s left gives a 2 s wait and then 1 s per digit, with digits at 2, 3 and 4
            // s. With 1.5 s left there is no wait and each digit gets 0.5 s, at 0, 0.5 and 1.0 s.
            if (timeLeft > 3)
            {
                timeBeforeCountdownStarts = timeLeft - 3;
                durationOfEachCountdown = 1;
            }
            else
            {
                timeBeforeCountdownStarts = 0;
                durationOfEachCountdown = timeLeft / 3;
            }

            sequence.AppendInterval(timeBeforeCountdownStarts);

            // If each digit would last no longer than one physics step, the digits are skipped and
            // only "go" is shown.
            if (durationOfEachCountdown > Time.fixedDeltaTime)
            {
                AnimateCountdown(sequence, Countdown3, timeBeforeCountdownStarts + 0 * durationOfEachCountdown, durationOfEachCountdown);
                AnimateCountdown(sequence, Countdown2, timeBeforeCountdownStarts + 1 * durationOfEachCountdown, durationOfEachCountdown);
                AnimateCountdown(sequence, Countdown1, timeBeforeCountdownStarts + 2 * durationOfEachCountdown, durationOfEachCountdown);
            }

            // Appended after the digits, whose segments together take up exactly timeLeft, so onGo
            // fires at the start time.
            if (onGo != null) {
              sequence.AppendCallback(() => {
                onGo();
              });
            }

            sequence.Insert(timeLeft, Countdown0.DOFade(1, 0.1f));
            // From() makes the image shrink from scale 4 down to its current scale, overshooting
            // slightly with OutBack.
            sequence.Insert(timeLeft,
                        Countdown0.transform.DOScale(4, 0.4f)
                                .SetEase(Ease.OutBack)
                                .From());


            Settings.Settings settings = new Settings.Settings();
            // The mute setting is read once when Animate is called; muting during the countdown
            // does not stop the queued sounds.
            if (!settings.SoundEffectsMuted)
            {
                sequence.InsertCallback(timeLeft, () =>
                {
                    try
                    {
                        RuntimeManager.PlayOneShot(FinalCountdownSoundEvent);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("Error playing FinalCountdownSoundEvent: " + ex);
                    }
                });
            }

            // "Go" stays visible for one second, then fades out and is deactivated after all the
            // inserted tweens.
            sequence.Insert(timeLeft + 1, Countdown0.DOFade(0, 0.267f));
            sequence.AppendCallback(() =>
            {
                Countdown0.gameObject.SetActive(false);
            });

            sequence.Play();
        }

        void MakeInvisible(Image image)
        {
            Color color = image.color;
            color.a = 0;
            image.color = color;
        }

        void AnimateCountdown(Sequence sequence, Image countdownImage, float timeOffset, float totalDuration)
        {
            // Timings are fractions of a 1-second digit: fade in 0.1, hold 0.567, fade out 0.267.
            // These add up to 0.934, so the final interval pads the segment to exactly
            // totalDuration.
            float durationRatio = totalDuration / 1;
            float fadeInDuration = 0.1f * durationRatio;
            float fadeInToPosition = 0.567f * durationRatio;
            float fadeOutDuration = 0.267f * durationRatio;

            sequence.Append(countdownImage.DOFade(1, fadeInDuration));

            // Inserted at the digit's absolute offset, so the slide down from local Y 80 runs
            // together with the appended fade-in.
            sequence.Insert(timeOffset,
                            countdownImage.transform.DOLocalMoveY(80, fadeInDuration)
                                         .SetEase(Ease.OutCubic)
                                         .From());

            Settings.Settings settings = new Settings.Settings();
            if (!settings.SoundEffectsMuted)
            {
                sequence.InsertCallback(timeOffset, () =>
                {
                    try
                    {
                        RuntimeManager.PlayOneShot(NormalCountdownSoundEvent);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("Error playing NormalCountdownSoundEvent: " + ex);
                    }
                });
            }

            sequence.AppendInterval(fadeInToPosition);
            sequence.Append(countdownImage.DOFade(0, fadeOutDuration));
            sequence.AppendCallback(() =>
            {
                countdownImage.gameObject.SetActive(false);
            });
            // Keeps the appended length equal to totalDuration; otherwise later digits and onGo
            // would drift away from their inserted offsets.
            sequence.AppendInterval(totalDuration - (fadeInDuration + fadeInToPosition + fadeOutDuration));
        }
    }
}
