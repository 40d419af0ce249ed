namespace CarGame.Car.GameState
{
	/// <summary>
	/// A reprisentation of the replay file, usually containing all carstate's of a completed race.
	/// </summary>
	public class Replay
	{
		public ReplayState[] States { get; set; }
		public string LevelChecksum { get; set; }
	}
}
