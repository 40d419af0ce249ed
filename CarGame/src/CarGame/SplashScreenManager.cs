using UnityEngine;

namespace CarGame
{
    /// <summary>
    /// Shows the splash screen the first time the menu opens in a run. This build has no splash
    /// art and no splash scene, so the splash is a blank placeholder: it is only noted in the log.
    /// </summary>
    public static class SplashScreenManager
    {
        private static bool hasShownSplashScreen;

        public static void LoadSplashScreenSceneIfNotShownYet()
        {
            if (hasShownSplashScreen)
            {
                return;
            }

            hasShownSplashScreen = true;
            Debug.Log("Splash screen shown (blank placeholder).");
        }
    }
}
