/*
 * Blinks a sprite by ramping its alpha linearly from 0 to 1 and back. Each ramp takes HalfPeriod
 * seconds, and PhaseOffset shifts the cycle in time.
 */
using UnityEngine;

namespace CarGame.Rendering {
    public class SpriteStrober : MonoBehaviour {
        public float HalfPeriod;
        public float PhaseOffset;

        private SpriteRenderer spriteRenderer;
        private Color color;

        public void Start() {
            this.spriteRenderer = this.GetComponent<SpriteRenderer>();
            this.color = this.spriteRenderer.color;
        }

        public void Update() {
            // Example: HalfPeriod 0.5 at time 0.75 gives PingPong(0.75, 0.5) = 0.25, so alpha is
            // 0.5.
            var rampTime = Mathf.PingPong(Time.time + this.PhaseOffset, this.HalfPeriod);
            this.color.a = rampTime / this.HalfPeriod;
            this.spriteRenderer.color = this.color;
        }
    }
}
