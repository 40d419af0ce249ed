/*
 * Lobby server, key and inviter identity for a game invite.
 */
namespace CarGame.Model
{
	public class Invite
	{
		public string LobbyServer { get; set; }
		public string LobbyKey { get; set; }
		public string InviterUserId { get; set; }
		public string InviterUsername { get; set; }
	}
}
