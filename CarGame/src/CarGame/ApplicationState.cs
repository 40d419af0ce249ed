/*
 * Holds one process-wide static flag for interstitial display, false until something sets it.
 */
namespace CarGame
{
    public static class ApplicationState
    {
        public static bool IsShowingInterstitial;
    }
}
