/*
 * Holds one chat line and gives it value equality over all four string fields.
 */
using System;

namespace CarGame.Model
{
	public struct ChatMessage : IEquatable<ChatMessage>
	{
		public string UserId;
		public string Username;
		public string Message;
		public string Type;

		public ChatMessage(string userId, string username, string message, string type)
		{
			UserId = userId;
			Username = username;
			Message = message;
			Type = type;
		}

		public bool Equals(ChatMessage other)
		{
			return UserId == other.UserId &&
				Username == other.Username &&
				Message == other.Message &&
				Type == other.Type;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			// The exact type check means only a boxed ChatMessage can compare equal.
			if (obj.GetType() != typeof(ChatMessage)) return false;
			return Equals((ChatMessage)obj);
		}

		public override int GetHashCode()
		{
			// Null fields add 0, and equal messages always XOR to the same hash.
			return (UserId == null ? 0 : UserId.GetHashCode()) ^
				(Username == null ? 0 : Username.GetHashCode()) ^
				(Message == null ? 0 : Message.GetHashCode()) ^
				(Type == null ? 0 : Type.GetHashCode());
		}
	}
}
