using System;
using CarGame.Network;
using UnityEngine;

namespace CarGame.UI
{
    /// <summary>
    /// Gets an avatar picture from the camera or the gallery of an Android phone. Only the Android
    /// player reaches it; this build has no Android plug-in to hand the request to, so each
    /// request reports an error.
    /// </summary>
    public class AvatarImageGetterAndroid : MonoBehaviour
    {
        private const string NotSupportedMessage = "Getting a picture is not supported on this device.";

        /// <summary>
        /// Without the plug-in no photo is ever in progress when the app starts.
        /// </summary>
        public static bool UnityWasRestartedWhileUserWasTakingPhoto()
        {
            return false;
        }

        public void GetAvatarFromCamera(Action<Texture2D> successCallback, ErrorCallback errorCallback)
        {
            errorCallback(NotSupportedMessage);
        }

        public void GetAvatarFromGallery(Action<Texture2D> successCallback, ErrorCallback errorCallback)
        {
            errorCallback(NotSupportedMessage);
        }

        public void ResumeAvatarImageGetterAfterRestart(Action<Texture2D> successCallback, ErrorCallback errorCallback)
        {
            errorCallback(NotSupportedMessage);
        }
    }
}
