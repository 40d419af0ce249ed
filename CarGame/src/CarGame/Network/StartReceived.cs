/*
 * Delegate type for handlers that receive a start time as a DateTime.
 */
namespace CarGame.Network
{
    public delegate void StartReceived(System.DateTime timeOfStart);
}
