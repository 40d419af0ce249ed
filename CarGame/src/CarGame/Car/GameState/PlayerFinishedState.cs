/*
 * Holds the result recorded when a player finishes: longest jump, air time, top speed, elapsed
 * time and username, each read only if its key is present.
 */
using Boomlagoon.JSON;

namespace CarGame.Car.GameState
{
	public class PlayerFinishedState : ReplayState
	{
		public override string Type {
			get { return "player_finished"; }
		}
		public float LongestJump { get; set; }
		public float AirTime { get; set; }
		public float TopSpeed { get; set; }
		public string Username { get; set; }
		public float Elapsed { get; set; }
		
		public static PlayerFinishedState FromJson(JSONObject json)
		{
			PlayerFinishedState playerFinishedState = new PlayerFinishedState();
			playerFinishedState.LongestJump = GetNumberIfKeyExist(json, "LongestJump");
			playerFinishedState.AirTime = GetNumberIfKeyExist(json, "AirTime");
			playerFinishedState.TopSpeed = GetNumberIfKeyExist(json, "TopSpeed");
			playerFinishedState.Username = GetStringIfKeyExist(json, "Username");
			playerFinishedState.Elapsed = GetNumberIfKeyExist(json, "Elapsed");
			return playerFinishedState;
		}

		/// <summary>
		/// An absent number becomes NaN. The replay test checks for this with float.IsNaN and skips
		/// any value that was not recorded.
		/// </summary>
		private static float GetNumberIfKeyExist(JSONObject json, string key)
		{
			if (json.ContainsKey(key))
			{
				return (float) json.GetNumber(key);
			}
			return float.NaN;
		}
		
		/// <summary>
		/// An absent string becomes null.
		/// </summary>
		private static string GetStringIfKeyExist(JSONObject json, string key)
		{
			if (json.ContainsKey(key))
			{
				return json.GetString(key);
			}
			return null;
		}
	}
}
