/*
 * Plays a looping demonstration of the tow-truck rescue. It runs as a state machine timed by one
 * elapsedTime counter, which is reset only when the sliding state starts. The car slides in upside
 * down and stops; the finger taps the tow-truck button between 2.7 and 3.5 seconds; the car fades
 * out, is set upright and fades back in; from 5 seconds it drives right. At 9 seconds the sequence
 * restarts.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    public class TutorialRescuePanelController : TutorialPanelController
    {
        private const string TutorialLabel = "Use the tow truck if you get stuck";

        private const float CarSlidingDeceleration = 180f;
        private const float CarAcceleration = 140f;
        private const float WheelAngleAcceleration = 14f;

        private enum TutorialState
        {
            TutorialStateSliding,
            TutorialStateRescue,
            TutorialStateReset,
            TutorialStateDriving
        };

        private float carVelocity;
        private float wheelAngleVelocity;
        private float elapsedTime;

        private TutorialState tutorialState;

        public void OnEnable()
        {
            TutorialText.text = TutorialLabel;
            carVelocity = 0;
            wheelAngleVelocity = 0;
            Finger.gameObject.SetActive(false);
            TowTruckButton.gameObject.SetActive(true);

            // Sets the car position and starting velocities and resets the timer.
            SwitchToSlidingState();
        }

        public void Update()
        {
            float deltaTime = Time.deltaTime;
            elapsedTime += deltaTime;
            // Each frame goes to exactly one state handler. The handlers compare elapsedTime
            // against absolute times measured from the last switch into sliding.
            switch (tutorialState)
            {
                case TutorialState.TutorialStateSliding:
                    UpdateSliding(deltaTime);
                    break;
                case TutorialState.TutorialStateRescue:
                    UpdateRescue(deltaTime);
                    break;
                case TutorialState.TutorialStateReset:
                    UpdateReset();
                    break;
                case TutorialState.TutorialStateDriving:
                    UpdateDriving(deltaTime);
                    break;
            }
        }

        private void UpdateSliding(float delta)
        {
            // The car holds still for the first 0.5 seconds, then loses 180 per second. Starting
            // at 300, it stops about 1.67 seconds later, near 2.17 seconds. A frame that
            // overshoots below zero is clamped to 0 on the next frame.
            if (elapsedTime > 0.5f)
            {
                if (carVelocity > 0)
                    carVelocity -= CarSlidingDeceleration * delta;
                else
                    carVelocity = 0;

                // 163 degrees shows the car nearly upside down for the whole slide.
                Car.transform.localEulerAngles = new Vector3(0, 0, 163);
                Car.transform.localPosition += new Vector3(carVelocity * delta * ScaleConstant, 0, 0);
                RearWheel.localEulerAngles -= new Vector3(0, 0, 1 * (180 / Mathf.PI) * wheelAngleVelocity * delta);
                FrontWheel.localEulerAngles = RearWheel.localEulerAngles;
            }
            if (elapsedTime > 2.7f)
                SwitchToRescueState();
        }

        private void UpdateRescue(float delta)
        {
            // The finger moves left at 80 × 2.292 ≈ 183 units per second for the first 0.4 seconds
            // of the rescue and back the same way for the next 0.4. It ends about where it
            // started.
            if (elapsedTime < 3.1f)
                Finger.transform.localPosition -= new Vector3(80 * delta * ScaleConstant, 0, 0);
            else if (elapsedTime < 3.5f)
                Finger.transform.localPosition += new Vector3(80 * delta * ScaleConstant, 0, 0);
            else
                SwitchToResetState();
        }

        private void UpdateReset()
        {
            if (elapsedTime > 5.0f)
                SwitchToDrivingState();
        }

        private void UpdateDriving(float delta)
        {
            // After 9 seconds the loop restarts from sliding, which also resets the timer.
            if (elapsedTime > 9.0f)
            {
                SwitchToSlidingState();
                return;
            }

            // Accelerates until x reaches 687.6, then releases the pedal. Nothing decelerates the
            // car, so it keeps its speed for the rest of the state.
            if (Car.transform.localPosition.x < 687.6f)
            {
                SetPedalState(PedalState.PedalStateRight);
                carVelocity += CarAcceleration * delta;
                wheelAngleVelocity += WheelAngleAcceleration * delta;
            }
            else
                SetPedalState(PedalState.PedalStateOff);

            Car.transform.localPosition += new Vector3(carVelocity * delta * ScaleConstant, 0, 0);
            // Rotate applies the same per-frame degree step as the other panels.
            // wheelAngleVelocity is left at 3 by the slide, so it keeps climbing from there.
            RearWheel.Rotate(-new Vector3(0, 0, 1 * (180 / Mathf.PI) * wheelAngleVelocity * delta));
            FrontWheel.localEulerAngles = RearWheel.localEulerAngles;
        }

        private void SwitchToSlidingState()
        {
            tutorialState = TutorialState.TutorialStateSliding;
            SetPedalState(PedalState.PedalStateOff);
            elapsedTime = 0;

            Car.transform.localPosition = new Vector3(-137.52f, -450.00f, 0);
            // Velocity 300 and wheel spin 3 give the car its initial slide into view from x
            // -137.52.
            carVelocity = 300;
            wheelAngleVelocity = 3;
        }

        private void SwitchToRescueState()
        {
            tutorialState = TutorialState.TutorialStateRescue;
            Finger.gameObject.SetActive(true);
            Finger.transform.localEulerAngles = new Vector3(0, 180, -90);
            // Places the finger, turned -90 degrees and mirrored, over the tow-truck button.
            Finger.anchoredPosition3D = new Vector3(1345, 780, 0);
        }

        private void SwitchToResetState()
        {
            tutorialState = TutorialState.TutorialStateReset;
            Finger.gameObject.SetActive(false);

            // Includes inactive child images so every part of the car fades together.
            var images = Car.GetComponentsInChildren<Image>(true);
            var sequence = DOTween.Sequence();
            foreach (var image in images)
            {
                // Every image fades out over 0–0.3 seconds and back in over 0.4–0.7 seconds. The
                // callback at 0.35 seconds moves the car while it is invisible.
                sequence.Insert(0, image.DOFade(0, 0.3f));
                sequence.Insert(0.4f, image.DOFade(1, 0.3f));
            }
            sequence.InsertCallback(0.35f, () =>
            {
                // Lifts the car by 29.796 and sets it upright, so it reappears as if the tow truck
                // had reset it.
                Car.transform.localPosition += new Vector3(0, 29.796f, 0);
                Car.transform.localEulerAngles = Vector3.zero;
            });
        }

        private void SwitchToDrivingState()
        {
            tutorialState = TutorialState.TutorialStateDriving;
            // Shows the accelerator pressed as soon as driving begins; UpdateDriving keeps it
            // pressed until the car reaches its stop point.
            SetPedalState(PedalState.PedalStateRight);
        }
    }
}
