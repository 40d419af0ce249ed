/*
 * Loads and shows one level's leaderboard of a chosen type (all-time, weekly or friends) from a
 * REST API, and remembers the last chosen type in settings. ShowForLevel sets the level and reads
 * the saved type. LoadLeaderboard then either serves the result from a per-type cache or sends a
 * request tagged with an id, and callbacks whose id no longer matches the pending one are dropped.
 * The cache holds only the current level's results, and taps on the type buttons are refused while
 * a request is pending.
 */
using System.Collections.Generic;
using UnityEngine;

using CarGame.Model;
using CarGame.Network;
using CarGame.Settings;
using CarGame.UI;
using CarGame.Views;

using Object = UnityEngine.Object;
using Boomlagoon.JSON;

namespace CarGame.ViewControllers
{
	public class LeaderboardViewController : MonoBehaviour, ILeaderboardViewController
	{
		private const string HeadingPrefix = "Leaderboard - ";

		private LeaderboardType currentLeaderboardType;
		private string currentRestApiCallId;
		private LevelDescription currentLevel = LevelDescription.None;
		private ILeaderboardView view;
		private IRestApi restApi;
		private ISettings settings;
		/// <summary>
		/// Results keyed by type for currentLevel only; ShowForLevel empties it when the level
		/// changes.
		/// </summary>
		private IDictionary<LeaderboardType, JSONObject> cache = new Dictionary<LeaderboardType, JSONObject>();

		public void Awake()
		{
			SetDependencies(GetComponent<LeaderboardView>(), RestApi.Instance, new Settings.Settings());
		}

		public void SetDependencies(ILeaderboardView view, IRestApi restApi, ISettings settings)
		{
			this.view = view;
			this.restApi = restApi;
			this.settings = settings;
		}

		public void Start()
		{
			view.ClearList();
			view.SetPlayerCountText(string.Empty);
			view.SetErrorText(string.Empty);
			view.ShowWaitingIndicator(true);
		}

		public void OnDestroy()
		{
			// Nulling the view lets the success callback detect that the scene went away.
			this.view = null;
		}

		public void ShowForLevel(LevelDescription level)
		{
			// Showing the same level again keeps its cached types, so switching back to a type
			// that is already loaded needs no new request.
			if (!level.Equals(currentLevel))
			{
				// Clear cache for previous level
				cache.Clear();
			}

			currentLevel = level;
			view.SetHeadingText(HeadingPrefix + level.Name);
			SelectLeaderboardFromSettings();
			LoadLeaderboard();
		}

		public void OnAllTimeTapped()
		{
			SwitchLeaderboardType(LeaderboardType.Global);
		}

		public void OnWeeklyTapped()
		{
			SwitchLeaderboardType(LeaderboardType.Weekly);
		}

		public void OnFriendsTapped()
		{
			SwitchLeaderboardType(LeaderboardType.Friends);
		}

		private void SwitchLeaderboardType(LeaderboardType leaderboardType)
		{
			// A non-null id means a request is in flight; re-highlighting from settings keeps the
			// buttons on the type that is still loading.
			if (currentRestApiCallId != null)
			{
				// Ignore new request until old request is finished
				SelectLeaderboardFromSettings();
				return;
			}

			currentLeaderboardType = leaderboardType;
			settings.SelectedLeaderboard = (int)currentLeaderboardType;

			LoadLeaderboard();
		}

		private void LoadLeaderboard()
		{
			if (currentLevel.Equals(LevelDescription.None))
			{
				return;
			}

			view.ClearList();
			view.SetErrorText(string.Empty);
			view.SetPlayerCountText(string.Empty);

			bool cacheHasData = cache.ContainsKey(currentLeaderboardType);
			if (cacheHasData)
			{
				UpdateViewFromJsonResult(cache[currentLeaderboardType]);
				return;
			}

			view.ShowWaitingIndicator(true);

			// The id joins level id and type name, so level id "3" with Weekly gives "3Weekly". A
			// later call overwrites currentRestApiCallId, and this request's callbacks are then
			// ignored.
			string thisRestApiCallId = currentLevel.Id + currentLeaderboardType.ToString();
			currentRestApiCallId = thisRestApiCallId;
			// Captured in a local so the result is cached under the type this request asked for,
			// even if currentLeaderboardType changes meanwhile.
			LeaderboardType leaderboardType = currentLeaderboardType;
			restApi.GetLeaderboard(
				currentLeaderboardType,
				currentLevel.Id,
				jsonObject =>
				{
					if (view == null)
					{
						// Scene changed while waiting for HTTP call to finish
						return;
					}

					if (thisRestApiCallId.Equals(currentRestApiCallId))
					{
						view.ShowWaitingIndicator(false);
						currentRestApiCallId = null;

						UpdateViewFromJsonResult(jsonObject);
						// Removing first keeps Add from throwing when the key is already present.
						cache.Remove(leaderboardType);
						cache.Add(leaderboardType, jsonObject);
					}
				},
				errorMessage =>
				{
					if (thisRestApiCallId.Equals(currentRestApiCallId))
					{
						// Connection errors are only shown to the user; any other error is also
						// logged.
						if(!errorMessage.Equals(Messages.ConnectionError))
						{
							Debug.LogError("Error when updating leaderboard " + currentLeaderboardType + " for " + currentLevel.Name + ": " + errorMessage);
						}

						currentRestApiCallId = null;
						if (view != null)
						{
							view.ShowWaitingIndicator(false);
							view.SetErrorText(errorMessage);
						}
					}
				}
			);
		}

		private void UpdateViewFromJsonResult(JSONObject jsonObject)
		{
			int totalNumberOfEntries = Mathf.RoundToInt((float)jsonObject["total_number_of_entries"].Number);
			SetPlayerCountLabel(totalNumberOfEntries);
			string currentUserId = settings.UserId;

			var entries = jsonObject["entries"].Array;
			foreach (var entry in entries)
			{
				int position = Mathf.RoundToInt((float)entry.Obj["position"].Number);
				// The user id arrives as a JSON number and is compared as text with
				// settings.UserId to mark the player's own row.
				string user_id = entry.Obj["user_id"].Number.ToString();

				// It is assumed that 'username' is not null, because there are dedicated API calls to
				// create and/or update the username.
				string username = entry.Obj["username"].Str;
				double time = entry.Obj["time"].Number;
				view.AddListItem(position + ".", username, RaceTime.FormatTime((float)time), user_id == currentUserId);
			}
		}

		private void SelectLeaderboardFromSettings()
		{
			// The stored int is cast straight to the enum; a value matching none of the three
			// cases highlights no button.
			currentLeaderboardType = (LeaderboardType)settings.SelectedLeaderboard;
			switch (currentLeaderboardType)
			{
				case LeaderboardType.Global:
					view.HighlightAllTimeButton();
					break;
				case LeaderboardType.Weekly:
					view.HighlightWeeklyButton();
					break;
				case LeaderboardType.Friends:
					view.HighlightFriendsButton();
					break;
			}
		}

		private void SetPlayerCountLabel(int totalNumberOfEntries)
		{
			if (totalNumberOfEntries == 0)
			{
				view.SetPlayerCountText(string.Empty);
				return;
			}

			// 1 gives "1 player" and 12 gives "12 players"; 0 is handled above with an empty
			// label.
			view.SetPlayerCountText(string.Format("{0:D} player{1}", totalNumberOfEntries, (totalNumberOfEntries <= 1) ? string.Empty : "s"));
		}
	}
}
