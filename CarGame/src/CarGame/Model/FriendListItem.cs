/*
 * The common shape of friend list rows. ToString gives the username for display.
 */
namespace CarGame.Model
{
	public class FriendListItem
	{
		public string Username { get; protected set; }
		public string UserId { get; protected set; }
		public string Status { get; protected set; }

		public virtual void MarkAsOffline() {}

		public virtual void MarkAsOnline() {}

		public override string ToString()
		{
			return Username;
		}
	}
}
