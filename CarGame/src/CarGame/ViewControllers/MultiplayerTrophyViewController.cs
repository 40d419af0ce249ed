/*
 * Runs the animated trophy and experience ceremony shown after a multiplayer race, then reports
 * completion through OnFinished. Enabling the object starts the DoCeremony coroutine, which reads
 * the Inspector-set PlayerPosition, InitialXP, PositionXP and BonusXP. It shows the trophy, counts
 * the earned XP into the level bar and animates the trophy out. It then shows a car or wheel prize
 * when the level changed and the prize isn't owned, and finally shows an out-of-fuel overlay or
 * calls DidFinish. Each timed wait also watches the shared isNextButtonPressed flag set by
 * OnNextButton, so a tap shortens or skips a stage, and every FMOD sound is skipped when sound
 * effects are muted.
 */
using System;
using System.Collections;
using CarGame.Extensions;
using CarGame.UI;
using DG.Tweening;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;
using CarGame.Model;
using CarGame.Settings;
using CarGame.Fmod;
using TMPro;

namespace CarGame.ViewControllers {
    public class MultiplayerTrophyViewController : MonoBehaviour {

        /// <summary>
        /// Raised by DidFinish, either directly or through the out-of-fuel overlay callback.
        /// </summary>
        public event Action OnFinished;

        // ReSharper disable InconsistentNaming
#pragma warning disable 649 // Assigned to with Inspector
        public Sprite[] Trophies;
        public Image TrophyImage;
        public RectTransform Trophy;
        public RectTransform PositionXPGroup;
        public RectTransform BonusXPGroup;
        public RectTransform LevelProgressGroup;

        public TextMeshProUGUI PositionText;
        public TextMeshProUGUI PositionXPText;
        public TextMeshProUGUI BonusXPText;
        public TextMeshProUGUI SumXPText;

        public Button NextButton;

        public GameObject MaxLevelReachedText;

        public RectTransform LevelProgress;
        public RectTransform LevelSign;
        public Text LevelText;
        public ParticleSystem LevelProgressParticles;
        public ParticleSystem LevelSignParticles;

        public GameObject CarPrize;
        public GameObject CarPreviewPrefab;
        public Image WheelPrizeImage;
        public TextMeshProUGUI CarPrizeText;

        public GameObject OutOfFuelOverlayPrefab;
        
        [EventRef] public string[] Fanfares;
        [EventRef] public string IncreaseXPSound;
        [EventRef] public string LevelUpSound;
        [EventRef] public string NewCarAwardSound;

        /// <summary>
        /// Index into the position names and trophy sprites: 0 means did not finish and 1 to 4 are
        /// places. UpdateStaticGUI needs it in the range 0–4.
        /// </summary>
        public int PlayerPosition;
        public int InitialXP;
        public int PositionXP;
        public int BonusXP;
        // ReSharper restore InconsistentNaming

        private WheelContainer wheelContainer;
        
        private bool isMuted;
        private EventInstance fanfareSoundInstance;
        private EventInstance increaseXPSoundInstance;
        private EventInstance levelUpSoundInstance;

        /// <summary>
        /// Starts at -1 so the first SetXP call is never skipped by its unchanged-value check.
        /// </summary>
        private int userXP = -1;
        private int userLevel;
        private int sumXP;

        /// <summary>
        /// Set by OnNextButton and polled by each timed wait; it is cleared after the trophy
        /// leaves, so the prize stage needs a fresh tap.
        /// </summary>
        private bool isNextButtonPressed;

        /// <summary>
        /// The setter also writes the text, so DOTween can count the shown sum down by tweening
        /// this property.
        /// </summary>
        private int SumXP {
            get { return sumXP; }
            set {
                sumXP = value;
                SumXPText.text = string.Format("+ {0} XP", value);
            }
        }

        public void Awake() {
            isMuted = new Settings.Settings().SoundEffectsMuted;
            wheelContainer = FindObjectOfType<WheelContainer>();
            LevelProgressParticles.gameObject.SetActive(false);
            LevelSignParticles.gameObject.SetActive(false);
            var canvas = RootCanvasUtil.GetRootCanvas().GetComponent<Canvas>();
            // The root canvas is switched to render through the main camera.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = UnityEngine.Camera.main;
        }

