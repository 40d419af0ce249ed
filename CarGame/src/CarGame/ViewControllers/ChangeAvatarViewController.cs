/*
 * Previews a new avatar image and uploads it when the player accepts. SetNewAvatarTexture must be
 * called before the object is enabled, because OnEnable builds the displayed sprite from that
 * texture. Tapping Use hides both buttons behind a waiting indicator during the upload. Success
 * updates the cached avatar for the current user. Both success and error end by returning to the
 * account screen.
 */
using CarGame.Network;
using CarGame.Settings;
using CarGame.UI;
using UnityEngine;

namespace CarGame.ViewControllers
{
	public class ChangeAvatarViewController : MonoBehaviour
	{
		public ImageWithSeparateAlpha AvatarImage = null;
		public MenuViewController MenuViewController;
		public GameObject WaitingIndicator = null;
		public GameObject UseButton = null;
		public GameObject CancelButton = null;

		private Texture2D newAvatarTexture;

		public void Start()
		{
		}

		public void SetNewAvatarTexture(Texture2D newAvatarTexture)
		{
			this.newAvatarTexture = newAvatarTexture;
		}

		public void OnEnable()
		{
			// The sprite covers the whole texture, with its pivot at the bottom-left corner.
			AvatarImage.sprite = Sprite.Create(newAvatarTexture, new Rect(Vector2.zero, new Vector2(newAvatarTexture.width, newAvatarTexture.height)), Vector2.zero);
		}

		public void UseTapped()
		{
			ShowActivityIndicator();
			RestApi.Instance.SetAvatarImage(newAvatarTexture, AvatarWasSet, ErrorOccured);
		}

		public void CancelTapped()
		{
			MenuViewController.GoToAccount();
		}

		private void ShowActivityIndicator()
		{
			UseButton.SetActive(false);
			CancelButton.SetActive(false);
			WaitingIndicator.SetActive(true);
		}

		private void HideActivityIndicator()
		{
			UseButton.SetActive(true);
			CancelButton.SetActive(true);
			WaitingIndicator.SetActive(false);
		}

		private void AvatarWasSet(string resultString)
		{
			// The finally block restores the buttons and returns to the account screen even if
			// updating the cache throws.
			try {
				Debug.Log("Avatar was successfully uploaded to server. Result: '" + resultString + "'");
				AvatarClient.Instance.UpdateCachedAvatarForUserId(new Settings.Settings().UserId, newAvatarTexture);
			} finally {
				HideActivityIndicator();
				MenuViewController.GoToAccount();
			}
		}

		private void ErrorOccured(string errorMessage)
		{
			// The indicator is hidden and the screen is left only after the player dismisses the
			// dialog.
			ModalDialog.ShowModalDialogWithOkButton("Could not save new avatar image: " + errorMessage, () => {
				HideActivityIndicator();
				MenuViewController.GoToAccount();
			});
		}
	}
}
