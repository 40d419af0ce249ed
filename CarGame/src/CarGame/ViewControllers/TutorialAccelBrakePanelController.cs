/*
 * Animates the first tutorial panel, showing how the pedals drive the car. The car rolls back and
 * forth between two x positions, pressing accelerate below the lower bound and brake above the
 * upper one. Velocity changes by a constant acceleration per second, and the wheels spin from a
 * separate angular velocity.
 */
using UnityEngine;
using DG.Tweening;

namespace CarGame.ViewControllers
{
    public class TutorialAccelBrakePanelController : TutorialPanelController
    {
        private const string TutorialLabel = "Use the pedals to accelerate, brake and reverse";

        private const float CarAcceleration = 140f;
        private const float WheelAngleAcceleration = 14f;

        private float carVelocity;
        private float wheelAngleVelocity;
        private float elapsedTime;

        public void OnEnable()
        {
            // Resets velocities, car pose and pedal sprites each time the panel is shown, so every
            // visit starts from the same point at the left.
            TutorialText.text = TutorialLabel;

            carVelocity = 0;
            wheelAngleVelocity = 0;
            Car.transform.localPosition = new Vector3(210.44f, -416.72f, 0);
            Car.transform.localEulerAngles = Vector3.zero;
            SetPedalState(PedalState.PedalStateOff);
            Finger.gameObject.SetActive(false);

            TowTruckButton.gameObject.SetActive(false);
        }

        public void Update()
        {
            float deltaTime = Time.deltaTime;
            elapsedTime += deltaTime;
            // elapsedTime only accumulates, so the car stays still until a total of one second has
            // passed.
            if (elapsedTime < 1.0f)
                return; // Don't do anything in the beginning

            // Beyond x 864.28 the brake is held and velocity falls by 140 per second, so the car
            // slows and then reverses. Below 366.72 the accelerator is held. The car starts at x
            // 210.44, so the first phase is accelerating.
            if (Car.transform.localPosition.x > 864.28f)
            {
                SetPedalState(PedalState.PedalStateLeft);
                carVelocity -= CarAcceleration * deltaTime;
                wheelAngleVelocity -= WheelAngleAcceleration * deltaTime;
            }
            else if (Car.transform.localPosition.x < 366.72f)
            {
                SetPedalState(PedalState.PedalStateRight);
                carVelocity += CarAcceleration * deltaTime;
                wheelAngleVelocity += WheelAngleAcceleration * deltaTime;
            }
            else
                SetPedalState(PedalState.PedalStateOff);

            Car.transform.position += new Vector3(carVelocity * deltaTime * SpeedScaleConstant, 0, 0);
            // wheelAngleVelocity is treated as radians per second and converted to degrees.
            // Subtracting makes positive velocity spin the wheel clockwise, and the front wheel
            // simply copies the rear wheel's angle.
            RearWheel.localEulerAngles -= new Vector3(0, 0, 1 * (180 / Mathf.PI) * wheelAngleVelocity * deltaTime);
            FrontWheel.localEulerAngles = RearWheel.localEulerAngles;
        }
    }
}
