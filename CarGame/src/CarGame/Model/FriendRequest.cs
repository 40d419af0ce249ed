/*
 * A pending friend request that keeps the request id. Its status is fixed at creation.
 */
namespace CarGame.Model
{
	public class FriendRequest : FriendListItem
	{
		public FriendRequest(ulong requestId, string username, string userId)
		{
			RequestId = requestId;
			Username = username;
			UserId = userId;
			Status = "request sent";
		}
		
		public ulong RequestId { get; private set; }
	}
}
