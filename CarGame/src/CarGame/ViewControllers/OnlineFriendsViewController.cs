/*
 * Shows a button holding avatars of the friends who are currently present, evenly spaced across
 * its width. On enable it draws from GameRequestsManager.PresentFriends and subscribes to
 * present-friend changes and in-app notifications, and it unsubscribes on disable. Every update
 * goes through UpdateOnlineFriendsButton, which compares the new list with currentOnlineFriends,
 * removes avatars of users no longer listed, moves those still listed, and instantiates avatars
 * for new users. Avatar images load asynchronously through avatarClient, and a "new_friend"
 * notification adds that friend to the list unless their status is offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using UnityEngine;
using UnityEngine.UI;
using CarGame.Model;
using CarGame.Network;
using CarGame.UI;
using CarGame.Views;

namespace CarGame.ViewControllers
{
	public class OnlineFriendsViewController : MonoBehaviour {
		public GameObject OnlineFriendAvatarPrefab;

		IOnlineFriendsView view;
		Func<GameObject, GameObject> prefabInstantiator;
		INotifications notifications;
		IGameRequestsManager gameRequestsManager;
		IAvatarClient avatarClient;
		/// <summary>
		/// Maps UserId to the avatar GameObject currently in the view; UpdateOnlineFriendsButton
		/// compares each new list against it.
		/// </summary>
		Dictionary<string, GameObject> currentOnlineFriends;
		public void Awake() {
			SetDependencies(
				GetComponent<OnlineFriendsView>(),
				Instantiate,
				FindObjectOfType<Notifications>(),
				GameRequestsManager.Instance,
				AvatarClient.Instance
			);
		}

		public void SetDependencies(IOnlineFriendsView view, Func<GameObject, GameObject> prefabInstantiator, INotifications notifications, IGameRequestsManager gameRequestsManager, IAvatarClient avatarClient) {
			this.view = view;
			this.prefabInstantiator = prefabInstantiator;
			this.notifications = notifications;
			this.gameRequestsManager = gameRequestsManager;
			this.avatarClient = avatarClient;
			// Resets the view and starts an empty avatar map, so calling this again forgets
			// avatars tracked before.
			this.view.Reset();
			currentOnlineFriends = new Dictionary<string, GameObject>();
		}
		
		// Use this for initialization
		public void Start () {
		}

		public void OnEnable() {
			List<Model.Friend> presentFriends = this.gameRequestsManager.PresentFriends;
			
			// When PresentFriends is null nothing is drawn until the next OnPresentFriendsChanged
			// event.
			if(presentFriends != null) {
			    this.UpdateOnlineFriendsButton(presentFriends);
			}

			this.RegisterForInAppNotifications();
		}

		public void OnDisable() {
			this.UnregisterForInAppNotifications();
		}

		private void RegisterForInAppNotifications() {
			notifications.OnInAppNotification += Notifications_OnInAppNotification;
			gameRequestsManager.OnPresentFriendsChanged += GameRequestsManager_OnPresentFriendsChanged;
		}
		
		private void UnregisterForInAppNotifications() {
			notifications.OnInAppNotification -= Notifications_OnInAppNotification;
			gameRequestsManager.OnPresentFriendsChanged -= GameRequestsManager_OnPresentFriendsChanged;
		}

		private void GameRequestsManager_OnPresentFriendsChanged(List<Model.Friend> friends) {
			Debug.LogFormat("{0} friend(s) are present.", friends.Count);
			this.UpdateOnlineFriendsButton(friends);
		}

		private void Notifications_OnInAppNotification(JSONObject notification) {
			var notificationType = notification.GetString ("type");
			// Notification types other than "new_friend" are ignored.
			if (notificationType.Equals ("new_friend")) {
				var friendJson = notification.GetObject ("user");
				var newFriend = Model.Friend.ParseFriendJson (friendJson);
				// This is hacky, but quite OK in this case.
				if (!newFriend.Status.Equals ("offline")) {
					Debug.Log("1 new friend detected. Showing as online.");
					// Get online list again, because a refresh message could have happened while we were waiting.
					var friendsList = gameRequestsManager.PresentFriends;
					// The new friend is appended to the current present list before everything is
					// redrawn from it.
					friendsList.Add(newFriend);
					this.UpdateOnlineFriendsButton(friendsList);
				}
			}
		}
		
		private void UpdateOnlineFriendsButton(List<Model.Friend> friends) {
			// True only if no avatars were shown before this update; below it limits ShowButton to
			// a change from zero friends and HideButton to a change to zero.
			var showButtonWhenNeeded = currentOnlineFriends.Count == 0;
			var index = 0;
			var count = friends.Count;
			// Materialized with ToList before the loop, because removing entries from the
			// dictionary while enumerating it would throw.
			var currentOnlineFriendsThatAreNotOnline = currentOnlineFriends
				.Where(currentOnlineFriend => !friends.Exists(friend => friend.UserId == currentOnlineFriend.Key))
				.ToList();
			
			foreach (var pair in currentOnlineFriendsThatAreNotOnline) {
				currentOnlineFriends.Remove(pair.Key);
				view.RemoveAvatar(pair.Value);
			}
			
			// Friends that already have avatars take positions 0 to k-1 in list order, and the
			// second loop gives the new friends the remaining positions after them.
			foreach (var friend in friends) {
				GameObject onlineFriendAvatar;
				var exists = currentOnlineFriends.TryGetValue(friend.UserId, out onlineFriendAvatar);
				if (exists) {
					view.MoveAvatar(onlineFriendAvatar, CalculateAvatarXRelativePosition(index, count));
					UpdateAvatarImage(friend, onlineFriendAvatar);
					index++;
				}
			}
			
			foreach (var friend in friends) {
				var exists = currentOnlineFriends.ContainsKey(friend.UserId);
				if (!exists) {
					AddFriend(friend, index, count);
					index++;
				}
			}
			
			UpdateLabel(count);
			
			// If the server gets restarted or a bad internet connection disconnects us, we will get a refresh messages with empty list, even though the button may be visible.
			if(count > 0 && showButtonWhenNeeded != false) {
				view.ShowButton();
			}else if(count == 0 && !showButtonWhenNeeded) {
				view.HideButton();
			}
		}
		
		void AddFriend(Model.Friend friend, int index, int count) {
			var avatar = prefabInstantiator(OnlineFriendAvatarPrefab);
			UpdateAvatarImage(friend, avatar);
			view.AddAvatar(avatar, CalculateAvatarXRelativePosition(index, count));
			currentOnlineFriends.Add(friend.UserId, avatar);
		}

		void UpdateAvatarImage(Model.Friend friend, GameObject onlineFriendAvatar) {
			var avatarImage = onlineFriendAvatar.GetComponentInChildren<ImageWithSeparateAlpha>();
			// The coroutine runs on this component; the sprite is set only if the prefab has an
			// ImageWithSeparateAlpha child, and failures are only logged.
			this.StartCoroutine(avatarClient.UpdateSpriteWithAvatar(friend.UserId, null, delegate(Sprite sprite) {
				if(avatarImage != null) {
					avatarImage.sprite = sprite;
				}
			}, delegate(string errorMessage) {
				Debug.LogWarning("Could not update avatar image for online friend: " + errorMessage);
			}));
		}
		
		void UpdateLabel(int count) {
			string labelText;
			// Singular wording only for exactly 1; zero gives "0 friends online".
			if (count == 1) {
				labelText = "1 friend online";
			}
			else {
				labelText = count + " friends online";
			}
			view.SetLabelText(labelText);
		}

		float CalculateAvatarXRelativePosition(int index, int count)
		{
			// Spreads avatars over 0.08 to 0.92 of the width: with count 3, indexes 0, 1 and 2
			// give 0.29, 0.50 and 0.71.
			return 0.080f + (0.840f * ((index + 1f) / (count + 1f)));
		}
	}
}
