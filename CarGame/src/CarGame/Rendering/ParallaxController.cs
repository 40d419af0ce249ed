/*
 * Keeps a set of parallax background layers in view of an orthographic camera. Each LateUpdate the
 * controller follows the camera's x and y and scales itself with the camera's zoom. It then places
 * every child ParallaxLayer at its offset minus the camera position times that layer's ratio.
 * Start fixes the reference zoom and view offsets and makes a second copy of each repeating layer.
 * Those pairs wrap horizontally so the background tiles without gaps.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CarGame.Rendering {
    public class ParallaxController : MonoBehaviour {
        public UnityEngine.Camera TrackingCamera;
        public float VerticalOffset;
        /// <summary>
        /// Zero at Start means the camera's current orthographicSize is used as the reference size.
        /// </summary>
        public float IntendedOrthographicSize;

        private float layerCameraScale;
        private float verticalLayerCameraOffset;
        private float horizontalLayerCameraOffset;
        private ParallaxLayer[] layers;

        public void Start() {
            if (this.TrackingCamera == null) {
                this.TrackingCamera = UnityEngine.Camera.main;
            }

            if (this.IntendedOrthographicSize == 0 && this.TrackingCamera != null) {
                this.IntendedOrthographicSize = this.TrackingCamera.orthographicSize;
            }

            // Fixed at Start. A camera zoomed at startup therefore scales the layer camera
            // position by intended size over starting size.
            this.layerCameraScale = this.IntendedOrthographicSize / this.TrackingCamera.orthographicSize;
            // The vertical offset is half the view height at the reference zoom plus
            // VerticalOffset.
            this.verticalLayerCameraOffset = this.IntendedOrthographicSize + this.VerticalOffset;
            // Half the view width at the reference zoom. For example, size 5 and aspect 1.6 give
            // 8.
            this.horizontalLayerCameraOffset = this.IntendedOrthographicSize * this.TrackingCamera.aspect;

            this.CreateLayerClones();
        }

        /// <summary>
        /// LateUpdate runs after all Update calls, so the camera has already moved for this frame.
        /// </summary>
        public void LateUpdate() {
            if (this.TrackingCamera == null) {
                return;
            }

            var cameraScale = this.TrackingCamera.orthographicSize / this.IntendedOrthographicSize;
            var cameraPosition = this.TrackingCamera.transform.position;
            this.transform.position = new Vector3(cameraPosition.x, cameraPosition.y, this.transform.position.z);
            // Scaling by current size over intended size keeps layers filling the view when the
            // camera zooms. Size 10 against intended 5 doubles the scale.
            this.transform.localScale = new Vector3(cameraScale, cameraScale, 1);

            // Example: scale 1, offsets 8 and 5, and a camera at (20, 5) give an adjusted position
            // of (12, 0).
            var adjustedCameraPosition = new Vector3(
                cameraPosition.x * this.layerCameraScale - this.horizontalLayerCameraOffset,
                cameraPosition.y * this.layerCameraScale - this.verticalLayerCameraOffset,
                cameraPosition.z);

            for (int i = 0, count = this.layers.Length; i < count; ++i) {
                PositionParallaxLayer(this.layers[i], adjustedCameraPosition);
            }
        }

        private void CreateLayerClones() {
            // Prototypes are collected before cloning, so the clones created below are not cloned
            // again.
            var layers = new List<ParallaxLayer>(this.GetComponentsInChildren<ParallaxLayer>());
            var clonedLayers = new List<ParallaxLayer>();
            foreach (var layerPrototype in layers) {
                if (layerPrototype.SingleInstance) {
                    continue;
                }

                var layerInstance = GameObject.Instantiate(layerPrototype.gameObject);
                var clonedLayer = layerInstance.GetComponent<ParallaxLayer>();
                // With worldPositionStays false, the clone keeps its local values under this
                // controller.
                clonedLayer.transform.SetParent(this.transform, false);
                // Each clone is shifted one layer width right of its own Offset, so the two copies
                // sit side by side.
                clonedLayer.Offset += new Vector2(clonedLayer.LayerSize.x, 0);
                clonedLayers.Add(clonedLayer);
            }

            layers.AddRange(clonedLayers);
            this.layers = layers.ToArray();
        }

        /// <summary>
        /// Higher ParallaxRatio values move a layer faster against the camera. A ratio of 0 keeps
        /// it fixed at its Offset.
        /// </summary>
        private void PositionParallaxLayer(ParallaxLayer layer, Vector3 adjustedCameraPosition) {
            var newLayerPosition = new Vector3(
                layer.Offset.x - adjustedCameraPosition.x * layer.ParallaxRatio.x,
                layer.Offset.y - adjustedCameraPosition.y * layer.ParallaxRatio.y,
                layer.transform.localPosition.z);

            if (!layer.SingleInstance) {
                var offset = -layer.LayerSize.x;
                // Wraps x into [-w, w) over a 2w cycle. With w = 10, x = 13 becomes Repeat(23, 20)
                // - 10 = -7, and its clone at 23 becomes 3, still 10 apart.
                newLayerPosition.x = Mathf.Repeat(newLayerPosition.x - offset, layer.LayerSize.x * 2) + offset;
            }

            layer.transform.localPosition = newLayerPosition;
        }
    }
}
