/*
 * Screen for a player with no friends: back reports false to CompletionHandler, and add-user opens
 * AddFriendViewController with the same container, prefab and handler.
 */
using UnityEngine;

namespace CarGame.ViewControllers
{
	public class NoFriendsViewController : MonoBehaviour {

		public GameObject AddFriendPrefab;
		public GameObject GuiContainer;
		public System.Action<bool> CompletionHandler;
		
		// Use this for initialization
		public void Start ()
		{
		}

		public void BackTapped() {
			CompletionHandler(false);
		}

		public void AddUserTapped() {
			AddFriendViewController.Show (GuiContainer, AddFriendPrefab, CompletionHandler);
		}
	}
}
