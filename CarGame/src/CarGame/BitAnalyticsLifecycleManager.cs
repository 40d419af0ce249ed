/*
 * Keeps its game object alive across scene loads and, each time the app resumes from pause, tells
 * the BitAnalytics instance to run its after-resume actions.
 */
using UnityEngine;

namespace CarGame
{
    public class BitAnalyticsLifecycleManager : MonoBehaviour
    {
        public void Start()
        {
            DontDestroyOnLoad(gameObject);
        }

        public void OnApplicationPause(bool paused)
        {
            if (!paused)
            {
                BitAnalytics.Instance.DoActionsAfterAppResume();
            }
        }
    }
}
