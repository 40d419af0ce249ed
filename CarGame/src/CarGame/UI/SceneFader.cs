using UnityEngine;

namespace CarGame.UI
{
    public class SceneFader : MonoBehaviour
    {
        /// <summary>
        /// Seconds of a scene change: half fading out the old scene, half fading in the new one.
        /// </summary>
        public const float SceneTransitionDuration = 1f;
    }
}
