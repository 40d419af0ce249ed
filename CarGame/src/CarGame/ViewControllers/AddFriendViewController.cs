/*
 * Shows a screen where the player types a username and sends a friend request, then reports back
 * whether any request succeeded. Show instantiates the prefab under the root canvas, hides the
 * parent, and installs a completion handler that destroys the screen, reactivates the parent and
 * passes the result to the caller's callback. While the screen is enabled, typed characters go
 * through the sanitizer. Server results appear as a status line that fades out.
 */
using System;
using CarGame.Network;
using CarGame.UI;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	public class AddFriendViewController : MonoBehaviour
	{
		public Text StatusText = default (Text);
		public InputField InputField = default (InputField);
		public GameObject BusyIndicator = default (GameObject);
		public Button BackButton = default (Button);

		private Action<bool> completionHandler = null;
		private bool hasSentFriendRequest = false;
		private ActivityIndicator activityIndicator = default (ActivityIndicator);

		public static void Show (GameObject parent, GameObject addFriendPrefab, Action<bool> completionHandler)
		{
			BitAnalytics.Instance.LogScreen ("AddFriend");

			GameObject addFriend = Instantiate (addFriendPrefab);
			addFriend.transform.SetParent (RootCanvasUtil.GetRootCanvas ().transform, false);

			AddFriendViewController AddFriendVC = addFriend.GetComponent<AddFriendViewController> ();

			// The wrapper logs instead of throwing when the screen, the parent or the callback is
			// missing. It also catches exceptions from the callback, so a failing callback is only
			// logged.
			AddFriendVC.completionHandler = (hasSentFriendRequest) => {
				if (addFriend == null) {
					Debug.LogError ("AddFriendViewController.Show completion handler: addFriend itself is null.");
				} else {
					addFriend.SetActive (false);
					Destroy (addFriend);
				}

				if (parent == null) {
					Debug.LogError ("AddFriendViewController.Show completion handler: parent is null.");
				} else {
					parent.SetActive (true);
				}

				if (completionHandler == null) {
					Debug.LogError ("AddFriendViewController.Show completion handler did not exist.");
				} else {
					try {
						completionHandler (hasSentFriendRequest);
					} catch (Exception e) {
						Debug.LogErrorFormat ("AddFriendViewController.Show completion handler threw exception: {0}", e);
					}
				}
			};

			// The new screen is activated before the parent is hidden. Here parent is dereferenced
			// without the null check used inside the handler.
			addFriend.SetActive (true);
			parent.SetActive (false);
		}

		public void Awake ()
		{
			activityIndicator = new ActivityIndicator (BusyIndicator, BackButton);
			StatusText.gameObject.SetActive (false);
		}

		public void OnEnable ()
		{
			InputField.onValidateInput += OnValidateInput;
		}

		public void OnDisable ()
		{
			InputField.onValidateInput -= OnValidateInput;
		}

		public void AddFriendTapped ()
		{
			BitAnalytics.Instance.LogButtonTap ("SendFriendRequest", "AddFriend");
			SendFriendRequest (InputField.text);
		}

		public void BackTapped ()
		{
			// Reports true if any request sent while this screen was open succeeded, even if a
			// later request failed, since the flag is never reset to false.
			completionHandler (hasSentFriendRequest);
		}

		public void InputFieldValueChanged ()
		{
			StatusText.text = string.Empty;
		}

		private void SendFriendRequest (string username)
		{
			// Empty input sends nothing and leaves the status line unchanged.
			if (string.IsNullOrEmpty (username)) {
				return;
			}

			StatusText.text = string.Empty;
			activityIndicator.Show ();

			RestApi.Instance.SendFriendRequest (username, (err) => {
				activityIndicator.Hide ();
				if (string.IsNullOrEmpty (err)) {
					ShowStatus ("A friend request has been sent.", true);
					hasSentFriendRequest = true;
				} else {
					// Two known server messages are mapped to friendlier text. Any other error
					// string is shown as received.
					switch (err) {
					case "Not found":
						err = "No such user found.";
						break;
					case "Pending request":
						err = "Already sent friend request to this user.";
						break;
					}
					ShowStatus (err, true);
				}
			});
		}

		private void ShowStatus (string status, bool animated)
		{
			// DOComplete runs any pending fade to its end, including the callback that hides the
			// label. The following lines therefore reactivate the label and restore full opacity.
			StatusText.DOComplete ();
			StatusText.gameObject.SetActive (true);
			StatusText.color = Color.white;
			StatusText.text = status;
			if (animated) {
				// The text stays fully visible for 3 seconds, fades to transparent over 0.4
				// seconds, and is then hidden.
				StatusText.DOFade (0, 0.4f)
					.SetDelay (3)
					.OnComplete (() => {
						StatusText.gameObject.SetActive (false);
					});
			}
		}

		private char OnValidateInput (string text, int charIndex, char addedChar)
		{
			return UserInputSanitizer.Validate (addedChar);
		}
	}
}
