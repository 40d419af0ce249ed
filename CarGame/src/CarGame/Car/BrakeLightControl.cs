/*
 * Each frame, mirrors the parent CarControl's IsBraking onto this object's SpriteFader, fading the
 * brake light in while braking and out otherwise.
 */
using CarGame.Rendering;
using UnityEngine;

namespace CarGame.Car
{
    [RequireComponent(typeof(SpriteFader))]
    public class BrakeLightControl : MonoBehaviour
    {
        private CarControl car;
        private SpriteFader brakeLight;

        private bool brakeLightIsActivated;

        public void Start()
        {
            car = GetComponentInParent<CarControl>();

            brakeLight = GetComponent<SpriteFader>();
            brakeLight.CurrentFadeDirection = FadeDirection.Out;

            // The flag is read back from the fader, so the first Update compares against the
            // light's real state.
            brakeLightIsActivated = brakeLight.CurrentFadeDirection == FadeDirection.In;
        }

        public void Update()
        {
            var braking = car.IsBraking;

            // The fade direction is only written when braking changes, not every frame.
            if (brakeLightIsActivated != braking)
            {
                brakeLightIsActivated = braking;

                brakeLight.CurrentFadeDirection = brakeLightIsActivated ? FadeDirection.In : FadeDirection.Out;
            }
        }
    }
}
