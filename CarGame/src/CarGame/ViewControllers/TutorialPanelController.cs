/*
 * Base class for the animated tutorial panels. It holds the shared scene references and scale
 * constants, and it switches the pedal sprites and the pointing finger. Subclasses move the car
 * themselves and call SetPedalState to show which pedal is being pressed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    public abstract class TutorialPanelController : MonoBehaviour
    {
        protected const int ViewportWidth = 1231;
        protected const float ScaleConstant = 2.292f;
        protected const float SpeedScaleConstant = 1.745f;

        /// <summary>
        /// Left is the brake pedal, right is the accelerator, and Off means neither is pressed and
        /// the finger is hidden.
        /// </summary>
        protected enum PedalState
        {
            PedalStateOff,
            PedalStateLeft,
            PedalStateRight
        };

        public Text TutorialText;
        public Image LeftPedal, RightPedal;
        public RectTransform Finger;
        public GameObject Car;
        public GameObject TowTruckButton;
        public Transform RearWheel, FrontWheel;
        public Sprite BrakeSprite, BrakePressedSprite, AccelerateSprite, AcceleratePressedSprite;

        /// <summary>
        /// Defaults to PedalStateOff, so a first SetPedalState(Off) returns early without touching
        /// the sprites or the finger. That is why the subclasses hide Finger themselves in
        /// OnEnable.
        /// </summary>
        private PedalState pedalState;

        public void Start()
        {
        }

        protected void SetPedalState(PedalState newPedalState)
        {
            // Sprites and finger are updated only when the state changes, so subclasses can call
            // this every frame.
            if (pedalState == newPedalState)
                return;
            pedalState = newPedalState;

            LeftPedal.sprite = pedalState == PedalState.PedalStateLeft ? BrakePressedSprite : BrakeSprite;
            RightPedal.sprite = pedalState == PedalState.PedalStateRight ? AcceleratePressedSprite : AccelerateSprite;

            Finger.gameObject.SetActive(pedalState != PedalState.PedalStateOff);
            if (pedalState == PedalState.PedalStateLeft)
            {
                // The finger points at the left pedal tilted -45 degrees. For the right pedal it
                // is mirrored with a 180-degree Y rotation and moved to x 1242.
                Finger.transform.localEulerAngles = new Vector3(0, 0, -45);
                Finger.anchoredPosition3D = new Vector3(-11, 32, 0);
            }
            else if (pedalState == PedalState.PedalStateRight)
            {
                Finger.transform.localEulerAngles = new Vector3(0, 180, -45);
                Finger.anchoredPosition3D = new Vector3(1242, 32, 0);
            }
        }
    }
}
