using UnityEngine;

namespace CarGame.UI
{
    public static class RootCanvasUtil
    {
        private const string RootCanvasTag = "RootCanvas";

        /// <summary>
        /// The active object tagged RootCanvas, which holds the Canvas and the CanvasGroup that
        /// panels, dialogs and overlays are parented to.
        /// </summary>
        public static GameObject GetRootCanvas()
        {
            return GameObject.FindGameObjectWithTag(RootCanvasTag);
        }
    }
}
