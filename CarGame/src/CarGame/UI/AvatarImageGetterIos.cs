using System;
using CarGame.Network;
using UnityEngine;

namespace CarGame.UI
{
    /// <summary>
    /// Gets an avatar picture from the camera or the camera roll of an iPhone. Only the iOS player
    /// reaches it; this build has no iOS plug-in to hand the request to, so each request fails.
    /// </summary>
    public class AvatarImageGetterIos : MonoBehaviour
    {
        private const string NotSupportedMessage = "Getting a picture is not supported on this device.";

        public void GetAvatarFromCamera(Action<Texture2D> successCallback, ErrorCallback errorCallback)
        {
            errorCallback(NotSupportedMessage);
        }

        /// <summary>
        /// The camera roll call has no error callback, so the failure is only logged.
        /// </summary>
        public void GetAvatarFromCameraRoll(Action<Texture2D> successCallback)
        {
            Debug.LogError(NotSupportedMessage);
        }
    }
}
