using System;

namespace CarGame.Game
{
  /// <summary>
  /// Tells the cars and the HUD when the race starts, when the local player stops racing and when
  /// the game is finished. A plain object rather than a scene object, so it can still be reached
  /// from OnDestroy while a scene is unloaded.
  /// </summary>
  public class GameWorld
  {
    private static GameWorld instance;

    public event Action OnGameStarted;
    public event Action OnGameFinished;
    public event Action OnStopRacing;

    public static GameWorld Instance
    {
      get
      {
        if (instance == null)
        {
          instance = new GameWorld();
        }
        return instance;
      }
    }

    public void BroadcastGameStarted()
    {
      if (OnGameStarted != null)
      {
        OnGameStarted();
      }
    }

    public void BroadcastGameFinished()
    {
      if (OnGameFinished != null)
      {
        OnGameFinished();
      }
    }

    public void BroadcastStopRacing()
    {
      if (OnStopRacing != null)
      {
        OnStopRacing();
      }
    }
  }
}
