/*
 * Manual test hooks for menu buttons: each method logs which button was clicked to the console and
 * shows a modal dialog with an OK button that carries the same text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI.Test
{
	public class ModalDialogManualTestHelper : MonoBehaviour
	{
		public void ClickedPlay()
		{
			Debug.Log("Play was clicked");
			ModalDialog.ShowModalDialogWithOkButton("Play was clicked");
		}

		public void ClickedSettings()
		{
			Debug.Log("Settings was clicked");
			ModalDialog.ShowModalDialogWithOkButton("Settings was clicked");
		}

		public void ClickedGarage()
		{
			Debug.Log("Garage was clicked");
			ModalDialog.ShowModalDialogWithOkButton("Garage was clicked");
		}

		public void ClickedLeaderboard()
		{
			Debug.Log("Leaderboard was clicked");
			ModalDialog.ShowModalDialogWithOkButton("Leaderboard was clicked");
		}
	}
}
