/*
 * Animates the tilt tutorial panel. The car's rotation swings between about -30 and +30 degrees,
 * and the pedal that would counter the tilt lights up while the car is past either limit. The
 * angular velocity changes by a constant amount per second while a pedal is held.
 */
using UnityEngine;
using DG.Tweening;

namespace CarGame.ViewControllers
{
    public class TutorialRotatePanelController : TutorialPanelController
    {
        private const string TutorialLabel = "Use the pedals to tilt the car during jumps";
        private const float CarAngleAcceleration = 3f;

        private float carAngleVelocity;

        public void OnEnable()
        {
            TutorialText.text = TutorialLabel;
            // The car starts at -30 degrees with 1.3 rad/s of clockwise spin. It crosses the -30
            // limit at once, so the accelerator lights up first.
            carAngleVelocity = 1.3f;
            Car.transform.localPosition = new Vector3(615f, -277, 0);
            Car.transform.localEulerAngles = new Vector3(0, 0, -30);
            SetPedalState(PedalState.PedalStateOff);
            Finger.gameObject.SetActive(false);

            TowTruckButton.gameObject.SetActive(false);
        }

        public void Update()
        {
            float deltaTime = Time.deltaTime;
            // DeltaAngle maps the stored 0–360 euler angle into -180..180, so 330 reads as -30.
            // Past -30 the velocity drops 3 per second; from 1.3 it reverses after about 0.43
            // seconds and the car swings back.
            if (Mathf.DeltaAngle(0, Car.transform.localEulerAngles.z) < -30)
            {
                SetPedalState(PedalState.PedalStateRight);
                carAngleVelocity -= CarAngleAcceleration * deltaTime;
            }
            else if (Mathf.DeltaAngle(0, Car.transform.localEulerAngles.z) > 30)
            {
                SetPedalState(PedalState.PedalStateLeft);
                carAngleVelocity += CarAngleAcceleration * deltaTime;
            }
            else
                SetPedalState(PedalState.PedalStateOff);
            // The velocity is treated as radians per second and converted to degrees. Subtracting
            // makes positive velocity rotate the car clockwise.
            Car.transform.localEulerAngles -= new Vector3(0, 0, 1 * (180 / Mathf.PI) * carAngleVelocity * deltaTime);
        }
    }
}
