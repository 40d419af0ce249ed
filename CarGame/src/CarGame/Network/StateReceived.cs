/*
 * Delegate type for handlers that receive a CarState from the CarGame.Car.GameState namespace.
 */
using CarGame.Car.GameState;

namespace CarGame.Network
{
    public delegate void StateReceived(CarState carState);
}
