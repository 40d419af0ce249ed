using UnityEngine;

namespace CarGame
{
    /// <summary>
    /// The version of this build, as sent in the User-Agent of the REST API, in the lobby's connect
    /// message and shown in the settings. The build number is what the server's version info
    /// (required and newest client version) is compared with.
    /// </summary>
    public static class AppVersion
    {
        private const string Version = "1.0.0";
        private const int BuildNumber = 100;
        /// <summary>
        /// The generation of the game's protocol and content, which the lobby server uses to match
        /// players whose clients can race together.
        /// </summary>
        private const int Generation = 1;

        public static string GetVersion()
        {
            return Version;
        }

        public static int GetBuildNumber()
        {
            return BuildNumber;
        }

        public static int GetGeneration()
        {
            return Generation;
        }

        public static string GetPlatform()
        {
            return Application.platform.ToString();
        }
    }
}
