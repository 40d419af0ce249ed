/*
 * Fades a sprite's alpha in or out at a constant rate over FadeDuration seconds, starting from
 * full or zero alpha according to the chosen direction.
 */
using UnityEngine;

namespace CarGame.Rendering {
    public class SpriteFader : MonoBehaviour {
        public FadeDirection CurrentFadeDirection;
        public float FadeDuration;

        private SpriteRenderer spriteRenderer;
        private Color color;

        private void Start() {
            this.spriteRenderer = this.GetComponent<SpriteRenderer>();
            this.color = this.spriteRenderer.color;
            // The starting alpha is the direction's enum value cast to float.
            this.color.a = (float)this.CurrentFadeDirection;
            this.spriteRenderer.color = this.color;
        }

        private void Update() {
            // Alpha changes by 1/FadeDuration per second. With a duration of 2 at 60 frames per
            // second, that is 1/120 per frame.
            var fadeAmount = Time.deltaTime / this.FadeDuration;
            var direction = this.CurrentFadeDirection == FadeDirection.In ? 1f : -1f;
            // Alpha is clamped at 0 or 1, so it stays there until CurrentFadeDirection changes.
            this.color.a = Mathf.Clamp(this.color.a + direction * fadeAmount, 0, 1);
            this.spriteRenderer.color = this.color;
        }
    }
}
