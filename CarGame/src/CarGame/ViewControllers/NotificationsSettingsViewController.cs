/*
 * Drives the notification settings screen, with a master toggle and two detail toggles (friends
 * beating a best time, friends coming online), each paired with an activity indicator that
 * replaces it while a server call runs. On enable the toggles are loaded from settings while
 * preventToggleOnValueChange is set, so those assignments are not handled as player input.
 * Switching the master toggle on runs the RegistrationIdUpdater update coroutine, and switching it
 * off first waits for running updates to abort and then deletes the notifiable device through
 * RestApi. The detail toggles call SubscribeToNotifications and show the state the server reports
 * back. During every server call the whole root canvas is made non-interactable, and it is
 * re-enabled in the callback.
 */
using System.Collections;
using Boomlagoon.JSON;
using CarGame.Network;
using CarGame.Settings;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	public class NotificationsSettingsViewController : MonoBehaviour {
		public GameObject EnableNotificationsGroup;
		public GameObject NotificationDetailsGroup;
		public Toggle EnableNotificationsToggle;
		public Toggle FriendsBeatBestTimeToggle;
		public Toggle FriendsComeOnlineToggle;
		public GameObject EnableNotificationsActivityIndicator;
		public GameObject FriendsBeatBestTimeActivityIndicator;
		public GameObject FriendsComeOnlineActivityIndicator;
		private ISettings settings;
		private CanvasGroup rootCanvasGroup;
		/// <summary>
		/// While true, the three toggle handlers return without doing anything; it is raised around
		/// every isOn assignment this class makes itself.
		/// </summary>
		private bool preventToggleOnValueChange;

		public void Awake()
		{
			settings = new Settings.Settings();
			// Some logic is specific to Android.
			GameObject rootCanvas = RootCanvasUtil.GetRootCanvas();
			// Used by SetGUIEnabled to block input on the whole canvas during server calls, not
			// only on this screen's toggles.
			rootCanvasGroup = rootCanvas.GetComponent<CanvasGroup>();
			// On Android the master toggle group is hidden and the detail group takes its place,
			// so only the detail toggles are shown.
			if (Application.platform == RuntimePlatform.Android) {
				// Move NotificationDetailsGroup where EnableNotificationsGroup is and hide EnableNotificationsGroup (contains the toggle for enabling notifications).
				NotificationDetailsGroup.transform.localPosition = EnableNotificationsGroup.transform.localPosition;
				EnableNotificationsGroup.SetActive (false);
			}
		}

		public void OnEnable()
		{
			// Raised before the isOn assignments below so they do not start registration or
			// subscription calls.
			preventToggleOnValueChange = true;
			try
			{
				// Checking this at OnEnable is necessary in the case where notifications have been enabled, but the
				// player hasn't "accepted" it by choosing "ok" in a popup (mobile only).
				var notificationsEnabled = settings.IsRemoteNotificationsEnabled;
				EnableNotificationsToggle.isOn = notificationsEnabled;
				Debug.Log("Notifications are initially enabled: " + notificationsEnabled);
				FriendsBeatBestTimeToggle.isOn = settings.IsLeaderboardNotificationsEnabled;
				FriendsComeOnlineToggle.isOn = settings.IsFriendsPresenceNotificationsEnabled;
				// Detail toggles are usable only while the master toggle is on.
				SetToggleInteractable(FriendsBeatBestTimeToggle, notificationsEnabled);
				SetToggleInteractable(FriendsComeOnlineToggle, notificationsEnabled);
				EnableNotificationsActivityIndicator.SetActive(false);
				FriendsBeatBestTimeActivityIndicator.SetActive(false);
				FriendsComeOnlineActivityIndicator.SetActive(false);
			}
			finally // A bit hacky, but we have to make sure the pervious statement is executed no matter what.
			{
				preventToggleOnValueChange = false;
			}
		}
		
		public void OnToggleNotifications(bool isOn) {
			// Ignores changes made by this class itself, such as the reverts done through
			// SetNotificationsToggle.
			if (!preventToggleOnValueChange) {
				Debug.Log ("Toggling notifications: " + OnOrOff (isOn));
				SetToggleInteractable(FriendsBeatBestTimeToggle, isOn);
				SetToggleInteractable(FriendsComeOnlineToggle, isOn);
				if (isOn) {
					// The GUI is locked, the master toggle hidden and its spinner shown until the
					// callback below undoes all three.
					SetGUIEnabled (false);
					EnableNotificationsToggle.gameObject.SetActive (false);
					EnableNotificationsActivityIndicator.SetActive (true);
					StartCoroutine (RegistrationIdUpdater.Instance.Update (true, delegate(string err) {
						SetGUIEnabled (true);
						EnableNotificationsToggle.gameObject.SetActive (true);
						EnableNotificationsActivityIndicator.SetActive (false);
						// A null or empty err means success, and only then is
						// IsRemoteNotificationsEnabled stored; on failure the setting keeps its
						// old value.
						if (string.IsNullOrEmpty(err)) {
							settings.IsRemoteNotificationsEnabled = true;
						} else {
							// Timeouts and connection errors are not logged as errors, but every
							// error, including those, is shown to the player in a dialog.
							if (err != Messages.NotificationTimeout && err != Messages.ConnectionError) {
								Debug.LogError ("Got error registering notifiable device: " + err);
							}
							// Reverts the toggle without firing OnToggleNotifications again, and the
							// detail toggles with it.
							SetNotificationsToggle (false);
							SetToggleInteractable(FriendsBeatBestTimeToggle, false);
							SetToggleInteractable(FriendsComeOnlineToggle, false);
							ModalDialog.ShowModalDialogWithOkButton (err, null);
						}
					}));
				} else {
					StartCoroutine (TurnOffNotifications());
				}
			}
		}

		public void OnToggleFriendsBeatBestTime(bool isOn) {
			// The type string is both the name sent to the server and the key read from its JSON
			// response in DoToggleNotifications.
			DoToggleNotifications("leaderboard_notifications", isOn, FriendsBeatBestTimeToggle, FriendsBeatBestTimeActivityIndicator,
			                      delegate(bool val) { settings.IsLeaderboardNotificationsEnabled = val; });
		}
		
		public void OnToggleFriendsComeOnline(bool isOn) {
			DoToggleNotifications("friends_presence_notifications", isOn, FriendsComeOnlineToggle, FriendsComeOnlineActivityIndicator,
			                      delegate(bool val) { settings.IsFriendsPresenceNotificationsEnabled = val; });
		}

		/// <summary>
		/// Locks the GUI, waits for running registration updates to abort, then removes the device
		/// on the server before clearing the local registration ID and the enabled flag.
		/// </summary>
		IEnumerator TurnOffNotifications() {
			SetGUIEnabled(false);
			EnableNotificationsToggle.gameObject.SetActive(false);
			EnableNotificationsActivityIndicator.SetActive(true);
			yield return RegistrationIdUpdater.Instance.AbortAndWaitForRunningUpdates();
			// Without a stored registration ID there is nothing to delete on the server, so the
			// local settings are cleared directly.
			if (!string.IsNullOrEmpty(settings.NotifiableDeviceRegistrationId)) {
				Debug.Log("Going to call RestApi.DeleteNotifiableDevice");
				RestApi.Instance.DeleteNotifiableDevice(settings.NotifiableDeviceRegistrationId, delegate(string err) {
					if (string.IsNullOrEmpty(err) || err.Equals("Not found")) {
						// If the server doesn't have a device registered we should still turn off notifications in the app.
						Debug.Log("Success when deleting notifiable device.");
						settings.NotifiableDeviceRegistrationId = null;
						settings.IsRemoteNotificationsEnabled = false;
					} else {
						if (err != Messages.ConnectionError) {
							Debug.LogError ("Got error deleting notifiable device: " + err);
						}
						// On failure the master toggle is switched back on without triggering its
						// handler, and the settings stay enabled.
						SetNotificationsToggle(true);
						ModalDialog.ShowModalDialogWithOkButton(err, null);
					}

					// Runs after the toggle may have been reverted, so SetGUIEnabled reads the
					// final master state when deciding whether the detail toggles are usable.
					SetGUIEnabled(true);
					EnableNotificationsToggle.gameObject.SetActive(true);
					EnableNotificationsActivityIndicator.SetActive(false);
				});
			} else {
				Debug.Log("Not necessary to delete notifiable device on server, because registration ID is null.");
				SetGUIEnabled(true);
				EnableNotificationsToggle.gameObject.SetActive(true);
				EnableNotificationsActivityIndicator.SetActive(false);
				settings.NotifiableDeviceRegistrationId = null;
				settings.IsRemoteNotificationsEnabled = false;
			}
		}

		/// <summary>
		/// Shared by both detail toggles: subscribe is the value the player chose, and
		/// propertySetter stores whatever state the server returns into settings.
		/// </summary>
		void DoToggleNotifications(string notificationsType, bool subscribe, Toggle toggle, GameObject activityIndicator, System.Action<bool> propertySetter)
		{
			if (!preventToggleOnValueChange) {
				// We must disable the toggle to avoid toggling twice if player clicks again before a callback is called.
				toggle.gameObject.SetActive(false);
				activityIndicator.SetActive(true);
				SetGUIEnabled(false);
				// When the handler runs the toggle already shows the new value, so the negation is
				// the state before the tap: turning it on gives isOn true and previousToggleState
				// false, which is restored on failure.
				var previousToggleState = !toggle.isOn;
				RestApi.Instance.SubscribeToNotifications(notificationsType, subscribe, delegate(JSONObject response, string err) {
					try {
						// Setting the flag here stops the isOn assignment below from calling this
						// method again; the finally clears it and restores the UI even if reading
						// the response throws.
						preventToggleOnValueChange = true;
						if (response != null) {
							// The server's reported state wins over the requested one: asking for
							// true and getting false leaves the toggle off and the setting false.
							var stateCurrentlyEnabled = response.GetBoolean(notificationsType);
							propertySetter(stateCurrentlyEnabled);
							toggle.isOn = stateCurrentlyEnabled;
						} else {
							Debug.LogWarningFormat ("An error occured when attempting to set notification type {0}. Reverting to {1}.", notificationsType, previousToggleState);
							// A null response is treated as a failure, and the dialog shows the
							// generic connection error message rather than err.
							toggle.isOn = previousToggleState;
							ModalDialog.ShowModalDialogWithOkButton(CarGame.Network.Messages.ConnectionError, null);
						}
					} finally {
						preventToggleOnValueChange = false;
						toggle.gameObject.SetActive(true);
						activityIndicator.SetActive(false);
						SetGUIEnabled(true);
					}
				});
			}
		}
		
		private void SetGUIEnabled(bool enable)
		{
			// enableDetailToggles is true only when the GUI is enabled and the master toggle is
			// on; with enable true and the master off, the detail toggles stay disabled.
			rootCanvasGroup.interactable = enable;
			var enableDetailToggles = enable && EnableNotificationsToggle.isOn;
			SetToggleInteractable(EnableNotificationsToggle, enable);
			SetToggleInteractable(FriendsBeatBestTimeToggle, enableDetailToggles);
			SetToggleInteractable(FriendsComeOnlineToggle, enableDetailToggles);
		}

		private void SetNotificationsToggle(bool isOn) {
			// Wraps the assignment in the flag so OnToggleNotifications ignores the resulting
			// change.
			preventToggleOnValueChange = true;
			EnableNotificationsToggle.isOn = isOn;
			preventToggleOnValueChange = false;
		}
		
		void SetToggleInteractable(Toggle toggle, bool interactable) {
			// This fixes the workaround of coloring the rectangle if the toggle is on. A disabled "on" Toggle will have their checkbox (the filled rectangle)
			// the color defined by disabledColor.
			toggle.interactable = interactable;
			if (toggle.isOn) {
				// Fades the checkbox graphic to the normal or disabled color over the toggle's own
				// fadeDuration; toggles that are off are left untouched.
				var color = interactable ? toggle.colors.normalColor : toggle.colors.disabledColor;
				toggle.graphic.CrossFadeColor (color, toggle.colors.fadeDuration, false, true);
			}
		}

		private string OnOrOff(bool b)
		{
			// Only used to format the log message in OnToggleNotifications.
			return b ? "on" : "off";
		}
	}
}
