/*
 * Runs the multiplayer end-of-race sequence: enabling the object shows the trophy animation, and
 * its finish event swaps in the race result screen and may add a rating dialog. SetRaceResults
 * must run before the trophy finishes, because the results are stored for that handler and the
 * trophy reads the XP values from it.
 */
using CarGame.Model;
using CarGame.UI;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using CarGame.Settings;
using CarGame.Game;
using CarGame.Sound;

namespace CarGame.ViewControllers
{
	public class MultiplayerEndOfGameViewController : MonoBehaviour
	{
		public MultiplayerTrophyViewController Trophy;
		public MultiplayerRaceResultViewController RaceResult;
		public GameObject RatingDialogPrefab;

		private RaceResults raceResults;
		
		public void Awake()
		{

		}

		public void OnEnable()
		{
			// Subscribed on enable and removed on disable, so a hidden screen ignores trophy
			// events.
			Trophy.OnFinished += OnTrophyFinished;
			Trophy.gameObject.SetActive(true);
		}
		
		public void OnDisable()
		{
			Trophy.OnFinished -= OnTrophyFinished;
		}
        
		public void SetRaceResults(RaceResults raceResults, int initialXP, int bonusXP)
        {
            BitAnalytics.Instance.LogScreen("MultiplayerEndOfGame");

			this.raceResults = raceResults;

			Trophy.InitialXP = initialXP;
			Trophy.PlayerPosition = raceResults.GetPositionOfLocalPlayer();
			Trophy.PositionXP = raceResults.GetXPForLocalPlayer();
			Trophy.BonusXP = bonusXP;
		}
		
		private void OnTrophyFinished()
		{
			Trophy.gameObject.SetActive(false);

			MenuMusicPlayer.Instance.Play();

			RaceResult.RaceResults = raceResults;
			RaceResult.gameObject.SetActive(true);

			// Uses the position stored on the trophy in SetRaceResults.
			if (StoreRating.Instance.ShouldShowRatingDialog(Trophy.PlayerPosition))
			{
				StartCoroutine(ShowRatingDialog());
			}
		}

		private IEnumerator ShowRatingDialog()
		{
			// The half-second delay lets the result screen appear before the dialog.
			yield return new WaitForSeconds(0.5f);
			GameObject dialog = Instantiate(RatingDialogPrefab);
			// Passing false keeps the prefab's local layout under this object rather than its
			// world position.
			dialog.transform.SetParent(transform, false);
		}
	}
}
