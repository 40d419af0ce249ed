/*
 * Lets the user choose an avatar image from the camera or the gallery. The request goes to the iOS
 * or Android helper for the running platform, and any other platform gets a generated one-colour
 * texture instead. ChangeAvatar only opens a dialog whose buttons start the chosen source, and
 * results reach the caller solely through the callbacks. ScaleDownTextureIfNeeded is a separate
 * helper that caps image size.
 */
using UnityEngine;

namespace CarGame.UI
{
    public class AvatarImageGetter : MonoBehaviour
    {
        public AvatarImageGetterAndroid AvatarImageGetterAndroid;
        public AvatarImageGetterIos AvatarImageGetterIos;

        public const int TextureSize = 512;

        /// <summary>
        /// A texture wider or taller than 512 is resized to exactly 512x512, so a 1024x768 image
        /// loses its aspect ratio. A texture of 512x512 or smaller is left as it is.
        /// </summary>
        public static void ScaleDownTextureIfNeeded(Texture2D texture)
        {
            var textureWidth = texture.width;
            var textureHeight = texture.height;

            if (textureWidth > TextureSize || textureHeight > TextureSize)
            {
                Debug.Log("Rescaling texture from " + textureWidth + "x" + textureHeight + " to " + TextureSize + "x" + TextureSize + ".");
                TextureScale.Bilinear(texture, TextureSize, TextureSize);
            }
        }

        public void Start()
        {
        }

        /// <summary>
        /// The callbacks are passed on unchanged. Choosing Cancel calls neither of them, so the
        /// caller receives no result at all.
        /// </summary>
        public void ChangeAvatar(System.Action <Texture2D> onSuccessCallback, Network.ErrorCallback onErrorCallback)
        {
            string cameraRollButtonText;

            // Only the label of the gallery button depends on the platform.
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                cameraRollButtonText = "Camera Roll";
            }
            else
            {
                cameraRollButtonText = "Photo Gallery";
            }

            ModalDialog.ShowModalDialog("Get image from:",
                new ModalDialog.ButtonTextAndEvent("Camera", () => GetAvatarFromCamera(onSuccessCallback, onErrorCallback)),
                new ModalDialog.ButtonTextAndEvent(cameraRollButtonText, () => GetAvatarFromCameraRoll(onSuccessCallback, onErrorCallback)),
                new ModalDialog.ButtonTextAndEvent("Cancel"));
        }

        private void GetAvatarFromCamera(System.Action<Texture2D> successCallback, Network.ErrorCallback errorCallback)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                this.AvatarImageGetterIos.GetAvatarFromCamera(successCallback, errorCallback);
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                this.AvatarImageGetterAndroid.GetAvatarFromCamera(successCallback, errorCallback);
            }
            else
            {
                GetAvatarDebug(successCallback, errorCallback);
            }
        }

        private void GetAvatarFromCameraRoll(System.Action<Texture2D> successCallback, Network.ErrorCallback errorCallback)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // Only the success callback is passed to the iOS gallery picker.
                this.AvatarImageGetterIos.GetAvatarFromCameraRoll(successCallback);
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                this.AvatarImageGetterAndroid.GetAvatarFromGallery(successCallback, errorCallback);
            }
            else
            {
                GetAvatarDebug(successCallback, errorCallback);
            }
        }

        /// <summary>
        /// Runs synchronously, calls successCallback at once and never uses errorCallback.
        /// </summary>
        private void GetAvatarDebug(System.Action<Texture2D> successCallback, Network.ErrorCallback errorCallback)
        {
            // No camera or gallery here: a picture of one random colour stands in for the chosen one.
            var texture = new Texture2D(TextureSize / 4, TextureSize / 4);
            // One Color per pixel, so a 128x128 texture takes 16384 entries, all set to the same
            // colour; SetPixels writes them and Apply uploads the result.
            var pixels = new Color[texture.width * texture.height];
            System.Array.Fill(pixels, new Color(Random.value, Random.value, Random.value));
            texture.SetPixels(pixels);
            texture.Apply();
            successCallback(texture);
        }
    }
}