        public void OnEnable() {
            StartCoroutine(DoCeremony());
        }

        /// <summary>
        /// In the editor, changing Inspector values refreshes the static texts and the bar.
        /// </summary>
        public void OnValidate() {
            UpdateStaticGUI();
        }

        private IEnumerator DoCeremony() {
            UpdateStaticGUI();
            CarPrize.SetActive(false);
            
            // At max level no XP is counted: the XP texts are hidden and the level sign plays
            // looping stars instead.
            bool maxLevelReached = ExperiencePoints.HasReachedMaxLevel(InitialXP);

            MaxLevelReachedText.SetActive(maxLevelReached);
            PositionXPText.gameObject.SetActive(!maxLevelReached);
            BonusXPGroup.gameObject.SetActive(!maxLevelReached);
            SumXPText.gameObject.SetActive(!maxLevelReached);

            PlayFanfare();

            // From() animates from the given value to the current one, so the button fades in and
            // the trophy grows from 0.1 scale.
            NextButton.image.DOFade(0f, 0.2f).From();

            Trophy.DOScale(0.1f, 0.7f).From().SetEase(Ease.OutBack);

            // Gives the player one second to skip; the check below decides which path runs.
            yield return new WaitUntilWithTimeout(1f, () => isNextButtonPressed);

            if (isNextButtonPressed) {
                if (fanfareSoundInstance != null) {
                    fanfareSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
                }

                // CompleteAll ends the intro tweens. StartCoroutine runs the outro up to its first
                // yield, which creates its sequence, so the second CompleteAll finishes that
                // sequence too and its OnComplete hides the groups at once.
                DOTween.CompleteAll();
                StartCoroutine(AnimateOutTrophyAndScore());

                DOTween.CompleteAll();
            } else {

                if (maxLevelReached) {
                    RunLevelSignStarsAnimation(true);
                } else {
                    yield return AnimateUserXP();
                }

                // After the XP animation the results stay up until Next is pressed or the
                // four-second wait ends.
                yield return new WaitUntilWithTimeout(4f, () => isNextButtonPressed);

                LevelSignParticles.Stop();


                yield return AnimateOutTrophyAndScore();
            }

            // Cleared so a press made during the trophy stage doesn't also skip the prize wait.
            isNextButtonPressed = false;

            int currentLevel = ExperiencePoints.GetLevelForXP(InitialXP);
            // Only the level reached after all earned XP is rewarded; jumping two levels offers
            // just the higher level's prize.
            int attainedLevel = ExperiencePoints.GetLevelForXP(InitialXP + PositionXP + BonusXP);
            if (currentLevel != attainedLevel) {
                string prize = ExperienceRewards.ForLevel(attainedLevel);
                if (!Store.Instance.HasPurchasedAllContent() && !Store.Instance.HasPurchased(prize)) {
                    yield return AnimatePrize(prize);
                }
            }
            //Disable the next button right after the player Level Bar Animation and the CarPrizeText have finished.
            Debug.Log("Removing Next button.");
            // The coroutine waits for this fade to finish before deciding about the overlay.
            yield return NextButton.image.DOFade(0f, 0.2f).OnComplete(() => {
                NextButton.gameObject.SetActive(false);
            }).WaitForCompletion();

            // The overlay receives DidFinish as its callback; when no overlay is shown, DidFinish
            // runs here instead.
            if(!OutOfFuelViewController.MaybeShowOutOfFuelOverlay(gameObject, OutOfFuelOverlayPrefab, DidFinish, false)){
                DidFinish();
            }
        }

        public void OnNextButton() {
            isNextButtonPressed = true;
        }

        private void UpdateStaticGUI() {
            SetXP(InitialXP);

            // Trophies may hold fewer sprites than there are positions; without a sprite, the
            // previous one stays.
            if (PlayerPosition < Trophies.Length) {
                TrophyImage.sprite = Trophies[PlayerPosition];
            }
            string[] positions = { "Did Not Finish", "First Place", "Second Place", "Third Place", "Fourth Place" };
            PositionText.text = positions[PlayerPosition];
            PositionXPText.text = string.Format("{0} XP", PositionXP);
            BonusXPText.text = string.Format("{0} XP", BonusXP);
            // Set through the property so the sum text matches; AnimateUserXP later reads this
            // total before counting it to zero.
            SumXP = PositionXP + BonusXP;
        }

