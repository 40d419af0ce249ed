/*
 * Each LateUpdate, builds a rectangle around the target car's rigidbody that reaches ahead in the
 * direction of travel, grows with speed and extends down to the ground found by three raycasts.
 * From that rectangle it derives a zoom that keeps a minimum visible width and height, plus a
 * target camera position. Position and zoom are eased toward these targets, or jump to them when a
 * reset is pending (on Start, on a car reset event or on request). Events from the target's
 * CarControl, subscribed when TargetBody changes, trigger resets, shaking on ground hits and a
 * fixed zoom after the finish line. ApplyCameraPositionAndZoom turns the result into the transform
 * position and orthographic size, and the Microphone object is reparented to the car or to the
 * camera.
 */
using CarGame.Car;
using UnityEngine;

namespace CarGame.Camera
{
    /// <summary>
    /// Camera controller, which makes sure that the configured focused body and a minimum of what is in front
    /// is always visible by adjusting the zoom.
    ///
    /// The camera position is shaken when the car body hits the ground.
    /// </summary>    
    [RequireComponent(typeof(UnityEngine.Camera))]
    public class CameraController : MonoBehaviour
    {
        /// <summary>
        /// Divides the orthographic size along with zoom, so a larger value shows less of the
        /// world.
        /// </summary>
        public float BaseZoom = 1f;
        /// <summary>
        /// Overwritten in Start with half the minimum visible height, so any inspector value is
        /// replaced.
        /// </summary>
        public float ZoomToOrthographicSizeFactor;

        /// <summary>
        /// Added to the computed target position, except while
        /// KeepLookingAtTargetBodyFinishPosition holds it at the finish point.
        /// </summary>
        public Vector2 Translation;

        /// <summary>
        /// Fraction of the remaining distance covered per 1/60 s; it is scaled by deltaTime*60, so
        /// at 60 fps each frame closes 5% of the gap.
        /// </summary>
        public float DefaultPositionSmoothing = 0.05f;

        /// <summary>
        /// While true, the target position is targetBodyFinishPosition, which only the finish-line
        /// event sets.
        /// </summary>
        public bool KeepLookingAtTargetBodyFinishPosition;

        public GameObject Microphone;

        /// <summary>
        /// At 1 the view spans exactly the minimum visible width; values below 1 show more of the
        /// world.
        /// </summary>
        private float zoom;
        private Vector2 cameraPosition;

        private GameObject targetBody;
        private CarControl carControl;
        private Rigidbody2D targetRigidbody;
        private UnityEngine.Camera currentCamera;
        private int groundLayerMask;

        private float minimumVisibleHeight;

        private Vector2 currentTargetCameraPosition;
        private float currentGroundDistance;

        /// <summary>
        /// When set, the next UpdateCamera snaps position and zoom instead of easing; it is cleared
        /// at the end of every update.
        /// </summary>
        private bool resetCameraPositionOnNextUpdate;

        private const float PointsPerMeter = 28;

        private const float IPhone5Width = 568.0f;
        private const float MinimumVisibleWidth = IPhone5Width / PointsPerMeter; // 568 points -> 20.2857 meters @ 28 points per meter

        private const float MinimumZoom = 0.55f;
        private const float CameraZ = -100.0f;

        private const float ZoomSmoothing = 0.025f;
        /// <summary>
        /// Each m/s of speed adds 0.6 m to the width that must stay visible.
        /// </summary>
        private const float VisibleWidthVelocityRatio = 0.6f;
        private const float AheadOfCarVisibleWidthRatioForRightMovement = 0.77f; // the camera is aligned in X so that the part in front of the car is visible
        private const float AheadOfCarVisibleWidthRatioForLeftMovement = 0.5f; // the camera is aligned in X so that the part in front of the car is visible
        private const float HorizontalVelocityOffsetRatio = 0.4f;
        private const float VerticalVelocityOffsetRatio = 0.6f;
        private const float FinishLineZoom = .5f;

        /// <summary>
        /// 70 rad/s is roughly 11 shakes per second.
        /// </summary>
        private const float CameraShakeFrequencyInRadPerSec = 70.0f;
        /// <summary>
        /// Shaking stops once the decaying amplitude falls to this value.
        /// </summary>
        private const float CameraShakeAmplitudeThreshold = 0.05f;
        private const float MaxCameraShakeAmplitude = 2f;

        private const string GroundLayerName = "ground";

