/*
 * Callback-based contract for a connection that connects, disconnects, and sends and receives JSON
 * objects, with an adjustable timeout. Each operation reports failure through an exception
 * callback.
 */
using Boomlagoon.JSON;

namespace CarGame.Network
{
    public interface ICarGameServer
    {
        void Connect(System.Action callback, System.Action<System.Exception> errorCallback);

        void Disconnect();

        void SendObject(JSONObject obj, System.Action callback, System.Action<System.Exception> errorCallback);

        void ReceiveObject(System.Action<JSONObject> callback, System.Action<System.Exception> errorCallback);

        void SetTimeout(int timeoutInMilliseconds);

        void RestoreDefaultTimeout();
    }
}
