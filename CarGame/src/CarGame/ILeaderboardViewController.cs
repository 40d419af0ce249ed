/*
 * Contract for showing a leaderboard view for a given level description.
 */
using CarGame.Model;

namespace CarGame
{
	public interface ILeaderboardViewController
	{
		void ShowForLevel(LevelDescription level);
	}
}