        /// <summary>
        /// Once set by the finish event, it holds the zoom at FinishLineZoom.
        /// </summary>
        private bool hasTargetBodyPassedFinishLine;
        /// <summary>
        /// The camera target at the moment of finishing, moved 7 m to the left.
        /// </summary>
        private Vector2 targetBodyFinishPosition;
        private float shakeAmplitude;

        private bool microphoneAtTargetBody;

        public GameObject TargetBody
        {
            get { return targetBody; }
            set
            {
                // Skipping an unchanged value avoids subscribing twice to the same CarControl.
                if (targetBody != value)
                {
                    CleanUpTargetBodyReference();

                    targetBody = value;

                    InitTargetBody();
                    UpdateSoundPosition();
                }
            }
        }

        public bool MicrophoneAtTargetBody
        {
            get { return microphoneAtTargetBody; }
            set
            {
                // Reparents the microphone on every assignment, even when the value is unchanged.
                microphoneAtTargetBody = value;
                UpdateSoundPosition();
            }
        }

        public void Awake()
        {
            // Fetched in Awake because Start's device calculations read the camera's aspect.
            currentCamera = GetComponent<UnityEngine.Camera>();
        }

        public void Start()
        {
            // The Player tag lookup only happens when nothing assigned a target before Start.
            if (targetBody == null)
            {
                TargetBody = GameObject.FindGameObjectWithTag("Player");
            }

            // NameToLayer returns -1 for an unknown name, and in C# 1 << -1 becomes 1 << 31, so
            // the rays would then test layer 31.
            var groundLayer = LayerMask.NameToLayer(GroundLayerName);
            groundLayerMask = 1 << groundLayer;

            resetCameraPositionOnNextUpdate = true;
            zoom = 1f;

            // The height must come first, because the zoom factor is half of it; at a 16:9 aspect
            // it is 20.29 / 1.778 ≈ 11.41 m, giving a factor of about 5.71.
            minimumVisibleHeight = CalculateMinimumVisibleHeightForDevice();
            ZoomToOrthographicSizeFactor = CalculateCameraZoomToOrthographicSizeFactorForCurrentDevice();

            MicrophoneAtTargetBody = true;

            UpdateSoundPosition();
            // With zoom 1 and BaseZoom 1 the orthographic size equals the factor, so exactly the
            // minimum height is shown until the first LateUpdate.
            ApplyCameraPositionAndZoom();
        }

        public void OnDestroy()
        {
            CleanUpTargetBodyReference();
        }

        public void LateUpdate()
        {
            // A non-null target is expected to carry a Rigidbody2D, since its position and
            // velocity drive the update.
            if (targetBody != null)
            {
                UpdateCamera(targetRigidbody.position, targetRigidbody.velocity,
                    Time.deltaTime);
                ApplyCameraPositionAndZoom();
            }
        }

        public Vector3 AdjustZForSound(Vector3 position)
        {
            // Keeps x and y and sets z to 10 units beyond the microphone's z.
            position.z = Microphone.transform.position.z + 10;
            return position;
        }

        public void ResetCameraPositionOnNextUpdate()
        {
            resetCameraPositionOnNextUpdate = true;
        }

        private void InitTargetBody()
        {
            if (targetBody != null)
            {
                // Events are only subscribed when the body has a CarControl; the rigidbody is
                // looked up either way.
                carControl = targetBody.GetComponent<CarControl>();
                if (carControl != null)
                {
                    carControl.OnCarReset += OnCarReset;
                    carControl.OnCarBodyAndGroundCollision += OnCarBodyAndGroundCollision;
                    carControl.OnCarPassedFinishLine += OnCarPassedFinishLine;
                }

                targetRigidbody = targetBody.GetComponent<Rigidbody2D>();
            }
        }

        private void CleanUpTargetBodyReference()
        {
            // Unsubscribes the handlers InitTargetBody added, so a replaced or destroyed car no
            // longer drives this camera.
            if (carControl != null)
            {
                carControl.OnCarReset -= OnCarReset;
                carControl.OnCarBodyAndGroundCollision -= OnCarBodyAndGroundCollision;
                carControl.OnCarPassedFinishLine -= OnCarPassedFinishLine;
            }
        }

        private void UpdateSoundPosition()
        {
            // Without a target, the microphone falls back to the camera itself.
            if (microphoneAtTargetBody && targetBody != null)
            {
                MoveMicrophoneTo(targetBody);
            }
            else
            {
                MoveMicrophoneTo(gameObject);
            }
        }

