/*
 * Delegate type for handlers that receive the DateTime of a race timeout.
 */
namespace CarGame.Network
{
    public delegate void RaceTimeoutReceived(System.DateTime time);
}
