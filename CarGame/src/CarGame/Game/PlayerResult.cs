namespace CarGame.Game
{
  /// <summary>
  /// One player's result in a race, as RaceResults keeps it.
  /// </summary>
  public class PlayerResult
  {
    public PlayerResult(string userId, string username, float raceTime, bool isLocalPlayer)
    {
      UserId = userId;
      Username = username;
      RaceTime = raceTime;
      IsLocalPlayer = isLocalPlayer;
    }

    public string UserId { get; private set; }

    public string Username { get; private set; }

    /// <summary>
    /// Seconds from the start to the finish line.
    /// </summary>
    public float RaceTime { get; private set; }

    public bool IsLocalPlayer { get; private set; }

    /// <summary>
    /// 1 for the fastest finished player, 0 for a player who did not finish.
    /// </summary>
    public int Position { get; internal set; }
  }
}
