/*
 * Sets the app-wide target frame rate from this component's value when it wakes.
 */
using UnityEngine;

namespace CarGame.Rendering {
    public class SetTargetFrameRate : MonoBehaviour {
        public int TargetFrameRate;

        private void Awake() {
            Application.targetFrameRate = TargetFrameRate;
        }
    }
}
