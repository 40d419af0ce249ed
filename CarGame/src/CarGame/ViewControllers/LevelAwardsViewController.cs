/*
 * Shows the player's name, avatar and rank, and the awards still ahead. Each time the object is
 * enabled it adds either a single game-completed cell, when the player is at max level, or one
 * award cell per remaining level. Each disable destroys every cell created, so the next enable
 * starts from an empty list.
 */
using System.Collections;
using System.Collections.Generic;
using CarGame.UI;
using CarGame.Network;
using CarGame.Settings;
using CarGame.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	public class LevelAwardsViewController : MonoBehaviour
	{
		public GameObject ContentView;
		public ImageWithSeparateAlpha AvatarImage;
		public Text PlayerNameText;
		public Text RankText;
		public GameObject LevelAwardCellPrefab;
		public GameObject GameCompletedCellPrefab;
		private ISettings settings;
		/// <summary>
		/// Tracks the created cells so OnDisable can destroy them.
		/// </summary>
		private List<GameObject> levelCells;

		public void Awake()
		{
			settings = new Settings.Settings();
			levelCells = new List<GameObject>();
		}

		public void OnEnable()
		{
			DownloadAvatar();
			PlayerNameText.text = settings.Username;
			int xp = settings.ExperiencePoints;

			if (ExperiencePoints.HasReachedMaxLevel(xp))
			{
				GameObject cell = Instantiate(GameCompletedCellPrefab);
				cell.transform.SetParent(ContentView.transform, false);

				levelCells.Add(cell);
			}
			else
			{
				StartCoroutine(PopulateLevelCells(xp));
			}

			RankText.text = ExperiencePoints.GetRank(ExperiencePoints.GetLevelForXP(xp));
		}

		public void OnDisable()
		{
			foreach (var levelCell in levelCells)
			{
				Destroy(levelCell);
			}

			levelCells.Clear();
		}

		private IEnumerator PopulateLevelCells(int xp)
		{
			// Starts at the level after the player's current one and runs through MaxLevel
			// inclusive, creating one cell per frame.
			int level = ExperiencePoints.GetLevelForXP(xp) + 1;
			while (level <= ExperiencePoints.MaxLevel)
			{
				GameObject cell = Instantiate(LevelAwardCellPrefab);
				cell.name = "Award for level " + level;
				cell.transform.SetParent(ContentView.transform, false);

				// For example, with 250 XP and a base of 300 for the level, the cell asks for 50
				// more points.
				int remaining = ExperiencePoints.GetBaseXPForLevel(level) - xp;
				cell.GetComponent<LevelAwardCellViewController>().ShowAwardForLevel(level, remaining);
				levelCells.Add(cell);

				yield return null;
				++level;
			}
		}

		private void DownloadAvatar()
		{
			// Without a user id there is nothing to request, so the placeholder avatar stays.
			if(string.IsNullOrEmpty(settings.UserId))
			{
				Debug.Log("User ID does not exist, so we keep the placeholder avatar and skip downloading from server.");
				return;
			}

			StartCoroutine(AvatarClient.Instance.UpdateSpriteWithAvatar(settings.UserId, settings.Username,
				sprite => {
					// Checked because the image may be destroyed before the download finishes.
					if (AvatarImage != null)
					{
						AvatarImage.sprite = sprite;
					}
				},
				errorMessage => {
					Debug.LogWarning("Could not update avatar image for Level Awards view: " + errorMessage);
				},
				null));
		}
	}
}
