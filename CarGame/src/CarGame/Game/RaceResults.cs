using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CarGame.Game
{
  /// <summary>
  /// The results of one race, one per username, ordered by race time with the players who did not
  /// finish last.
  /// </summary>
  public class RaceResults
  {
    /// <summary>
    /// A race time of this or less means the player did not finish, as in VideoRecorder.
    /// </summary>
    private const float LongestTimeNotFinished = 0.01f;

    /// <summary>
    /// XP for the local player's position: nothing when not finished, then first to fourth place;
    /// later places get the fourth place's XP.
    /// </summary>
    private static readonly int[] XPForPosition = { 0, 350, 250, 150, 100 };

    private readonly List<PlayerResult> playerResults = new List<PlayerResult>();

    public RaceResults(string levelName)
    {
      LevelName = levelName;
    }

    public string LevelName { get; private set; }

    public IList<PlayerResult> PlayerResults
    {
      get { return playerResults; }
    }

    /// <summary>
    /// Replaces an earlier result of the same username.
    /// </summary>
    public void AddRaceTime(string userId, string username, float time, bool isLocal)
    {
      playerResults.RemoveAll(r => r.Username == username);
      playerResults.Add(new PlayerResult(userId, username, time, isLocal));
      SortAndNumber();
    }

    public void RemoveRaceTimeForLocalPlayer()
    {
      playerResults.RemoveAll(r => r.IsLocalPlayer);
      SortAndNumber();
    }

    /// <summary>
    /// 1 for first place; 0 when the local player did not finish or has no result.
    /// </summary>
    public int GetPositionOfLocalPlayer()
    {
      PlayerResult localResult = playerResults.Find(r => r.IsLocalPlayer);
      return localResult != null ? localResult.Position : 0;
    }

    public int GetXPForLocalPlayer()
    {
      return XPForPosition[Mathf.Min(GetPositionOfLocalPlayer(), XPForPosition.Length - 1)];
    }

    private static bool HasFinished(PlayerResult result)
    {
      return result.RaceTime > LongestTimeNotFinished;
    }

    private void SortAndNumber()
    {
      // OrderBy is a stable sort, so players who did not finish keep the order they came in.
      List<PlayerResult> sorted = playerResults.Where(HasFinished).OrderBy(r => r.RaceTime)
        .Concat(playerResults.Where(r => !HasFinished(r))).ToList();
      playerResults.Clear();
      playerResults.AddRange(sorted);
      for (int i = 0; i < playerResults.Count; i++)
      {
        playerResults[i].Position = HasFinished(playerResults[i]) ? i + 1 : 0;
      }
    }
  }
}
