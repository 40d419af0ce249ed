/*
 * Builds the leaderboard screen's level list and passes level choices on to the leaderboard
 * controller. Awake wires real scene components through SetDependencies, which can also be called
 * directly with substitutes. Start then fills the list with one toggle button per level from the
 * repository and shows the leaderboard for the first level, the same one whose button it
 * preselects.
 */
using CarGame.Model;
using CarGame.UI;
using CarGame.Views;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	[RequireComponent(typeof(LeaderboardMenuView))]
	public class LeaderboardMenuViewController : MonoBehaviour
	{
		public ShortSceneryButton ShortSceneryButtonPrefab;
		public ToggleGroup ToggleGroup;

		private ILeaderboardMenuView view;
		private ILeaderboardViewController leaderboard;
		private MenuViewController menuViewController;
		/// <summary>
		/// Factory for level buttons; Awake supplies one that instantiates
		/// ShortSceneryButtonPrefab, so the list code never touches the prefab directly.
		/// </summary>
		private Func<IShortSceneryButton> instantiatePrefabFunc;

		public void Awake()
		{
			SetDependencies(
				GetComponent<LeaderboardMenuView>(),
				GetComponentInChildren<LeaderboardViewController>(),
				FindObjectOfType<MenuViewController>(),
				() => Instantiate(ShortSceneryButtonPrefab)
			);
		}

		public void SetDependencies(ILeaderboardMenuView view, ILeaderboardViewController leaderboard, MenuViewController menuViewController, Func<IShortSceneryButton> instantiatePrefabFunc)
		{
			this.view = view;
			this.leaderboard = leaderboard;
			this.menuViewController = menuViewController;
			this.instantiatePrefabFunc = instantiatePrefabFunc;
		}

		public void Start()
		{
			CreateListOfLevels();

			List<LevelDescription> allDescriptions = LevelDescriptionRepository.Instance.GetAllDescriptions();
			// Assumes the repository returns at least one level; index 0 is the level whose button
			// CreateListOfLevels preselects.
			LevelDescription mostRecommendedLevel = allDescriptions[0];
			leaderboard.ShowForLevel(mostRecommendedLevel);
		}

		public void OnBackTapped()
		{
			menuViewController.GoToHome();
		}

		private void CreateListOfLevels()
		{
			// Clearing first means a second call rebuilds the list instead of appending duplicate
			// buttons.
			view.ClearLevelList();

			var allLevels = LevelDescriptionRepository.Instance.GetAllDescriptions();
			for (var i = 0; i < allLevels.Count; ++i)
			{
				LevelDescription level = allLevels[i];

				var sceneryButton = instantiatePrefabFunc();
				sceneryButton.SetLevelDescription(level);
				sceneryButton.OnSelected += OnLevelSelected;
				// Joining the shared ToggleGroup keeps the level buttons mutually exclusive.
				sceneryButton.SetToggleGroup(ToggleGroup);

				if (i == 0)
				{
					// Preselect first item
					sceneryButton.Select();
				}

				view.AddLevelButton(sceneryButton);
			}
		}

		private void OnLevelSelected(LevelDescription level)
		{
			leaderboard.ShowForLevel(level);
		}
	}
}
