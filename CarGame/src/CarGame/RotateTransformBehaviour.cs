/*
 * Spins the transform about z at AngularVelocity degrees per second, optionally from a random
 * starting angle. When SteppingDegrees is positive, the shown angle snaps down to whole steps.
 */
using UnityEngine;

namespace CarGame
{
    public class RotateTransformBehaviour : MonoBehaviour
    {
        public float AngularVelocity;
        public float SteppingDegrees;
        public bool RandomizeInitialAngle;

        /// <summary>
        /// The smooth angle is kept apart from the shown one, so snapping does not lose progress
        /// between frames.
        /// </summary>
        private float currentAngle;

        private void Start()
        {
            if (this.RandomizeInitialAngle)
            {
                this.transform.localEulerAngles += new Vector3(0, 0, Random.value * 360);
            }

            this.currentAngle = this.transform.localEulerAngles.z;
        }

        private void Update()
        {
            this.currentAngle += this.AngularVelocity * Time.deltaTime;
            var newAngle = this.currentAngle;
            if (this.SteppingDegrees > 0)
            {
                // The angle is floored to a multiple of the step. With steps of 45, an angle of
                // 100 shows as 90 until it reaches 135.
                newAngle = Mathf.Floor(newAngle / this.SteppingDegrees) * this.SteppingDegrees;
            }
            this.transform.localEulerAngles = new Vector3(0, 0, newAngle);
        }
    }
}
