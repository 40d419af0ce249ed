/*
 * Loads a ghost resource as text and parses it as JSON. It reads the level checksum from the
 * "meta" object, then turns each element of the "replay" array, in order, into a ReplayState.
 */
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Car.GameState
{
	/// <summary>
	/// Reads Car States from a ghost file.
	/// </summary>
	public class GhostFileReader
	{
		public Replay ReadFile(string resourceName)
		{
			TextAsset ghostFile = Resources.Load(resourceName) as TextAsset;
			return ReadFile(ghostFile);
		}
		
		public Replay ReadFile (TextAsset ghostFile)
		{
			Replay result = new Replay ();
			
			JSONObject ghostFileObject = JSONObject.Parse (ghostFile.text);
			JSONObject meta = ghostFileObject.GetObject("meta");
			result.LevelChecksum = meta.GetString("level_checksum");

			JSONArray replays = ghostFileObject.GetArray("replay");
			
			// States gets one slot per replay element, so an empty array gives an empty States.
			result.States = new ReplayState[replays.Length];
			for (int i = 0; i < result.States.Length; i++) {
				JSONValue json = replays [i];
				result.States [i] = ReplayState.FromJson(json.Obj);
			}
			
			return result;
		}
	}
}
