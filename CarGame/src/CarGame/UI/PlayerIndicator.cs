using UnityEngine;

namespace CarGame.UI
{
    /// <summary>
    /// A marker on the root canvas that follows a car on screen. Its anchors are set to the car's
    /// place in the main camera's view each frame, so the marker keeps its own offset from that
    /// point; a car outside the view is marked at the nearest screen edge.
    /// </summary>
    public class PlayerIndicator : MonoBehaviour
    {
        public GameObject CarBody;

        public void LateUpdate()
        {
            var rectTransform = (RectTransform)transform;
            var viewportPosition = ViewportPositionOf(CarBody.transform.position);
            rectTransform.anchorMin = viewportPosition;
            rectTransform.anchorMax = viewportPosition;
        }

        /// <summary>
        /// The race camera is orthographic: it sees orthographicSize units above and below its
        /// centre, and that times the aspect ratio to each side.
        /// </summary>
        private static Vector2 ViewportPositionOf(Vector3 worldPosition)
        {
            var camera = UnityEngine.Camera.main;
            var offset = worldPosition - camera.transform.position;
            var halfHeight = camera.orthographicSize;
            var halfWidth = halfHeight * camera.aspect;
            return new Vector2(
                Mathf.Clamp01(0.5f + offset.x / (2 * halfWidth)),
                Mathf.Clamp01(0.5f + offset.y / (2 * halfHeight)));
        }
    }
}
