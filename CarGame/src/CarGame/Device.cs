using UnityEngine;

namespace CarGame
{
    /// <summary>
    /// What kind of screen the game runs on, told from the screen's size in pixels.
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// Screens whose long side is at most this many times the short side are tablet-shaped
        /// (4:3 is 1.33, 3:2 is 1.5); phones are wider (16:9 is 1.78).
        /// </summary>
        private const float LargestTabletAspectRatio = 1.5f;

        /// <summary>
        /// The canvas height in reference units: 720 on phones; on tablet-shaped screens 960, which
        /// is 4:3 for a 1280-unit-wide canvas, so the layout keeps its width and gains height.
        /// </summary>
        private const float PhoneCanvasHeight = 720f;
        private const float LargeTabletCanvasHeight = 960f;

        public static bool IsLargeTablet
        {
            get
            {
                float longSide = Mathf.Max(Screen.width, Screen.height);
                float shortSide = Mathf.Min(Screen.width, Screen.height);
                return longSide <= LargestTabletAspectRatio * shortSide;
            }
        }

        public static bool IsIpad
        {
            get { return Application.platform == RuntimePlatform.IPhonePlayer && IsLargeTablet; }
        }

        public static float CanvasHeight
        {
            get { return IsLargeTablet ? LargeTabletCanvasHeight : PhoneCanvasHeight; }
        }
    }
}
