/*
 * A friend entry built from JSON. Its status toggles between online and offline.
 */
using Boomlagoon.JSON;

namespace CarGame.Model
{
	public class Friend : FriendListItem
	{
		public Friend(string userId, string username, string status)
		{
			UserId = userId;
			Username = username;
			Status = status;
		}

		public static Friend ParseFriendJson(JSONObject friendAsJson)
		{
			// The numeric id is turned into a string, and "presence" becomes Status.
			return new Friend(friendAsJson.GetNumber("id").ToString(),
								friendAsJson.GetString("username"),
								friendAsJson.GetString("presence"));
    	}

		public override void MarkAsOffline()
		{
			Status = "offline";
		}

		public override void MarkAsOnline()
		{
			Status = "online";
		}
	}
}
