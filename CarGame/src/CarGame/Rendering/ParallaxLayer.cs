/*
 * Holds the settings ParallaxController needs for one background layer: its parallax ratio, tile
 * size, resting offset and whether it repeats. Awake records the layer's starting world position
 * as its Offset and, when LayerSize is left at zero, measures it from a child renderer.
 */
using UnityEngine;

namespace CarGame.Rendering {
    public class ParallaxLayer : MonoBehaviour {
        public Vector2 ParallaxRatio;
        public Vector2 LayerSize;
        public Vector2 Offset;
        public bool SingleInstance;

        private void Awake() {
            // Only x and y of the world position are kept, as the Vector2 drops z.
            this.Offset = this.transform.position;
            if (this.LayerSize == Vector2.zero) {
                CalculateLayerSize();
            }
        }

        /// <summary>
        /// A SpriteRenderer in the children takes priority, using its world-space bounds. Otherwise
        /// the sprite's own bounds from a SpriteMeshRenderer are used. With neither, LayerSize
        /// stays zero.
        /// </summary>
        private void CalculateLayerSize() {
            var spriteRenderer = this.GetComponentInChildren<SpriteRenderer>();
            if (spriteRenderer != null) {
                this.LayerSize = new Vector2(spriteRenderer.bounds.size.x, spriteRenderer.bounds.size.y);
                return;
            }

            var spriteMeshRenderer = this.GetComponentInChildren<SpriteMeshRenderer>();
            if (spriteMeshRenderer != null) {
                var sprite = spriteMeshRenderer.SpriteMesh.Sprite;
                this.LayerSize = new Vector2(sprite.bounds.size.x, sprite.bounds.size.y);
            }
        }
    }
}