        private void PlayFanfare() {
            // Fanfares[0] belongs to first place, and no fanfare plays for position 0.
            if (!isMuted && PlayerPosition > 0) {
                try {
                    fanfareSoundInstance = RuntimeManager.CreateInstance(Fanfares[PlayerPosition - 1]);
                    fanfareSoundInstance.start().AssertIsOk("Couldn't create fanfare instance.");
                    // release() after start() lets FMOD free the event once it finishes, while the
                    // handle is kept for stopping it early.
                    fanfareSoundInstance.release();
                }
                catch (Exception e) {
                    Debug.LogError("Error creating/playing fanfare sound event: " + e);
                    Debug.LogException(e);
                }
            }
        }

        private IEnumerator AnimateUserXP() {
            if (!isMuted) {
                try {
                    increaseXPSoundInstance = RuntimeManager.CreateInstance(IncreaseXPSound);
                    increaseXPSoundInstance.start().AssertIsOk("Couldn't play increase XP sound.");
                    increaseXPSoundInstance.release();
                }
                catch (Exception e) {
                    Debug.LogError("Error creating/playing increase XP sound event: " + e);
                    Debug.LogException(e);
                }
            }

            // Must be read before the sequence below counts SumXP down; for example, InitialXP
            // 150, PositionXP 40 and BonusXP 10 give finalXP 200.
            int finalXP = InitialXP + SumXP;
            // The bar tween runs beside the sequence, not inside it, and drives SetXP from the
            // current userXP to finalXP over one second.
            DOTween.To(() => userXP, SetXP, finalXP, 1.0f);
            LevelProgressParticles.gameObject.SetActive(true);
            LevelProgressParticles.Play();
            Sequence sequence = DOTween.Sequence()
                .Append(DOTween.To(() => SumXP, xp => { SumXP = xp; }, 0, 1.0f))
                .AppendInterval(0.1f)
                .Append(DOTween.To(() => SumXPText.alpha, a => SumXPText.alpha = a, 0f, 0.2f));

            // On a level change, the stars and a pulse of the level sign (up to 1.6 scale, then
            // back to 1) are appended after the sum text fades.
            if (ExperiencePoints.GetLevelForXP(InitialXP) != ExperiencePoints.GetLevelForXP(finalXP)) {
                PlayLevelUpSound();
                    
                sequence.AppendCallback(() => RunLevelSignStarsAnimation(false))
                        .Append(LevelSign.DOScale(1.6f, 0.2f).SetEase(Ease.InOutSine))
                        .Append(LevelSign.DOScale(1f, 0.8f).SetEase(Ease.OutBack, 2.5f, 0.3f));
            }

            bool completed = false;
            sequence.OnComplete(() => {
                completed = true;
            });

            // Ends when the sequence completes or Next is pressed. A press jumps the sequence to
            // its end, hides both particle systems and fades out the XP and level-up sounds.
            yield return new WaitUntil(() => {
                if (isNextButtonPressed) {
                    Debug.Log("Aborting user xp animation.");

                    sequence.Complete();

                    LevelProgressParticles.gameObject.SetActive(false);
                    LevelSignParticles.gameObject.SetActive(false);

                    if(levelUpSoundInstance != null) {
                        levelUpSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    }
                    if(increaseXPSoundInstance != null) {
                        increaseXPSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    }

                    return true;
                }
                return completed;
            });
        }

        private void RunLevelSignStarsAnimation(bool forever) {
            LevelSignParticles.gameObject.SetActive(true);
            LevelSignParticles.loop = forever;
            LevelSignParticles.Play();
        }

        private void SetXP(int xp) {

            // Tween updates often repeat the same integer, so unchanged values return early.
            if(userXP == xp) {
                return;
            }

            userXP = xp;
            int level = ExperiencePoints.GetLevelForXP(xp);

            // userLevel starts at 0, so the first call always writes the level text.
            if (level != userLevel) {
                LevelText.text = level.ToString();
                userLevel = level;

            }

            float progress;

            if(userLevel == ExperiencePoints.MaxLevel) {
                progress = 1f;
            } else {
                int baseXP = ExperiencePoints.GetBaseXPForLevel(userLevel);
                int nextLevelXP = ExperiencePoints.GetBaseXPForLevel(userLevel + 1);
                // Fraction of the way through the current level; for example, base 100, next 200
                // and xp 150 give 0.5.
                progress = (userXP - baseXP) / (float)(nextLevelXP - baseXP);
            }

            Vector2 sizeDelta = LevelProgress.sizeDelta;
            // Maps progress 0–1 to a width offset from -776 to -51; 0.5 gives 725 * 0.5 - 776 =
            // -413.5.
            sizeDelta.x = 725 * progress - 776;
            LevelProgress.sizeDelta = sizeDelta;

        }

