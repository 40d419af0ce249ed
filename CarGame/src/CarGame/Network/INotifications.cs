/*
 * Events for in-app notifications carrying a JSON object, and for reconnection.
 */
using Boomlagoon.JSON;

namespace CarGame.Network
{
    public interface INotifications
    {
        event System.Action<JSONObject> OnInAppNotification;
        event System.Action OnReconnected;
    }
}
