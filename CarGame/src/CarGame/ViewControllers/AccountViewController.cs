/*
 * Manages the account screen, which shows the stored username, email and avatar and lets the
 * player change each of them. Each time the view is enabled, it refreshes the labels from local
 * settings and downloads the avatar. Given an access token, it also pulls the username and email
 * from the server. Each change action opens the shared input form with a title, initial text,
 * content type and length limit. The form gets a submit function that sends all three account
 * properties to the REST API, and only on success does it save the new value locally and return to
 * the account view.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;
using Boomlagoon.JSON;
using CarGame.Network;
using CarGame.Settings;
using CarGame.UI;

namespace CarGame.ViewControllers
{
	public class AccountViewController : MonoBehaviour
	{
		public Text UsernameText;
		public Text EmailText;
		public ImageWithSeparateAlpha AvatarImage;
		public GameObject AvatarActivityIndicator;
		public GameObject LoginPanel;
		public MenuViewController MenuViewController;
		public AvatarImageGetter AvatarImageGetter;

		private ISettings settings;

		public void Awake()
		{
			settings = new Settings.Settings();
		}

		public void OnEnable()
		{
			UpdateUI();
		}

		public void UpdateUI()
		{
			UpdateLabels();
			StartCoroutine(DownloadAvatar());

			// Without an access token the details call is skipped and the connection error dialog
			// is shown instead.
			if (!string.IsNullOrEmpty(settings.AccessToken))
			{
				LoadUserDetailsFromServer();
			}
			else
			{
				Debug.LogWarning("No access token: cannot update user details from server.");
				ModalDialog.ShowModalDialogWithOkButton(Messages.ConnectionError);
			}
		}

		public void SwitchAccountTapped()
		{
			LoginPanel.SetActive(true);
		}

		public void ChangeUsernameTapped()
		{
			MenuViewController.GoToInput().SetInputFormParameters("Username", settings.Username, string.Empty, InputField.ContentType.Standard, 15,
				(String username) =>
			{
				// The API sets all three properties together, so it gets the new username plus the
				// saved password and email.
				return RestApi.Instance.SetUserProperties(username, settings.Password, settings.Email,
					() =>
					{ // Success callback
						settings.Username = username;
						// A name the player typed is no longer marked as generated.
						settings.GeneratedUsername = false;
						settings.Save();
						UpdateLabels();
						MenuViewController.GoToAccount();
					},
					delegate(string userErrorMessage)
					{ // Error callback
						Debug.Log("Rest API call to change username to '"+ username + "' failed: " + userErrorMessage);
						ModalDialog.ShowModalDialogWithOkButton(userErrorMessage);
					});
			});
		}

		public void ChangePasswordTapped()
		{
			// The password field starts empty and masks its input, and no labels need updating
			// after it changes.
			MenuViewController.GoToInput().SetInputFormParameters("Password", string.Empty, string.Empty, InputField.ContentType.Password, 100,
				(String password) =>
			{
				return RestApi.Instance.SetUserProperties(settings.Username, password, settings.Email,
					() =>
					{ // Success callback
						settings.Password = password;
						settings.Save();
						MenuViewController.GoToAccount();
					},
					delegate(string userErrorMessage)
				           {
							Debug.Log("Rest API call to change password failed: " + userErrorMessage);
							ModalDialog.ShowModalDialogWithOkButton(userErrorMessage);
					});
			});
		}

		public void ChangeEmailTapped()
		{
			MenuViewController.GoToInput().SetInputFormParameters("Email", settings.Email, string.Empty, InputField.ContentType.EmailAddress, 100,
				(String email) =>
			{
				return RestApi.Instance.SetUserProperties(settings.Username, settings.Password, email,
					() =>
					{ // Success callback
						settings.Email = email;
						settings.Save();
						UpdateLabels();
						MenuViewController.GoToAccount();
					},
					delegate(string userErrorMessage)
					{
						Debug.Log("Rest API call to change email to '" + email + "' failed: " + userErrorMessage);
						ModalDialog.ShowModalDialogWithOkButton(userErrorMessage);
					});
			});
		}

		public void ChangeAvatarTapped()
		{
			AvatarImageGetter.ChangeAvatar(
				(Texture2D avatarTexture2d) => {
					MenuViewController.GoToChangeAvatar(avatarTexture2d);
				},
				(string errorMessage) => {
					ModalDialog.ShowModalDialogWithOkButton(errorMessage);
				});
		}

		private void UpdateLabels()
		{
			UsernameText.text = settings.Username;
			EmailText.text = !string.IsNullOrEmpty(settings.Email) ? settings.Email : "<empty>";
		}

		private IEnumerator DownloadAvatar()
		{
			if (settings.UserId == null)
			{
				Debug.Log("User ID does not exist, so we keep the placeholder avatar and skip downloading from server.");
				yield break;
			}

			AvatarActivityIndicator.SetActive(true);
			// Waiting on the nested coroutine keeps the activity indicator visible until the
			// download coroutine finishes.
			yield return StartCoroutine(
				AvatarClient.Instance.UpdateSpriteWithAvatar(
					settings.UserId, settings.Username,
					successCallback: delegate (Sprite sprite) {
						// The image may have been destroyed while the download ran, and Unity
						// reports destroyed objects as null in this check.
						if (AvatarImage != null)
						{
							AvatarImage.sprite = sprite;
						}
					},
					failureCallback: delegate (string errorMessage) { // fail
						Debug.LogWarning("Could not download avatar for account view: "
							+ errorMessage);
					}));
			AvatarActivityIndicator.SetActive(false);
		}

		private void LoadUserDetailsFromServer()
		{
			RestApi.Instance.GetUserDetails(
				(JSONObject json) => {
					Debug.Log ("Updating user details from server.");
					// The server values overwrite the locally stored username and email before the
					// labels refresh.
					settings.Username = json.GetString("username");
					settings.Email = json.GetString("email");
					UpdateLabels();
				},
				delegate(string userErrorMessage) {
					Debug.Log("Could not load user details: " + userErrorMessage);
					ModalDialog.ShowModalDialogWithOkButton(userErrorMessage);
				});
		}
	}
}
