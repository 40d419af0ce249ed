/*
 * Delegate type for handlers told a username and whether that user is ready for a rematch.
 */
namespace CarGame.Network
{
    public delegate void RematchReadyReceived(bool ready, string username);
}
