using CodeStage.AdvancedFPSCounter;
using UnityEngine;

namespace CarGame
{
    /// <summary>
    /// The debug menu's frame rate counter. While enabled it measures the frames per second over
    /// each interval and writes the reading, with its FPS level, to the log.
    /// </summary>
    public static class FpsCounter
    {
        private static FpsCounterBehaviour counter;

        public static void EnableFpsCounter()
        {
            if (counter == null)
            {
                var gameObject = new GameObject("FPS Counter");
                Object.DontDestroyOnLoad(gameObject);
                counter = gameObject.AddComponent<FpsCounterBehaviour>();
            }

            counter.OperationMode = OperationMode.Normal;
        }

        public static void DisableFpsCounter()
        {
            if (counter != null)
            {
                counter.OperationMode = OperationMode.Disabled;
            }
        }

        private class FpsCounterBehaviour : MonoBehaviour
        {
            /// <summary>
            /// Seconds over which each reading is averaged.
            /// </summary>
            private const float UpdateInterval = 1f;

            /// <summary>
            /// Readings below these are logged as warning and critical.
            /// </summary>
            private const float WarningFps = 50f;
            private const float CriticalFps = 20f;

            public OperationMode OperationMode;

            private int frames;
            private float elapsedTime;

            public void Update()
            {
                if (OperationMode == OperationMode.Disabled)
                {
                    frames = 0;
                    elapsedTime = 0;
                    return;
                }

                frames++;
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= UpdateInterval)
                {
                    float fps = frames / elapsedTime;
                    FPSLevel level = fps < CriticalFps ? FPSLevel.Critical : fps < WarningFps ? FPSLevel.Warning : FPSLevel.Normal;
                    string reading = string.Format("FPS: {0:F1} ({1})", fps, level);
                    if (level == FPSLevel.Normal)
                    {
                        Debug.Log(reading);
                    }
                    else
                    {
                        Debug.LogWarning(reading);
                    }

                    frames = 0;
                    elapsedTime = 0;
                }
            }
        }
    }
}
