/*
 * Exposes pending invites, pending friend requests and present friends as lists, and pairs each
 * with an event that carries a list of the same element type.
 */
using System.Collections.Generic;
using CarGame.Model;

namespace CarGame
{
    public interface IGameRequestsManager
    {
        event System.Action<List<Invite>> OnInvitationsChanged;

        event System.Action<List<FriendRequest>> OnFriendRequestsChanged;

        event System.Action<List<Friend>> OnPresentFriendsChanged;

        List<FriendRequest> PendingFriendRequests { get; }

        List<Invite> PendingInvites { get; }

        List<Friend> PresentFriends { get; }
    }
}
