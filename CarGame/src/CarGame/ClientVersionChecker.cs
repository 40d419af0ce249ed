using CarGame.Settings;
using CarGame.UI;
using UnityEngine;

namespace CarGame
{
    /// <summary>
    /// Compares this build's number with the client versions the server last reported (stored by
    /// GameRequestsManager from the combined info). Below the required version the player must
    /// update: the dialog has no button, so it stays over the menu. A newer, optional version is
    /// announced once per version.
    /// </summary>
    public class ClientVersionChecker
    {
        private const string UpdateRequiredText = "This version of the game is no longer supported.\nPlease update the game to keep playing.";
        private const string UpdateAvailableText = "A new version of the game is available.\nPlease update the game.";

        private readonly ISettings settings;

        public ClientVersionChecker(ISettings settings)
        {
            this.settings = settings;
        }

        public void CheckClientVersion()
        {
            int buildNumber = AppVersion.GetBuildNumber();
            int requiredClientVersion = settings.RequiredClientVersion;
            int newestClientVersion = settings.NewestClientVersion;

            if (buildNumber < requiredClientVersion)
            {
                Debug.LogFormat("Client version {0} is below the required version {1}.", buildNumber, requiredClientVersion);
                ModalDialog.ShowModalDialog(UpdateRequiredText);
            }
            else if (buildNumber < newestClientVersion && settings.LatestCheckedClientVersion < newestClientVersion)
            {
                Debug.LogFormat("Client version {0} is older than the newest version {1}.", buildNumber, newestClientVersion);
                settings.LatestCheckedClientVersion = newestClientVersion;
                ModalDialog.ShowModalDialogWithOkButton(UpdateAvailableText);
            }
        }
    }
}
