/*
 * Base for replay entries. FromJson picks the subclass by its "Type" string, which matches each
 * subclass's Type property.
 */
using System;
using Boomlagoon.JSON;
using UnityEngine.Assertions;

namespace CarGame.Car.GameState
{
	public abstract class ReplayState
	{
		public abstract string Type{ get; }
		
		public static ReplayState FromJson(JSONObject json)
		{
			string type = json.GetString("Type");
			if (type.Equals ("state"))
			{
				return CarState.FromJson(json);
			}
			if (type.Equals ("player_finished"))
			{
				return PlayerFinishedState.FromJson (json);
			}
			// Any other type string stops parsing with an AssertionException.
			string msg = "Unknown ReplayState type: \"" + type + "\".";
			throw new AssertionException(msg, msg);
		}
	}
}