        private void MoveMicrophoneTo(GameObject parentGameObject)
        {
            // Zeroing the local position and then reparenting with worldPositionStays false leaves
            // the microphone exactly at the new parent's origin.
            Microphone.transform.localPosition = Vector3.zero;
            Microphone.transform.SetParent(parentGameObject.transform, false);
        }

        private void OnCarReset()
        {
            resetCameraPositionOnNextUpdate = true;
        }

        private void OnCarPassedFinishLine()
        {
            hasTargetBodyPassedFinishLine = true;
            targetBodyFinishPosition = currentTargetCameraPosition - new Vector2(7, 0);
        }

        private void OnCarBodyAndGroundCollision(float velocity)
        {
            StartShaking(velocity);
        }

        /// <summary>
        /// Interpolates by ratio: value * (target / value)^t. From 1 toward 0.5 with t = 0.025 this
        /// gives 0.5^0.025 ≈ 0.983, so zooming in and out move by equal factors; value must be
        /// nonzero.
        /// </summary>
        private float LogLerp(float value, float targetValue, float t)
        {
            return value * Mathf.Pow(targetValue / value, t);
        }

        private void UpdateCamera(Vector2 position, Vector2 linearVelocity, float timeForOneFrame)
        {
            // calculated the visible region (bounds) of the game world by laying a rectangle around the car body and a ray from
            // the car body to the ground
            var aheadOfCarVisibleWidthRatio = linearVelocity.x < -1.5f ? AheadOfCarVisibleWidthRatioForLeftMovement : AheadOfCarVisibleWidthRatioForRightMovement;
            var minimumVisibleWidth = CalculateMinimumVisibleWidth(linearVelocity); // minimum visible width is changing with velocity
            // Both corners shift by 0.4 m per m/s, so the whole box slides ahead of a moving car.
            var horizontalOffset = HorizontalVelocityOffsetRatio * linearVelocity.x;
            var verticalOffset = VerticalVelocityOffsetRatio * linearVelocity.y;
            var visibleRegionLeftBottomCorner = new Vector2(position.x - minimumVisibleWidth * (1 - aheadOfCarVisibleWidthRatio) + horizontalOffset, position.y - 2);
            var visibleRegionRightTopCornerMinimum = new Vector2(position.x + minimumVisibleWidth * aheadOfCarVisibleWidthRatio + horizontalOffset, position.y + 3);

            // Rising speed lifts the top edge, while falling speed lowers the ground ray end
            // below.
            if (verticalOffset > 0)
            {
                visibleRegionRightTopCornerMinimum.y += verticalOffset;
            }

            currentGroundDistance = CalculateGroundDistance(position);

            // The bottom edge sits 3 m under the averaged ground, so at rest the box height is 6 m
            // plus the ground distance.
            var groundRayEndPoint = new Vector2(position.x, position.y - currentGroundDistance - 3);
            if (verticalOffset < 0)
            {
                groundRayEndPoint.y += verticalOffset;
            }

            // Starts as a zero-size box at one corner and grows to cover the other two points.
            var visibleRegionBounds = new Bounds(visibleRegionLeftBottomCorner, Vector3.zero);
            visibleRegionBounds.Encapsulate(visibleRegionRightTopCornerMinimum);
            visibleRegionBounds.Encapsulate(groundRayEndPoint);

            float visibilityZoom;

            if (hasTargetBodyPassedFinishLine)
            {
                visibilityZoom = FinishLineZoom;
            }
            else
            {
                // The smaller ratio makes both width and height fit. With a 20.29 m wide box and
                // 11.41 m minimum height, a ground distance of 2 gives height 8 and zoom min(1,
                // 1.43) = 1, while a distance of 10 gives height 16 and zoom 0.71.
                visibilityZoom = Mathf.Min(MinimumVisibleWidth / visibleRegionBounds.size.x, minimumVisibleHeight / visibleRegionBounds.size.y);
            }

            if (KeepLookingAtTargetBodyFinishPosition)
            {
                currentTargetCameraPosition = targetBodyFinishPosition;
            }
            else
            {
                // After zooming, the screen is minimumVisibleHeight / zoom tall; 45% of the slack
                // over the box height moves the centre up. For example, 11.41 - 8 = 3.41 lifts it
                // about 1.53 m.
                var visibleRegionHeightAfterZooming = minimumVisibleHeight / visibilityZoom;
                currentTargetCameraPosition = new Vector2(visibleRegionBounds.center.x + Translation.x,
                    visibleRegionBounds.center.y + Translation.y + (visibleRegionHeightAfterZooming - visibleRegionBounds.size.y)*0.45f);
            }

            // if camera position needs to be reset (e.g. on level start), take the camera position and zoom immediately.
            // otherwise, use lerping of position and zoom using the specified smoothing parameters.
            if (resetCameraPositionOnNextUpdate)
            {
                zoom = visibilityZoom;
                cameraPosition = currentTargetCameraPosition;
            }
            else
            {
                // The zoom step uses a fixed per-frame factor, while the position step below is
                // scaled by frame time.
                zoom = LogLerp(zoom, visibilityZoom, ZoomSmoothing);
                cameraPosition = Vector2.Lerp(cameraPosition, currentTargetCameraPosition,
                    DefaultPositionSmoothing*timeForOneFrame*60);
            }

            resetCameraPositionOnNextUpdate = false;
        }