        private void PlayLevelUpSound() {
            if (!isMuted) {
                try {
                    levelUpSoundInstance = RuntimeManager.CreateInstance(LevelUpSound);
                    levelUpSoundInstance.start().AssertIsOk("Failed starting level up sound.");
                    levelUpSoundInstance.release();
                }
                catch (Exception e) {
                    Debug.LogError("Error creating/playing level up sound event: " + e);
                    Debug.LogException(e);
                }
            }
        }

        private IEnumerator AnimateOutTrophyAndScore() {
            Sequence sequence = DOTween.Sequence();
            // Join makes all six scale-outs run together over 0.167 s.
            sequence.Join(Trophy.DOScale(0f, 0.167f))
                .Join(PositionXPGroup.DOScale(0f, 0.167f))
                .Join(BonusXPGroup.DOScale(0f, 0.167f))
                .Join(MaxLevelReachedText.transform.DOScale(0f, 0.167f))
                .Join(LevelProgressGroup.DOScale(0f, 0.167f))
                .Join(LevelSignParticles.transform.DOScale(0f, 0.167f));
            // Only these groups are deactivated; the level sign particles stay active at zero
            // scale.
            sequence.OnComplete(() => {
                Trophy.gameObject.SetActive(false);
                PositionXPGroup.gameObject.SetActive(false);
                BonusXPGroup.gameObject.SetActive(false);
                MaxLevelReachedText.SetActive(false);
                LevelProgressGroup.gameObject.SetActive(false);
            });
            yield return sequence.WaitForCompletion();
        }

        private IEnumerator AnimatePrize(string productId) {
            // The prize is looked up as a car by product id first; a result with an empty Id is
            // taken as no car, and the id is then looked up as a wheel.
            CarDescription unlockedCar = CarDescriptionRepository.Instance.GetAll().Find(car => car.ProductId == productId);

            if (string.IsNullOrEmpty(unlockedCar.Id)) {
                WheelDescription unlockedWheel = WheelDescriptionRepository.Instance.GetWheelDescription(productId);
                CarPrizeText.text = unlockedWheel.Name;
                WheelPrizeImage.sprite = wheelContainer.GetWheelBySpriteName(unlockedWheel.RearWheelSprite);
            } else {
                // Car prizes hide the wheel image and show a 3D preview parented under CarPrize.
                WheelPrizeImage.gameObject.SetActive(false);
                CarPrizeText.text = unlockedCar.CarName;
                var carPreview = Instantiate(CarPreviewPrefab).GetComponentInChildren<CarPreview>();
                carPreview.ChooseCar(unlockedCar.Id, true);
                carPreview.transform.SetParent(CarPrize.transform, false);
            }

            if (!isMuted) {
                try {
                    RuntimeManager.PlayOneShot(NewCarAwardSound);
                }
                catch (Exception e) {
                    // A failed award sound is only logged, so the prize still shows.
                    Debug.LogError("Error playing NewCarAwardSound: " + e);
                }
            }

            CarPrize.SetActive(true);
            CarPrize.transform.DOScale(0f, 0.7f).From().SetEase(Ease.OutBack);

            // The prize stays up until Next is pressed or the six-second wait ends, then scales
            // out and is hidden.
            yield return new WaitUntilWithTimeout(6f, () => isNextButtonPressed);

            yield return CarPrize.transform.DOScale(0, 0.167f).OnComplete(() => CarPrize.SetActive(false)).WaitForCompletion();
        }

        private void DidFinish() {
            Debug.Log("Multiplayer Trophy finished.");
            // The null check covers the case where nothing has subscribed.
            if(OnFinished != null) {
                OnFinished();
            }
        }
    }
}
