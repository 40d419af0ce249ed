using System;
using System.Collections;
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Network
{
    /// <summary>
    /// The client of the in-app notification (IAN) server. It connects through the CarGameServer
    /// on the same object, whose host and port ServerManager sets, signs in with the access token
    /// and raises every frame it receives as an in-app notification. CarGameServer hands every
    /// result back on the main thread, so the events are raised there too.
    /// </summary>
    [RequireComponent(typeof(CarGameServer))]
    public class Notifications : MonoBehaviour, INotifications
    {
        private const float ReconnectDelayInSeconds = 10f;

        public event Action<JSONObject> OnInAppNotification;
        public event Action OnReconnected;

        private ICarGameServer server;

        /// <summary>
        /// Counts the connections started; a callback or a pending reconnect of an older
        /// connection sees another number and does nothing.
        /// </summary>
        private int connection;

        public void Awake()
        {
            server = GetComponent<ICarGameServer>();
        }

        public void ConnectToServer()
        {
            var thisConnection = ++connection;
            Action<Exception> errorCallback = err => HandleError(thisConnection, err);
            server.Connect(() =>
            {
                if (thisConnection != connection)
                {
                    return;
                }

                Debug.Log("Connected to notification server.");
                // The sign-in is the first frame on the connection:
                // {"type":"auth","access_token":"..."}.
                var auth = new JSONObject();
                auth.Add("type", "auth");
                auth.Add("access_token", new Settings.Settings().AccessToken);
                server.SendObject(auth, () =>
                {
                    // Raised for every connection, the first one included: GameRequestsManager loads
                    // a new user's data, and data a failed start-up load missed, when it comes.
                    if (thisConnection == connection && OnReconnected != null)
                    {
                        OnReconnected();
                    }
                }, errorCallback);

                ReadNotification(thisConnection);
            }, errorCallback);
        }

        public void Disconnect()
        {
            // Later callbacks and a pending reconnect of the closed connection are ignored.
            connection++;
            server.Disconnect();
        }

        /// <summary>
        /// Keeps one read in flight: the next read is started before the notification is raised,
        /// so a failing handler does not stop the reading.
        /// </summary>
        private void ReadNotification(int thisConnection)
        {
            server.ReceiveObject(notification =>
            {
                if (thisConnection != connection)
                {
                    return;
                }

                ReadNotification(thisConnection);
                if (notification != null && OnInAppNotification != null)
                {
                    OnInAppNotification(notification);
                }
            }, err => HandleError(thisConnection, err));
        }

        private void HandleError(int thisConnection, Exception err)
        {
            if (thisConnection != connection)
            {
                return;
            }

            Debug.LogWarningFormat("Notification server connection failed. Reconnecting in {0} seconds. Error was: {1}", ReconnectDelayInSeconds, err);
            Disconnect();
            StartCoroutine(ReconnectAfterDelay(connection));
        }

        private IEnumerator ReconnectAfterDelay(int closedConnection)
        {
            yield return new WaitForSeconds(ReconnectDelayInSeconds);
            if (closedConnection == connection)
            {
                ConnectToServer();
            }
        }
    }
}