        private void ApplyCameraPositionAndZoom()
        {
            // The offset is added into cameraPosition itself, so it carries into the next frame's
            // easing. It is the same on x and y, giving a diagonal shake, and ×0.9 per frame takes
            // an amplitude of 2 below 0.05 after about 36 frames.
            if (shakeAmplitude > CameraShakeAmplitudeThreshold)
            {
                var offset = shakeAmplitude * Mathf.Sin(Time.time * CameraShakeFrequencyInRadPerSec);
                cameraPosition.x += offset;
                cameraPosition.y += offset;
                shakeAmplitude *= 0.9f;
            }

            transform.position = new Vector3(cameraPosition.x, cameraPosition.y, CameraZ);

            // The factor is half the visible height, so a factor of 5.71 at zoom 0.5 gives size
            // 11.41 and shows 22.8 m vertically.
            float orthographicSize =  1/(zoom * BaseZoom) * ZoomToOrthographicSizeFactor;
            currentCamera.orthographicSize = orthographicSize;
        }

        private float CalculateMinimumVisibleWidth(Vector2 velocity)
        {
            // For example, at 10 m/s the minimum width is 20.29 + 6 = 26.29 m.
            return MinimumVisibleWidth + velocity.magnitude * VisibleWidthVelocityRatio;
        }

        private float CalculateCameraZoomToOrthographicSizeFactorForCurrentDevice()
        {
            // Halved because orthographicSize is half of the vertical view.
            var zoomToOrthographicSizeFactor = (minimumVisibleHeight / 2);

            return zoomToOrthographicSizeFactor;
        }

        private float CalculateMinimumVisibleHeightForDevice()
        {
            return MinimumVisibleWidth / currentCamera.aspect;
        }

        /// <summary>
        /// Calculates the distance to the ground by laying three rays (distance 20m, 21.54m and 25.61m) with different inclinations (0, -21.8, -38.66 degree) from the position.
        /// The distances are then averaged to smoothen the rapid changes between zoom outs, which is getting very much on the nerves .
        /// </summary>
        /// <returns>The average distance.</returns>
        /// <param name="position">Position.</param>
        private float CalculateGroundDistance(Vector2 position)
        {
            // Each ray's length equals the length of its direction vector, so every ray ends
            // exactly 20 m below the car and a miss counts as a 20 m distance.
            var distance1 = DistanceToGround(position, new Vector2(0, -20), 20);
            var distance2 = DistanceToGround(position, new Vector2(8, -20), 21.540659f);
            var distance3 = DistanceToGround(position, new Vector2(16, -20), 25.612497f);

            return (distance1 + distance2 + distance3) / 3f;
        }

        private float DistanceToGround(Vector2 rayOrigin, Vector2 direction, float distance)
        {
            RaycastHit2D hit = Physics2D.Raycast(rayOrigin, direction, distance, groundLayerMask);

            // if no ground hit, assume the ground is at the end of the ray
            var hasGroundHit = hit.collider != null;
            // A miss uses the ray's end point, so the reported distance tops out at 20.
            var groundEndPoint = !hasGroundHit ? rayOrigin + direction.normalized * distance : hit.point;

            // Only the vertical drop counts, clamped at 0 when the hit lies above the car, as on a
            // rising slope ahead.
            var distanceToGround = Mathf.Max(rayOrigin.y - groundEndPoint.y, 0);
            return distanceToGround;
        }

        private void StartShaking(float velocity)
        {
            // The amplitude is 0.015 per unit of impact velocity and capped at 2, so 40 gives 0.6
            // and 200 gives 2. Taking the max keeps a weaker hit from cutting a stronger shake
            // short.
            shakeAmplitude = Mathf.Max(shakeAmplitude, Mathf.Min(velocity * 0.015f, MaxCameraShakeAmplitude));
        }
    }
}
