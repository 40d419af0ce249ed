// Part of the stand-in for the game's servers: the lobby server (quick play, friend lobbies, the
// race, reconnect, rematch and chat), read off the game's Lobby, LobbySession and view controllers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CarGame.GameServer
{
    /// <summary>
    /// A lobby goes Waiting → Countdown (countdown N…1, then lobby_closed) → Racing (player_ready,
    /// start, state, player_finished, race_timeout) → Finished (game_finished; rematch leads back to
    /// Countdown). A quick-play lobby starts its countdown when its first player is synchronized;
    /// a friend lobby when its host sends resume_lobby.
    /// </summary>
    public sealed class LobbyServer
    {
        private const int MaxPlayersPerLobby = 4;
        /// <summary>Seconds after lobby_closed to wait for every player_ready before starting with those ready.</summary>
        private const int ReadyTimeoutSeconds = 15;
        /// <summary>A race that nobody finishes ends this many seconds after its start.</summary>
        private const int MaxRaceSeconds = 300;
        /// <summary>Seconds given to the clients to change view after lobby_resumed or a rematch's connected.</summary>
        private const double ViewChangeSeconds = 1;
        /// <summary>
        /// The lobby's datetimes (ServerTime, StartTime, race_timeout's Time): ISO 8601 in UTC with
        /// milliseconds and a 'Z', invariant culture — the format shared with the game's
        /// JSONObjectExtensions.GetUtcDateTime.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        private readonly Store store;
        private readonly NotificationServer notifications;
        private readonly Logger log;
        private readonly ServerOptions options;
        private readonly TlsFrameListener listener;
        private readonly object gate = new object();
        private readonly List<RaceLobby> lobbies = new List<RaceLobby>();
        private readonly Random random = new Random();
        private Timer ticker;

        public LobbyServer(Store store, NotificationServer notifications, Logger log, X509Certificate2 certificate, ServerOptions options)
        {
            this.store = store;
            this.notifications = notifications;
            this.log = log;
            this.options = options;
            listener = new TlsFrameListener("LOBBY", options.LobbyPort, certificate, log, HandleConnection);
        }

        private enum Phase
        {
            Waiting,
            Countdown,
            Racing,
            Finished
        }

        public int Port => listener.Port;

        public void Start()
        {
            listener.Start();
            ticker = new Timer(_ => Tick(), null, 100, 100);
        }

        public void Stop()
        {
            if (ticker != null)
            {
                ticker.Dispose();
            }
            listener.Stop();
        }

        private sealed class LobbyPlayer
        {
            public FrameConnection Connection;
            public string UserId;
            public string Username;
            public bool KnownUser;
            public JsonObject CarConfig;
            public bool IsInChatView;
            public bool Ready;
            /// <summary>Has left the race or its results (disconnected); no longer waited for.</summary>
            public bool Left;
            public double? Elapsed;
            /// <summary>The reconnect token sent in start.</summary>
            public string Token;
            public bool WantsRematch;
        }

        private sealed class RaceLobby
        {
            public string Id;
            public bool IsFriendLobby;
            public int Generation;
            public LobbyPlayer Host;
            public List<LobbyPlayer> Players = new List<LobbyPlayer>();
            public string LevelName;
            public Phase Phase;
            public int CountdownValue;
            public DateTime NextCountdownAt;
            public DateTime ClosedAt;
            public DateTime? StartTime;
            public DateTime? Deadline;
        }

        /// <summary>One connection and the lobby place it holds, if any.</summary>
        private sealed class Session
        {
            public FrameConnection Connection;
            public RaceLobby Lobby;
            public LobbyPlayer Player;
        }

        private async Task HandleConnection(FrameConnection connection, CancellationToken cancellation)
        {
            var session = new Session { Connection = connection };
            try
            {
                JsonObject message;
                while ((message = await connection.ReadAsync(cancellation)) != null)
                {
                    lock (gate)
                    {
                        Handle(session, message, DateTime.UtcNow);
                    }
                }
            }
            finally
            {
                lock (gate)
                {
                    ConnectionEnded(session, DateTime.UtcNow);
                }
            }
        }

        private void Handle(Session session, JsonObject message, DateTime now)
        {
            string type = Text(message, "Type");
            if (type == "ping")
            {
                // Answered on every connection, also before connect (the client's benchmark).
                var pong = new JsonObject { ["Type"] = "ping" };
                if (message["Time"] != null)
                {
                    pong["Time"] = message["Time"].DeepClone();
                }
                pong["ServerTime"] = FormatTime(now);
                session.Connection.Send(pong);
                return;
            }
            if (type == "connect")
            {
                Connect(session, message, now);
                return;
            }

            RaceLobby lobby = session.Lobby;
            LobbyPlayer player = session.Player;
            if (lobby == null || player == null || player.Connection != session.Connection)
            {
                log.Line("LOBBY #" + session.Connection.Id + " '" + type + "' ignored: not in a lobby");
                return;
            }
            switch (type)
            {
                case "synchronized":
                    if (!lobby.IsFriendLobby && lobby.Phase == Phase.Waiting)
                    {
                        StartCountdown(lobby, now, 0);
                    }
                    break;
                case "car_config":
                    player.CarConfig = CarConfig(message);
                    Broadcast(lobby, PlayerList(lobby));
                    break;
                case "chat_message":
                    string text = Text(message, "Message") ?? "";
                    if (text.Length > 300)
                    {
                        text = text.Substring(0, 300);
                    }
                    // Everyone gets it, the sender too (the game shows only what comes back).
                    Broadcast(lobby, new JsonObject { ["Type"] = "chat_message", ["UserId"] = player.UserId, ["Username"] = player.Username, ["Message"] = text });
                    break;
                case "opened_chatview":
                case "closed_chatview":
                    player.IsInChatView = type == "opened_chatview";
                    Broadcast(lobby, PlayerList(lobby));
                    break;
                case "resume_lobby":
                    if (lobby.IsFriendLobby && player == lobby.Host && lobby.Phase == Phase.Waiting)
                    {
                        // The clients change view on lobby_resumed; the fresh player_list and the
                        // countdown follow a second later.
                        Broadcast(lobby, Message("lobby_resumed"));
                        StartCountdown(lobby, now, ViewChangeSeconds);
                    }
                    else
                    {
                        log.Line("LOBBY " + lobby.Id + ": resume_lobby from " + player.Username + " ignored");
                    }
                    break;
                case "player_ready":
                    if (lobby.Phase != Phase.Racing)
                    {
                        break;
                    }
                    player.Ready = true;
                    if (lobby.StartTime != null)
                    {
                        SendStart(lobby, player);
                    }
                    else if (AllReady(lobby))
                    {
                        StartRace(lobby, now);
                    }
                    break;
                case "state":
                    if (message["State"] is JsonObject)
                    {
                        var relayed = (JsonObject)message.DeepClone();
                        relayed["State"]["Username"] = player.Username;
                        Broadcast(lobby, relayed, player);
                    }
                    break;
                case "player_finished":
                    PlayerFinished(lobby, player, message, now);
                    break;
                case "rematch":
                    if (lobby.Phase == Phase.Finished)
                    {
                        player.WantsRematch = message["Ready"] is JsonValue ready && ready.TryGetValue(out bool wants) && wants;
                        Broadcast(lobby, new JsonObject { ["Type"] = "rematch", ["Username"] = player.Username, ["Ready"] = player.WantsRematch });
                        CheckRematch(lobby, now);
                    }
                    break;
                case "disconnected":
                    session.Lobby = null;
                    session.Player = null;
                    Leave(lobby, player, now);
                    player.Connection = null;
                    break;
                default:
                    log.Line("LOBBY #" + session.Connection.Id + " unknown type '" + type + "' ignored");
                    break;
            }
        }

        private void Connect(Session session, JsonObject message, DateTime now)
        {
            if (session.Player != null)
            {
                // A second connect on the same connection starts over.
                LobbyPlayer old = session.Player;
                RaceLobby oldLobby = session.Lobby;
                session.Player = null;
                session.Lobby = null;
                if (old.Connection == session.Connection)
                {
                    old.Connection = null;
                    Leave(oldLobby, old, now);
                }
            }

            UserRecord user;
            lock (store.Sync)
            {
                user = store.FindUserByToken(Text(message, "AccessToken"));
            }
            // The account of the access token names the player; without one, the names sent.
            string userId = user != null ? user.Id.ToString(CultureInfo.InvariantCulture) : Text(message, "UserId") ?? "";
            string username = user != null ? user.Username : Text(message, "Username") ?? "guest" + session.Connection.Id;

            string reconnect = Text(message, "Reconnect");
            if (!string.IsNullOrEmpty(reconnect))
            {
                Reconnect(session, reconnect, userId);
                return;
            }

            bool reserveLobby = message["ReserveLobby"] is JsonValue reserve && reserve.TryGetValue(out bool reserveValue) && reserveValue;
            string lobbyId = Text(message, "LobbyId");
            int generation = message["Generation"] is JsonValue g && g.TryGetValue(out int generationValue) ? generationValue : 0;
            var player = new LobbyPlayer
            {
                Connection = session.Connection,
                UserId = userId,
                Username = username,
                KnownUser = user != null,
                CarConfig = CarConfig((message["CarConfig"] as JsonObject) ?? new JsonObject())
            };

            RaceLobby lobby;
            if (reserveLobby)
            {
                lobby = string.IsNullOrEmpty(lobbyId) ? null : lobbies.FirstOrDefault(l => l.Id == lobbyId);
                if (lobby != null && lobby.IsFriendLobby && lobby.Phase == Phase.Waiting && lobby.Host.UserId == userId)
                {
                    // The host comes back to its lobby.
                    Drop(lobby, lobby.Host);
                    lobby.Players.Insert(0, player);
                    lobby.Host = player;
                }
                else
                {
                    lobby = NewLobby(!string.IsNullOrEmpty(lobbyId) && lobby == null ? lobbyId : NewLobbyId(), true, generation);
                    lobby.Host = player;
                    lobby.Players.Add(player);
                }
            }
            else if (!string.IsNullOrEmpty(lobbyId))
            {
                lobby = lobbies.FirstOrDefault(l => l.Id == lobbyId && l.IsFriendLobby);
                if (lobby == null)
                {
                    session.Connection.Send(Message("lobby_disbanded"));
                    return;
                }
                if (lobby.Phase != Phase.Waiting || lobby.Players.Count(p => p.UserId != userId || userId == "") >= MaxPlayersPerLobby)
                {
                    session.Connection.Send(Message("lobby_full"));
                    return;
                }
                foreach (LobbyPlayer earlier in lobby.Players.Where(p => userId != "" && p.UserId == userId).ToList())
                {
                    Drop(lobby, earlier);
                }
                lobby.Players.Add(player);
            }
            else
            {
                lobby = lobbies.FirstOrDefault(l => !l.IsFriendLobby && l.Generation == generation
                    && (l.Phase == Phase.Waiting || (l.Phase == Phase.Countdown && l.CountdownValue >= 2))
                    && l.Players.Count < MaxPlayersPerLobby && !l.Players.Any(p => userId != "" && p.UserId == userId));
                if (lobby == null)
                {
                    lobby = NewLobby(NewLobbyId(), false, generation);
                }
                lobby.Players.Add(player);
            }

            session.Lobby = lobby;
            session.Player = player;
            log.Line("LOBBY " + lobby.Id + ": " + username + " joined (" + (lobby.IsFriendLobby ? "friend" : "quick play") + ", " + lobby.Players.Count + " players)");
            session.Connection.Send(Connected(lobby));
            Broadcast(lobby, PlayerList(lobby));
        }

        /// <summary>Puts the connection back into the running race whose start carried the token.</summary>
        private void Reconnect(Session session, string token, string userId)
        {
            foreach (RaceLobby lobby in lobbies)
            {
                LobbyPlayer player = lobby.Players.FirstOrDefault(p => p.Token == token && (userId == "" || p.UserId == userId));
                if (player == null)
                {
                    continue;
                }
                if (lobby.Phase != Phase.Racing || player.Left)
                {
                    break;
                }
                FrameConnection old = player.Connection;
                player.Connection = session.Connection;
                session.Lobby = lobby;
                session.Player = player;
                if (old != null && old != session.Connection)
                {
                    old.Close();
                }
                log.Line("LOBBY " + lobby.Id + ": " + player.Username + " reconnected");
                session.Connection.Send(Connected(lobby));
                return;
            }
            session.Connection.Send(Message("lobby_disbanded"));
        }

        /// <summary>
        /// The console's drop: cuts the lobby connections of the players with that name at once, as a network loss
        /// would. A racing player keeps its place for the reconnect.
        /// </summary>
        public int DropConnection(string username)
        {
            lock (gate)
            {
                List<LobbyPlayer> dropped = lobbies.SelectMany(l => l.Players).Where(p => p.Username == username && p.Connection != null).ToList();
                foreach (LobbyPlayer player in dropped)
                {
                    log.Line("LOBBY #" + player.Connection.Id + ": " + username + "'s connection dropped");
                    player.Connection.Abort();
                }
                return dropped.Count;
            }
        }

        /// <summary>Takes out a player whose user has joined again, closing its older connection.</summary>
        private static void Drop(RaceLobby lobby, LobbyPlayer player)
        {
            if (player.Connection != null)
            {
                player.Connection.Close();
                player.Connection = null;
            }
            lobby.Players.Remove(player);
        }

        private void ConnectionEnded(Session session, DateTime now)
        {
            LobbyPlayer player = session.Player;
            if (player == null || player.Connection != session.Connection)
            {
                return;
            }
            player.Connection = null;
            if (session.Lobby.Phase == Phase.Racing)
            {
                // The place is kept for a reconnect with the start token.
                log.Line("LOBBY " + session.Lobby.Id + ": " + player.Username + " lost the connection during the race");
                return;
            }
            Leave(session.Lobby, player, now);
        }

        private void Leave(RaceLobby lobby, LobbyPlayer player, DateTime now)
        {
            if (!lobbies.Contains(lobby) || !lobby.Players.Contains(player))
            {
                return;
            }
            if (lobby.Phase == Phase.Waiting || lobby.Phase == Phase.Countdown)
            {
                lobby.Players.Remove(player);
                if (lobby.IsFriendLobby && player == lobby.Host)
                {
                    Broadcast(lobby, Message("lobby_disbanded"));
                    RemoveLobby(lobby, "the host left");
                }
                else if (lobby.Players.Count == 0)
                {
                    RemoveLobby(lobby, "everyone left");
                }
                else
                {
                    Broadcast(lobby, PlayerList(lobby));
                }
                return;
            }

            if (player.Left)
            {
                return;
            }
            player.Left = true;
            Broadcast(lobby, new JsonObject { ["Type"] = "disconnected", ["Username"] = player.Username }, player);
            if (lobby.Phase == Phase.Racing)
            {
                if (lobby.StartTime == null)
                {
                    if (!lobby.Players.Any(p => !p.Left))
                    {
                        RemoveLobby(lobby, "everyone left");
                        return;
                    }
                    if (AllReady(lobby))
                    {
                        StartRace(lobby, now);
                    }
                }
                else if (AllFinished(lobby))
                {
                    FinishGame(lobby, now);
                }
            }
            else
            {
                CheckRematch(lobby, now);
            }
            if (lobby.Phase != Phase.Racing && !lobby.Players.Any(p => p.Connection != null && !p.Left && p != player))
            {
                RemoveLobby(lobby, "everyone left");
            }
        }

        private void Tick()
        {
            lock (gate)
            {
                DateTime now = DateTime.UtcNow;
                foreach (RaceLobby lobby in lobbies.ToList())
                {
                    if (lobby.Phase == Phase.Countdown)
                    {
                        AdvanceCountdown(lobby, now);
                    }
                    else if (lobby.Phase == Phase.Racing && lobby.StartTime == null)
                    {
                        if (now >= lobby.ClosedAt.AddSeconds(ReadyTimeoutSeconds))
                        {
                            StartRace(lobby, now);
                        }
                    }
                    else if (lobby.Phase == Phase.Racing)
                    {
                        if ((lobby.Deadline != null && now >= lobby.Deadline.Value) || now >= lobby.StartTime.Value.AddSeconds(MaxRaceSeconds))
                        {
                            FinishGame(lobby, now);
                        }
                    }
                    if (lobbies.Contains(lobby) && lobby.Phase != Phase.Racing && !lobby.Players.Any(p => p.Connection != null))
                    {
                        RemoveLobby(lobby, "no connection left");
                    }
                }
            }
        }

        private void StartCountdown(RaceLobby lobby, DateTime now, double delaySeconds)
        {
            lobby.Phase = Phase.Countdown;
            lobby.CountdownValue = options.CountdownSeconds;
            lobby.NextCountdownAt = now.AddSeconds(delaySeconds);
            AdvanceCountdown(lobby, now);
        }

        /// <summary>
        /// A fresh player_list, then countdown N, N-1, … 1 a second apart, then lobby_closed a
        /// second after 1.
        /// </summary>
        private void AdvanceCountdown(RaceLobby lobby, DateTime now)
        {
            while (lobby.Phase == Phase.Countdown && now >= lobby.NextCountdownAt)
            {
                if (lobby.CountdownValue == options.CountdownSeconds)
                {
                    Broadcast(lobby, PlayerList(lobby));
                }
                if (lobby.CountdownValue > 0)
                {
                    Broadcast(lobby, new JsonObject { ["Type"] = "countdown", ["Countdown"] = lobby.CountdownValue });
                    lobby.CountdownValue--;
                    lobby.NextCountdownAt = lobby.NextCountdownAt.AddSeconds(1);
                    continue;
                }
                Broadcast(lobby, Message("lobby_closed"));
                lobby.Phase = Phase.Racing;
                lobby.ClosedAt = now;
                lobby.StartTime = null;
                lobby.Deadline = null;
                foreach (LobbyPlayer player in lobby.Players)
                {
                    player.Ready = false;
                    player.Elapsed = null;
                    player.WantsRematch = false;
                    player.Token = Store.NewToken(16);
                }
                // Nobody can join any more: the invitations to this lobby are over.
                RemoveInvitations(lobby);
            }
        }

        private static bool AllReady(RaceLobby lobby)
        {
            List<LobbyPlayer> active = lobby.Players.Where(p => !p.Left).ToList();
            return active.Count > 0 && active.All(p => p.Ready);
        }

        private static bool AllFinished(RaceLobby lobby)
        {
            return lobby.Players.Where(p => !p.Left).All(p => p.Elapsed != null);
        }

        /// <summary>When everyone is ready (or the wait is over): start with StartTime a few seconds ahead.</summary>
        private void StartRace(RaceLobby lobby, DateTime now)
        {
            if (!lobby.Players.Any(p => p.Ready && !p.Left))
            {
                RemoveLobby(lobby, "nobody got ready");
                return;
            }
            lobby.StartTime = now.AddSeconds(options.StartDelaySeconds);
            foreach (LobbyPlayer player in lobby.Players.Where(p => p.Ready && !p.Left))
            {
                SendStart(lobby, player);
            }
        }

        private static void SendStart(RaceLobby lobby, LobbyPlayer player)
        {
            if (player.Connection != null)
            {
                player.Connection.Send(new JsonObject { ["Type"] = "start", ["StartTime"] = FormatTime(lobby.StartTime.Value), ["Token"] = player.Token });
            }
        }

        private void PlayerFinished(RaceLobby lobby, LobbyPlayer player, JsonObject message, DateTime now)
        {
            double elapsed;
            if (lobby.Phase != Phase.Racing || lobby.StartTime == null || player.Elapsed != null
                || !(message["Elapsed"] is JsonValue value) || !value.TryGetValue(out elapsed) || !double.IsFinite(elapsed) || elapsed <= 0)
            {
                // A repeat after a reconnect, or no race time: nothing changes.
                return;
            }
            player.Elapsed = elapsed;
            Broadcast(lobby, new JsonObject { ["Type"] = "player_finished", ["Username"] = player.Username, ["Elapsed"] = elapsed });
            if (lobby.Deadline == null)
            {
                lobby.Deadline = now.AddSeconds(options.RaceTimeoutSeconds);
                var timeout = new JsonObject { ["Type"] = "race_timeout", ["Time"] = FormatTime(lobby.Deadline.Value) };
                foreach (LobbyPlayer other in lobby.Players.Where(p => p.Elapsed == null && !p.Left && p.Connection != null))
                {
                    other.Connection.Send(timeout);
                }
            }
            if (AllFinished(lobby))
            {
                FinishGame(lobby, now);
            }
        }

        /// <summary>
        /// game_finished with the finishers, fastest first; the times of known users go to the
        /// leaderboards, and ImprovedRaceTime tells each player whether it beat its best on the level.
        /// </summary>
        private void FinishGame(RaceLobby lobby, DateTime now)
        {
            lobby.Phase = Phase.Finished;
            List<LobbyPlayer> finishers = lobby.Players.Where(p => p.Elapsed != null)
                .OrderBy(p => p.Elapsed.Value).GroupBy(p => p.Username).Select(g => g.First()).ToList();
            var improved = new HashSet<LobbyPlayer>();
            lock (store.Sync)
            {
                foreach (LobbyPlayer player in finishers.Where(p => p.KnownUser))
                {
                    if (store.AddRaceTime(int.Parse(player.UserId, CultureInfo.InvariantCulture), lobby.LevelName, player.Elapsed.Value, now))
                    {
                        improved.Add(player);
                    }
                }
                if (finishers.Any(p => p.KnownUser))
                {
                    store.Save();
                }
            }
            var results = new JsonArray(finishers.Select(p => (JsonNode)new JsonObject { ["Username"] = p.Username, ["Elapsed"] = p.Elapsed.Value }).ToArray());
            foreach (LobbyPlayer player in lobby.Players)
            {
                player.WantsRematch = false;
                if (player.Connection != null && !player.Left)
                {
                    player.Connection.Send(new JsonObject { ["Type"] = "game_finished", ["Players"] = results.DeepClone(), ["ImprovedRaceTime"] = improved.Contains(player) });
                }
            }
            log.Line("LOBBY " + lobby.Id + ": race on " + lobby.LevelName + " finished, " + finishers.Count + " of " + lobby.Players.Count + " players finished");
        }

        /// <summary>When every player still there wants a rematch: the next level, connected on the same connections and a new countdown.</summary>
        private void CheckRematch(RaceLobby lobby, DateTime now)
        {
            List<LobbyPlayer> remaining = lobby.Players.Where(p => !p.Left && p.Connection != null).ToList();
            if (remaining.Count == 0 || !remaining.All(p => p.WantsRematch))
            {
                return;
            }
            lobby.Players = remaining;
            if (!remaining.Contains(lobby.Host))
            {
                lobby.Host = remaining[0];
            }
            foreach (LobbyPlayer player in remaining)
            {
                player.Ready = false;
                player.Elapsed = null;
                player.Token = null;
                player.WantsRematch = false;
                player.IsInChatView = false;
            }
            int index = options.Levels.IndexOf(lobby.LevelName);
            lobby.LevelName = options.Levels[(index + 1) % options.Levels.Count];
            lobby.StartTime = null;
            lobby.Deadline = null;
            log.Line("LOBBY " + lobby.Id + ": rematch on " + lobby.LevelName);
            // The clients go back to the menu lobby on connected.
            Broadcast(lobby, Connected(lobby));
            StartCountdown(lobby, now, ViewChangeSeconds);
        }

        private RaceLobby NewLobby(string id, bool isFriendLobby, int generation)
        {
            var lobby = new RaceLobby
            {
                Id = id,
                IsFriendLobby = isFriendLobby,
                Generation = generation,
                LevelName = options.Levels[random.Next(options.Levels.Count)],
                Phase = Phase.Waiting
            };
            lobbies.Add(lobby);
            log.Line("LOBBY " + id + ": new " + (isFriendLobby ? "friend" : "quick play") + " lobby on " + lobby.LevelName);
            return lobby;
        }

        private string NewLobbyId()
        {
            while (true)
            {
                string id = Store.NewToken(6);
                if (!lobbies.Any(l => l.Id == id))
                {
                    return id;
                }
            }
        }

        private void RemoveLobby(RaceLobby lobby, string reason)
        {
            if (lobbies.Remove(lobby))
            {
                log.Line("LOBBY " + lobby.Id + ": removed (" + reason + ")");
                RemoveInvitations(lobby);
            }
        }

        private void RemoveInvitations(RaceLobby lobby)
        {
            if (!lobby.IsFriendLobby)
            {
                return;
            }
            lock (store.Sync)
            {
                List<InvitationRecord> removed = store.RemoveInvitations(i => i.LobbyKey == lobby.Id);
                if (removed.Count == 0)
                {
                    return;
                }
                store.Save();
                foreach (InvitationRecord invitation in removed)
                {
                    RestApiHandler.PushInvitationDeleted(store, notifications, invitation);
                }
            }
        }

        /// <summary>Sends to every player of the lobby that is connected and still there, but the one excepted.</summary>
        private static void Broadcast(RaceLobby lobby, JsonObject message, LobbyPlayer except = null)
        {
            foreach (LobbyPlayer player in lobby.Players)
            {
                if (player != except && player.Connection != null && !player.Left)
                {
                    player.Connection.Send(message);
                }
            }
        }

        private static JsonObject Connected(RaceLobby lobby)
        {
            return new JsonObject { ["Type"] = "connected", ["LobbyId"] = lobby.Id, ["LevelName"] = lobby.LevelName };
        }

        private static JsonObject PlayerList(RaceLobby lobby)
        {
            var players = new JsonArray();
            foreach (LobbyPlayer player in lobby.Players.Where(p => !p.Left))
            {
                players.Add(new JsonObject
                {
                    ["Id"] = player.UserId,
                    ["Username"] = player.Username,
                    ["CarConfig"] = player.CarConfig.DeepClone(),
                    ["IsInChatView"] = player.IsInChatView
                });
            }
            return new JsonObject { ["Type"] = "player_list", ["Players"] = players };
        }

        private static JsonObject CarConfig(JsonObject source)
        {
            return new JsonObject { ["CarName"] = Text(source, "CarName") ?? "", ["Skin"] = Text(source, "Skin") ?? "", ["WheelId"] = Text(source, "WheelId") ?? "" };
        }

        private static JsonObject Message(string type)
        {
            return new JsonObject { ["Type"] = type };
        }

        private static string FormatTime(DateTime utc)
        {
            return utc.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        private static string Text(JsonObject obj, string key)
        {
            return obj[key] is JsonValue value && value.TryGetValue(out string text) ? text : null;
        }
    }
}
