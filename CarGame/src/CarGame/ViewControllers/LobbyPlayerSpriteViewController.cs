/*
 * Drives one player slot in the lobby, switching between an empty box and a filled box with name,
 * car preview and avatar. Avatar downloads run as coroutines on this component. Unity cannot start
 * a coroutine while the object is inactive, so a request made then is stored and started on the
 * next OnEnable.
 */
using UnityEngine;

using TMPro;

using CarGame.UI;
using CarGame.Model;
using CarGame.Network;

namespace CarGame.ViewControllers
{
	/* LobbyPlayerSpriteViewController controls the view for the lobby player sprite in the lobby */
	public class LobbyPlayerSpriteViewController : MonoBehaviour
	{
		public GameObject PlayerBoxSprite;
		public GameObject EmptyBoxSprite;
		public ImageWithSeparateAlpha AvatarImage;

		private TextMeshProUGUI playerNameText;
		private CarPreview carPreview;

		private bool isDownloadingAvatar;
		/// <summary>
		/// The request made while inactive; a newer request replaces an older one, and null means
		/// nothing is waiting.
		/// </summary>
		private string userIdForPendingDownload;
		private string usernameForPendingDownload;
		private AvatarContainer avatarContainerForPendingDownload;

		public void Awake()
		{
			playerNameText = GetComponentInChildren<TextMeshProUGUI>();
			carPreview = GetComponentInChildren<CarPreview>();
			SetEmpty();
		}

		public void OnEnable()
		{
			if (userIdForPendingDownload != null)
			{
				DownloadAndSetAvatar(userIdForPendingDownload, usernameForPendingDownload, avatarContainerForPendingDownload);
				// Cleared after the call so a later enable does not repeat the request.
				userIdForPendingDownload = null;
				usernameForPendingDownload = null;
				avatarContainerForPendingDownload = null;
			}
		}

		public void SetEmpty()
		{
			EmptyBoxSprite.SetActive(true);
			PlayerBoxSprite.SetActive(false);
		}

		public void SetPlayer(string name)
		{
			EmptyBoxSprite.SetActive(false);
			PlayerBoxSprite.SetActive(true);
			playerNameText.text = name;
		}

		public void DownloadAndSetAvatar(string userId, string username, AvatarContainer avatarContainer)
		{
			// Once a download has started for this slot, every later call returns here.
			if(isDownloadingAvatar)
			{
				return;
			}

			if(gameObject.activeInHierarchy)
			{
				isDownloadingAvatar = true;
				DownloadAvatar(userId, username, avatarContainer);
			}
			else
			{
				Debug.Log("Deferred avatar download for user " + userId);
				userIdForPendingDownload = userId;
				usernameForPendingDownload = username;
				avatarContainerForPendingDownload = avatarContainer;
			}
		}

		public void ShowCarPreview(CarDescription carDescription, string wheelProductId)
		{
			carPreview.ChooseCar(carDescription.Id, false);
			// The wheel id is set after ChooseCar and takes effect through UpdatePreview.
			carPreview.WheelDescriptionId = wheelProductId;
			carPreview.UpdatePreview();
		}

		private void DownloadAvatar(string userId, string username, AvatarContainer avatarContainer)
		{
			StartCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(userId, username,
			sprite => {
				if (AvatarImage != null)
				{
					AvatarImage.sprite = sprite;
				}
			},
			errorMessage => {
				Debug.LogWarningFormat("Failed to download avatar for user {0}: {1}", userId, errorMessage);
			},
			avatarContainer));
		}
	}
}
