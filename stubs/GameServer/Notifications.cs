// Part of the stand-in for the game's servers: the in-app notification (IAN) server. It signs a
// client in with its access token and pushes that user's notifications over the frame connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CarGame.GameServer
{
    /// <summary>
    /// The client's first frame is {"type":"auth","access_token":"&lt;token&gt;"} (the sign-in frame
    /// shared with the game's Notifications class). After it the server pushes objects with a
    /// lowercase "type" (friend_request_created, friend_request_deleted, invitation_changed,
    /// invitation_deleted, presence, friend_changed, new_friend) and a {"type":"keepalive"} every
    /// KeepAliveSeconds. A user counts as online while one of its IAN connections is open.
    /// </summary>
    public sealed class NotificationServer
    {
        private readonly Store store;
        private readonly Logger log;
        private readonly int keepAliveSeconds;
        private readonly TlsFrameListener listener;
        private readonly Dictionary<int, List<FrameConnection>> connectionsByUser = new Dictionary<int, List<FrameConnection>>();
        private Timer keepAlive;

        public NotificationServer(Store store, Logger log, X509Certificate2 certificate, int port, int keepAliveSeconds)
        {
            this.store = store;
            this.log = log;
            this.keepAliveSeconds = keepAliveSeconds;
            listener = new TlsFrameListener("IAN", port, certificate, log, HandleConnection);
        }

        public int Port => listener.Port;

        public void Start()
        {
            listener.Start();
            keepAlive = new Timer(_ => SendKeepAlives(), null, TimeSpan.FromSeconds(keepAliveSeconds), TimeSpan.FromSeconds(keepAliveSeconds));
        }

        public void Stop()
        {
            if (keepAlive != null)
            {
                keepAlive.Dispose();
            }
            listener.Stop();
        }

        /// <summary>Sends the notification to every IAN connection of the user (none when offline).</summary>
        public void Push(int userId, JsonObject notification)
        {
            List<FrameConnection> targets;
            lock (connectionsByUser)
            {
                List<FrameConnection> connections;
                if (!connectionsByUser.TryGetValue(userId, out connections))
                {
                    log.Line("IAN not pushed, user " + userId + " is not connected: " + notification.ToJsonString());
                    return;
                }
                targets = connections.ToList();
            }
            foreach (FrameConnection connection in targets)
            {
                // Each connection gets its own copy: a JsonNode can only have one parent.
                connection.Send((JsonObject)notification.DeepClone());
            }
        }

        /// <summary>
        /// Sets the user's presence and, when it changed, pushes {"type":"presence","user":{…}} to
        /// each friend. The caller holds store.Sync.
        /// </summary>
        public void SetPresence(UserRecord user, string presence)
        {
            if (user.Presence == presence)
            {
                return;
            }
            user.Presence = presence;
            store.Save();
            foreach (UserRecord friend in store.FriendsOf(user))
            {
                Push(friend.Id, new JsonObject { ["type"] = "presence", ["user"] = Store.UserJson(user) });
            }
        }

        private async Task HandleConnection(FrameConnection connection, CancellationToken cancellation)
        {
            JsonObject auth = await connection.ReadAsync(cancellation);
            if (auth == null)
            {
                return;
            }
            UserRecord user = null;
            if ((string)auth["type"] == "auth")
            {
                string token = auth["access_token"] is JsonValue value && value.TryGetValue(out string text) ? text : null;
                lock (store.Sync)
                {
                    user = store.FindUserByToken(token);
                }
            }
            if (user == null)
            {
                connection.Send(new JsonObject { ["type"] = "error", ["detail"] = "Invalid token." });
                return;
            }

            int userId = user.Id;
            lock (connectionsByUser)
            {
                List<FrameConnection> connections;
                if (!connectionsByUser.TryGetValue(userId, out connections))
                {
                    connections = new List<FrameConnection>();
                    connectionsByUser[userId] = connections;
                }
                connections.Add(connection);
            }
            log.Line("IAN #" + connection.Id + " signed in as user " + userId + " (" + user.Username + ")");
            lock (store.Sync)
            {
                SetPresence(user, "online");
            }

            try
            {
                // Nothing else is defined from the client; later frames are logged and ignored.
                while (await connection.ReadAsync(cancellation) != null)
                {
                }
            }
            finally
            {
                bool lastConnection;
                lock (connectionsByUser)
                {
                    List<FrameConnection> connections = connectionsByUser[userId];
                    connections.Remove(connection);
                    lastConnection = connections.Count == 0;
                    if (lastConnection)
                    {
                        connectionsByUser.Remove(userId);
                    }
                }
                if (lastConnection && !cancellation.IsCancellationRequested)
                {
                    lock (store.Sync)
                    {
                        UserRecord current = store.FindUser(userId);
                        if (current != null)
                        {
                            SetPresence(current, "offline");
                        }
                    }
                }
            }
        }

        private void SendKeepAlives()
        {
            List<FrameConnection> all;
            lock (connectionsByUser)
            {
                all = connectionsByUser.Values.SelectMany(c => c).ToList();
            }
            foreach (FrameConnection connection in all)
            {
                connection.Send(new JsonObject { ["type"] = "keepalive" });
            }
        }
    }
}
