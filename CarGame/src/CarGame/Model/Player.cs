/*
 * Mutable value-type record of a player's ids, car, wheel and chat-view flag.
 */
namespace CarGame.Model
{
    public struct Player
    {
        public string UserId;

        public string Username;

        public CarDescription CarDescription;

        public string WheelId;

        public bool IsInChatView;
    }
}
