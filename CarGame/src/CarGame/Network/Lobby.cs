/*
 * Connects a Unity GameObject to a lobby server and exchanges JSON messages with it through the
 * ICarGameServer component on the same object. Outgoing calls build one JSONObject each and hand
 * it to the server with a success and an error callback. Incoming messages are read one request at
 * a time: a connect sets readyToRead, the next Update issues a single ReceiveObject and clears the
 * flag, and ReadJsonObject sets it again once that message is handled. Each handled message is
 * dispatched on its Type, updates the shared lobby state (player list, chat log, rematch and
 * disconnect lists, start time, reconnect token) and raises the matching event. The connect
 * settings and the token from the last "start" message are kept so that Reconnect can rebuild and
 * resend the connect message.
 */
using Boomlagoon.JSON;
using CarGame.Car;
using CarGame.Car.GameState;
using CarGame.Extensions;
using CarGame.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CarGame.Network
{
    /**
    * A platform-independent implementation of Lobby.
    */
    [RequireComponent(typeof(CarGameServer))]
    public class Lobby : MonoBehaviour, ILobby
    {
        /// <summary>
        /// Assigned in Awake from the ICarGameServer component on this GameObject; every connect,
        /// send and receive goes through it.
        /// </summary>
        public ICarGameServer Server;
        /// <summary>
        /// Both repositories are set to their singleton instances in Awake and turn car and level
        /// names from the server into descriptions; a name they map to None raises
        /// OnUnknownContentReceived instead of the normal event.
        /// </summary>
        public ICarDescriptionRepository CarDescriptionRepository;
        public ILevelDescriptionRepository LevelDescriptionRepository;
        /// <summary>
        /// Set true after a successful connect and after each received message is handled; Update
        /// consumes it to issue the next read, so reads follow handled messages rather than running
        /// every frame.
        /// </summary>
        private bool readyToRead = false;
        /// <summary>
        /// Filled from player_list messages, keeping the first user id seen for each username; it
        /// supplies user ids for the status chat lines built from disconnected and rematch
        /// messages.
        /// </summary>
        private IDictionary<String, String> usernameToUserId = new Dictionary<String, String>();
        /// <summary>
        /// This field and the ones below hold the settings given to ConnectWithConnectMessage so
        /// CreateConnectMessage can rebuild the same connect message on Reconnect.
        /// </summary>
        private String username;
        private String accessToken;
        private String userId;
        private String carName;
        private String carSkinName;
        private String wheelProductId;
        private bool reserveLobby;
        private bool isNewbie;
        private bool isFriendGame;
        /// <summary>
        /// Starts as the lobby id passed by the caller and is replaced by a non-empty LobbyId from
        /// a "connected" message.
        /// </summary>
        private String lobbyId;
        /// <summary>
        /// Stays null until a "start" message supplies a token; from then on every connect message
        /// carries it under "Reconnect".
        /// </summary>
        private String reconnectToken = null;
        /// <summary>
        /// Count of "chat_message" entries at the last MarkAllChatMessagesAsRead; the unread count
        /// is the current count minus this.
        /// </summary>
        private int numberOfReadChatMessages = 0;

        public event ConnectedReceived OnConnectedReceived;
        public event Action<List<Player>> OnPlayerListReceived;
        public event PingReceived OnPingReceived;
        public event Action<int> OnCountdownReceived;
        public event Action OnLobbyClosedReceived;
        public event StartReceived OnStartReceived;
        public event StateReceived OnStateReceived;
        public event PlayerFinishedReceived OnPlayerFinishedReceived;
        public event RaceTimeoutReceived OnRaceTimeoutReceived;
        public event GameFinishedReceived OnGameFinishedReceived;
        public event Action<string> OnPlayerDisconnectedReceived;
        public event Action OnLobbyDisbandedReceived;
        public event Action OnLobbyFullReceived;
        public event Action OnLobbyResumedReceived;
        public event ChatMessagesReceived OnChatMessagesReceived;
        public event RematchReadyReceived OnRematchReadyReceived;
        public event Action OnUnknownContentReceived;
        public event Action<Exception> OnReadError;

        /// <summary>
        /// Null until the first player_list message arrives, which replaces it with a new list.
        /// </summary>
        public List<Player> PlayerList { get; private set; }
        /// <summary>
        /// Seconds subtracted from server times in "start" and "race_timeout" messages; with a skew
        /// of 2, a server start of 12:00:10 becomes 12:00:08 locally.
        /// </summary>
        public double ClockSkew { private get; set; }
        /// <summary>
        /// DateTime.MaxValue makes SecondsSinceLastReceivedMessage negative until a message
        /// arrives; Reconnect resets it to this value.
        /// </summary>
        private DateTime timeForLastReceivedMessage = DateTime.MaxValue;
        public List<String> DisconnectedPlayers { get; private set; }
        public List<String> PlayersWantingRematch { get; private set; }
        public IList<ChatMessage> ChatMessages { get; private set; }
        /// <summary>
        /// A default DateTime means no race is running; "start" sets it, while "game_finished" and
        /// "rematch" reset it.
        /// </summary>
        public DateTime StartTimeForCurrentRace { get; private set; }
        public bool IsFriendGame => isFriendGame;

        /// <summary>
        /// Instantiates the prefab and sets the CarGameServer host and port before returning its
        /// Lobby; the prefab must carry a Lobby component or the result is null.
        /// </summary>
        public static Lobby CreateLobbyFromPrefab(string servername, int portNumber, GameObject lobbyServerPrefab)
        {
            GameObject lobbyObject = Instantiate(lobbyServerPrefab);
            CarGameServer lobbyServer = lobbyObject.GetComponent<CarGameServer>();
            lobbyServer.Hostname = servername;
            lobbyServer.Port = portNumber;
            return lobbyObject.GetComponent<Lobby>();
        }

        /// <summary>
        /// Returns true for any IOException, or for an InvalidOperationException whose message
        /// begins with the given text; other wording of that exception returns false.
        /// </summary>
        public static bool ExceptionIsNetworkError(Exception e)
        {
            return e is IOException ||
                (e is InvalidOperationException &&
                 e.Message.StartsWith("This operation is invalid until it is successfully authenticated"));
        }

        /// <summary>
        /// The lists made here are used by the message handlers, so they must exist before the
        /// first message is read.
        /// </summary>
        public void Awake()
        {
            Server = GetComponent<ICarGameServer>();
            CarDescriptionRepository = Model.CarDescriptionRepository.Instance;
            LevelDescriptionRepository = Model.LevelDescriptionRepository.Instance;
            DisconnectedPlayers = new List<string>();
            PlayersWantingRematch = new List<string>();
            ChatMessages = new List<ChatMessage>();
        }

        // ReSharper disable once UnusedMember.Local
        public void Update()
        {
            // Runs one read per armed flag, not one per frame; the flag is re-armed by
            // ReadJsonObject after the message is handled.
            if (readyToRead)
            {
                ReadObjectFromServer();
                // Cleared right after the request so later frames issue no further reads while
                // this one is pending.
                readyToRead = false;
            }
        }

        /// <summary>
        /// Stores the settings, connects, and then sends the connect message; the server's reply
        /// arrives later as a "connected" message through the read loop, so the send's success
        /// callback does nothing.
        /// </summary>
        public void ConnectWithConnectMessage(string username,
                                              string accessToken,
                                              string userId,
                                              string carName,
                                              string carSkinName,
                                              string wheelProductId,
                                              bool reserveLobby,
                                              bool isNewbie,
                                              bool isFriendGame,
                                              string lobbyId,
                                              Action<Exception> errorCallback)
        {
            this.username = username;
            this.accessToken = accessToken;
            this.userId = userId;
            this.carName = carName;
            this.carSkinName = carSkinName;
            this.wheelProductId = wheelProductId;
            this.reserveLobby = reserveLobby;
            this.isNewbie = isNewbie;
            this.isFriendGame = isFriendGame;
            this.lobbyId = lobbyId;
            // Used only for a failed send of the connect message: it closes the connection before
            // reporting the error.
            Action<Exception> disconnectAndFail = err =>
            {
                Server.Disconnect();
                errorCallback(err);
            };
            Connect(() =>
            {
                // Reading was already armed inside Connect's success handler, so the reply to this
                // message will be picked up by a later Update.
                Server.SendObject(CreateConnectMessage(), () => { }, disconnectAndFail); }, errorCallback);
        }

        /// <summary>
        /// On success it logs, arms reading and then runs callback; on failure it disconnects
        /// before passing the error to errorCallback.
        /// </summary>
        public void Connect(Action callback, Action<Exception> errorCallback)
        {
            Action<Exception> disconnectAndFail = err =>
            {
                Server.Disconnect();
                errorCallback(err);
            };
            Server.Connect(() =>
            {
                UnityEngine.Debug.Log("Connected to lobby server.");
                // Armed before callback runs, so replies to anything the callback sends are read
                // on a coming Update.
                readyToRead = true;
                callback();
            }, disconnectAndFail);
        }

        public void Disconnect()
        {
            Server.Disconnect();
        }

        /// <summary>
        /// Closes the connection and then destroys this GameObject, which removes the Lobby and its
        /// server component together.
        /// </summary>
        public void DisconnectAndDestroy()
        {
            Server.Disconnect();
            Destroy(gameObject);
        }

        /// <summary>
        /// Tries to close the old connection, then connects again and resends the connect message,
        /// which carries the reconnect token if a race has started; unlike Connect, failures here
        /// go straight to errorCallback with no Disconnect, and callback runs only after the
        /// connect message is sent.
        /// </summary>
        public void Reconnect(Action callback, Action<Exception> errorCallback)
        {
            try
            {
                Server.Disconnect();
            }
            catch (Exception e)
            {
                // Errors from closing the old connection are only logged, so the new connect is
                // always attempted.
                UnityEngine.Debug.Log($"Ignoring error while disconnecting during a reconnect: {e}");
            }
            Server.Connect(() =>
            {
                // Resets the silence timer so the time spent before reconnecting is not counted
                // against the new connection.
                timeForLastReceivedMessage = DateTime.MaxValue;
                UnityEngine.Debug.Log("Reconnected to lobby server. Going to send (re-)connect message.");
                readyToRead = true;
                Server.SendObject(CreateConnectMessage(), callback, errorCallback);
            }, errorCallback);
        }

        /// <summary>
        /// Sends the current Time.time; the ping handler subtracts the Time field of the reply from
        /// the current Time.time to get the round trip, so the reply must carry this value back.
        /// </summary>
        public void SendPing(Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "ping");
            message.Add("Time", Time.time);
            Server.SendObject(message, () => { }, errorCallback);
        }

        public void SendSynchronized(Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "synchronized");
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent synchronized."); }, errorCallback);
        }

        /// <summary>
        /// Sends the given car settings but leaves the stored carName, carSkinName and
        /// wheelProductId unchanged, so a later Reconnect still sends the settings passed to
        /// ConnectWithConnectMessage.
        /// </summary>
        public void SendCarConfig(String carName, String carSkin, String wheelProductId, Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "car_config");
            message.Add("CarName", carName);
            message.Add("Skin", carSkin);
            message.Add("WheelId", wheelProductId);
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent car config."); }, errorCallback);
        }

        /// <summary>
        /// Throws before sending anything when the text is longer than 300 characters; exactly 300
        /// is accepted.
        /// </summary>
        public void SendChatMessage(ChatMessage chatMessage, Action<Exception> errorCallback)
        {
            if (chatMessage.Message.Length > 300)
            {
                throw new InvalidOperationException($"Chat message in input field must be <= 300 characters, but was {chatMessage.Message.Length} characters.");
            }

            JSONObject message = new JSONObject();
            message.Add("Type", "chat_message");
            message.Add("UserId", chatMessage.UserId);
            message.Add("Username", chatMessage.Username);
            message.Add("Message", chatMessage.Message);
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent chat message."); }, errorCallback);
        }

        public void SendPlayerDidOpenChatView(bool didOpen, Action<Exception> errorCallback)
        {
            // The flag selects between two message types; the message itself has no other fields.
            var textMessageType = didOpen ? "opened_chatview" : "closed_chatview";
            JSONObject message = new JSONObject();
            message.Add("Type", textMessageType);
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent opened/closed chat message."); }, errorCallback);
        }

        public void SendPlayerReady(Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "player_ready");
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent player ready."); }, errorCallback);
        }

        /// <summary>
        /// Ready true asks for a rematch and false withdraws the request.
        /// </summary>
        public void SendPlayerReadyForRematch(bool ready, Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "rematch");
            message.Add("Ready", ready);
            Server.SendObject(message, () => { UnityEngine.Debug.LogFormat("Sent player ready for rematch ({0}).", ready); }, errorCallback);
        }

        /// <summary>
        /// Flattens the car state into a "State" object with input flags and three sub-objects
        /// (Body, Rear_wheel, Front_wheel), each holding angle, angular velocity, and position and
        /// velocity split into x and y; a successful send is not logged.
        /// </summary>
        public void SendPlayerState(CarState carState, Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "state");
            JSONObject state = new JSONObject();
            state.Add("Accel", carState.Accel);
            state.Add("Brake", carState.Brake);
            state.Add("Nitro", carState.Nitro);
            state.Add("Rocket", carState.Rocket);
            JSONObject body = new JSONObject();
            body.Add("Angle", carState.Body.Angle);
            body.Add("Angular_velocity", carState.Body.AngularVelocity);
            body.Add("Position_x", carState.Body.Position.x);
            body.Add("Position_y", carState.Body.Position.y);
            body.Add("Velocity_x", carState.Body.Velocity.x);
            body.Add("Velocity_y", carState.Body.Velocity.y);
            state.Add("Body", body);
            JSONObject rearWheel = new JSONObject();
            rearWheel.Add("Angle", carState.RearWheel.Angle);
            rearWheel.Add("Angular_velocity", carState.RearWheel.AngularVelocity);
            rearWheel.Add("Position_x", carState.RearWheel.Position.x);
            rearWheel.Add("Position_y", carState.RearWheel.Position.y);
            rearWheel.Add("Velocity_x", carState.RearWheel.Velocity.x);
            rearWheel.Add("Velocity_y", carState.RearWheel.Velocity.y);
            state.Add("Rear_wheel", rearWheel);
            JSONObject frontWheel = new JSONObject();
            frontWheel.Add("Angle", carState.FrontWheel.Angle);
            frontWheel.Add("Angular_velocity", carState.FrontWheel.AngularVelocity);
            frontWheel.Add("Position_x", carState.FrontWheel.Position.x);
            frontWheel.Add("Position_y", carState.FrontWheel.Position.y);
            frontWheel.Add("Velocity_x", carState.FrontWheel.Velocity.x);
            frontWheel.Add("Velocity_y", carState.FrontWheel.Velocity.y);
            state.Add("Front_wheel", frontWheel);
            message.Add("State", state);
            Server.SendObject(message, () => { }, errorCallback);
        }

        /// <summary>
        /// Reports this player's race time in the Elapsed field.
        /// </summary>
        public void SendPlayerFinished(float raceTime, Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "player_finished");
            message.Add("Elapsed", raceTime);
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent player finished."); }, errorCallback);
        }

        public GameObject GetGameObject()
        {
            return gameObject;
        }

        /// <summary>
        /// Reports another player by username as disconnected.
        /// </summary>
        public void SendDisconnectedForPlayer(string username, Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "disconnected");
            message.Add("Username", username);
            Server.SendObject(message, () => { UnityEngine.Debug.Log("Sent disconnected message."); }, errorCallback);
        }

        /// <summary>
        /// Callback runs once the message is sent; the server's answer arrives separately as a
        /// "lobby_resumed" message.
        /// </summary>
        public void SendResumeLobby(Action callback, Action<Exception> errorCallback)
        {
            JSONObject message = new JSONObject();
            message.Add("Type", "resume_lobby");
            Server.SendObject(message, callback, errorCallback);
        }

        /// <summary>
        /// Uses local DateTime.Now, the same clock ReadJsonObject stamps with; the result is
        /// negative until a message has been received.
        /// </summary>
        public double SecondsSinceLastReceivedMessage()
        {
            return (DateTime.Now - timeForLastReceivedMessage).TotalSeconds;
        }

        public void SetTimeout(int timeoutInMilliseconds)
        {
            Server.SetTimeout(timeoutInMilliseconds);
        }

        public void RestoreDefaultTimeout()
        {
            Server.RestoreDefaultTimeout();
        }

        //Removes messages notifying players that someone wants a rematch.
        public void RemoveRematchRequestChatMessages()
        {
            // Replaces ChatMessages with a filtered copy, so a list already passed to
            // OnChatMessagesReceived keeps its old entries; the unread count is unaffected because
            // it counts only "chat_message" entries.
            ChatMessages = ChatMessages.Where(x => !x.Type.Equals("rematch_request")).ToList();
        }

        public void MarkAllChatMessagesAsRead()
        {
            // For example, with 5 chat messages this stores 5; if 2 more arrive the unread count
            // is 2, and status or rematch lines added meanwhile do not count.
            numberOfReadChatMessages = CountNumberOfChatMessages();
        }

        public int CountNumberOfUnreadChatMessages()
        {
            return CountNumberOfChatMessages() - numberOfReadChatMessages;
        }

        private int CountNumberOfChatMessages()
        {
            return ChatMessages.Count(x => x.Type == "chat_message");
        }

        /// <summary>
        /// A successful read goes to ReadJsonObject; a failed read only raises OnReadError, and
        /// because the flag is not set again, no more reads happen until Connect or Reconnect arms
        /// reading.
        /// </summary>
        private void ReadObjectFromServer()
        {
            Server.ReceiveObject(ReadJsonObject, (Exception err) =>
            {
                if (OnReadError != null)
                {
                    OnReadError(err);
                }
            });
        }

        /// <summary>
        /// Does nothing before the first player list; otherwise PlayerList is replaced by a new
        /// list, so lists held by earlier listeners keep their old flags.
        /// </summary>
        private void MarkAllPlayersAsNotInChatView()
        {
            if (PlayerList == null)
            {
                return;
            }

            List<Player> updatedPlayerList = new List<Player>();
            for (var i = 0; i < PlayerList.Count; i++)
            {
                var player = PlayerList[i];

                //NOTE: Player is a struct in C#, so player is stored as value. Set property there and then add new copy to PlayerList.
                player.IsInChatView = false;
                updatedPlayerList.Add(player);
            }
            PlayerList = updatedPlayerList;
        }

        /// <summary>
        /// Returns null for a username never seen in a player list; the status chat lines then
        /// carry a null user id.
        /// </summary>
        private String FindUserId(String username)
        {
            if (usernameToUserId.ContainsKey(username))
            {
                return usernameToUserId[username];
            }
            return null;
        }

        /// <summary>
        /// Raises the event with the whole chat list, not just the new entry.
        /// </summary>
        private void AddChatMessage(ChatMessage chatMessage)
        {
            ChatMessages.Add(chatMessage);
            if (OnChatMessagesReceived != null)
            {
                OnChatMessagesReceived(ChatMessages);
            }
        }

        /// <summary>
        /// Builds the connect message from the stored settings; the robot flags are always false,
        /// LobbyId is added only for a friend game with a non-empty lobby id, and Reconnect only
        /// once a start token exists.
        /// </summary>
        private JSONObject CreateConnectMessage()
        {
            JSONObject carConfig = new JSONObject();
            carConfig.Add("CarName", carName);
            carConfig.Add("Skin", carSkinName);
            carConfig.Add("WheelId", wheelProductId);
            JSONObject message = new JSONObject();
            message.Add("Type", "connect");
            message.Add("Username", username);
            message.Add("UserId", userId);
            message.Add("Robot", false);
            message.Add("RobotDemandsToPlay", false);
            message.Add("AccessToken", accessToken);
            message.Add("CarConfig", carConfig);
            message.Add("ReserveLobby", reserveLobby);
            message.Add("UserIsNewbie", isNewbie);
            message.Add("Generation", AppVersion.GetGeneration());
            if (!String.IsNullOrEmpty(lobbyId) && isFriendGame)
            {
                message.Add("LobbyId", lobbyId);
            }
            if (reconnectToken != null)
            {
                message.Add("Reconnect", new JSONValue(reconnectToken));
            }
            //NOTE: Don't dump the whole message to the log -- the log is not considered safe, so we must not log the access token.
            Debug.LogFormat("Connect message is for user: {0}", username);
            return message;
        }

        /// <summary>
        /// Stamps the receive time, dispatches on Type, and in the finally block arms the next read
        /// even when a case returns early or throws.
        /// </summary>
        private void ReadJsonObject(JSONObject rsp)
        {
            // Any message counts as a sign of life, including types this method does not know.
            timeForLastReceivedMessage = DateTime.Now;
            try
            {
                String type = rsp.GetString("Type");
                switch (type)
                {
                    case "connected":
                        {
                            String serverLobbyId = rsp.GetString("LobbyId");
                            String levelName = rsp.GetString("LevelName");
                            LevelDescription levelDescription = LevelDescriptionRepository.GetLevel(levelName);
                            // An unknown level raises OnUnknownContentReceived and returns before
                            // lobbyId is updated or OnConnectedReceived is raised.
                            if (levelDescription.Equals(LevelDescription.None))
                            {
                                if (OnUnknownContentReceived != null)
                                {
                                    OnUnknownContentReceived();
                                }
                                return;
                            }
                            // An empty LobbyId from the server keeps the lobby id already held.
                            if (!String.IsNullOrEmpty(serverLobbyId))
                            {
                                lobbyId = serverLobbyId;
                            }
                            UnityEngine.Debug.LogFormat("Lobby: received connected({0}, {1})", serverLobbyId, levelName);
                            if (OnConnectedReceived != null)
                            {
                                OnConnectedReceived(lobbyId, levelDescription);
                            }
                            break;
                        }
                    case "ping":
                        if (OnPingReceived != null)
                        {
                            // For example, a ping sent at Time.time 10.0 and handled at 10.3 gives
                            // 0.3 seconds; subtracting that from the current UTC time estimates
                            // when the ping was sent on this client. This is computed only when a
                            // listener exists.
                            var roundTripSeconds = Time.time - rsp.GetNumber("Time");
                            var serverTimeForMessage = rsp.GetUtcDateTime("ServerTime");
                            var clientTimeForCommunication = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(roundTripSeconds));
                            OnPingReceived(roundTripSeconds, serverTimeForMessage, clientTimeForCommunication);
                        }
                        break;
                    case "player_list":
                        {
                            // The list is replaced before parsing, so an unknown car returns with
                            // PlayerList holding only the players parsed before it and
                            // OnPlayerListReceived not raised.
                            PlayerList = new List<Player>();
                            foreach (JSONValue playerValue in rsp.GetArray("Players"))
                            {
                                JSONObject playerObject = playerValue.Obj;
                                Player player = new Player();
                                player.UserId = playerObject.GetString("Id");
                                player.Username = playerObject.GetString("Username");
                                JSONObject carConfigObject = playerObject.GetObject("CarConfig");
                                CarDescription carDescription = CarDescriptionRepository.GetDescription(carConfigObject.GetString("CarName"), carConfigObject.GetString("Skin"));
                                if (carDescription.Equals(CarDescription.None))
                                {
                                    if (OnUnknownContentReceived != null)
                                    {
                                        OnUnknownContentReceived();
                                    }
                                    return;
                                }
                                player.CarDescription = carDescription;
                                player.WheelId = carConfigObject.GetString("WheelId");
                                // A missing IsInChatView key counts as false.
                                player.IsInChatView = playerObject.ContainsKey("IsInChatView") &&
                                                      playerObject.GetBoolean("IsInChatView");
                                PlayerList.Add(player);
                                // A username already in the map keeps its first user id.
                                if (!usernameToUserId.ContainsKey(player.Username))
                                {
                                    usernameToUserId.Add(player.Username, player.UserId);
                                }
                            }
                            UnityEngine.Debug.LogFormat("Lobby: received player_list of length {0}", PlayerList.Count);
                            if (OnPlayerListReceived != null)
                            {
                                OnPlayerListReceived(PlayerList);
                            }
                            break;
                        }
                    case "countdown":
                        {
                            // The cast truncates toward zero, so a countdown of 3.7 becomes 3.
                            int countDownDuration = (int)rsp.GetNumber("Countdown");
                            UnityEngine.Debug.LogFormat("Lobby: received countdown({0})", countDownDuration);
                            if (OnCountdownReceived != null)
                            {
                                OnCountdownReceived(countDownDuration);
                            }
                            break;
                        }
                    case "lobby_closed":
                        UnityEngine.Debug.LogFormat("Lobby: received lobby_closed");
                        if (OnLobbyClosedReceived != null)
                        {
                            OnLobbyClosedReceived();
                        }
                        break;
                    case "start":
                        {
                            DateTime startTime = rsp.GetUtcDateTime("StartTime");
                            // The token is kept for later connect messages so a reconnect can
                            // rejoin this race.
                            reconnectToken = rsp.GetString("Token");
                            UnityEngine.Debug.LogFormat("Lobby: received start({0}, {1})", startTime, reconnectToken);
                            startTime = startTime.Subtract(TimeSpan.FromSeconds(ClockSkew));
                            StartTimeForCurrentRace = startTime;
                            if (OnStartReceived != null)
                            {
                                OnStartReceived(startTime);
                            }
                            break;
                        }
                    case "state":
                        // CarState is parsed only when a listener exists.
                        if (OnStateReceived != null)
                        {
                            CarState carState = CarState.FromJson(rsp);
                            OnStateReceived(carState);
                        }
                        break;
                    case "player_finished":
                        {
                            bool hasPlayerName = rsp.ContainsKey("Username");
                            string player = rsp.GetString("Username");
                            float raceTime = (float)rsp.GetNumber("Elapsed");
                            UnityEngine.Debug.LogFormat("Lobby: received player_finished({0}, {1})", player, raceTime);
                            if (OnPlayerFinishedReceived != null)
                            {
                                // A message without Username or with a NaN Elapsed is logged as an
                                // error and not passed on; this check runs only when a listener
                                // exists.
                                if (!hasPlayerName || float.IsNaN(raceTime))
                                {
                                    UnityEngine.Debug.LogError("Invalid player_finished message received: " + rsp);
                                }
                                else
                                {
                                    OnPlayerFinishedReceived(player, raceTime);
                                }
                            }
                            break;
                        }
                    case "race_timeout":
                        {
                            DateTime timeout = rsp.GetUtcDateTime("Time");
                            UnityEngine.Debug.LogFormat("Lobby: received race_timeout({0})", timeout);
                            if (OnRaceTimeoutReceived != null)
                            {
                                // The skew is applied only when a listener exists; the log line
                                // above shows the raw server time.
                                timeout = timeout.Subtract(TimeSpan.FromSeconds(ClockSkew));
                                OnRaceTimeoutReceived(timeout);
                            }
                            break;
                        }
                    case "game_finished":
                        UnityEngine.Debug.Log("Lobby: received game_finished(...)");
                        // These three resets run whether or not anyone listens.
                        MarkAllPlayersAsNotInChatView();
                        PlayersWantingRematch.Clear();
                        StartTimeForCurrentRace = new DateTime(); //NOTE: No current race anymore.
                        if (OnGameFinishedReceived != null)
                        {
                            Dictionary<string, float> players = new Dictionary<string, float>();
                            foreach (JSONValue playerValue in rsp.GetArray("Players"))
                            {
                                string player = playerValue.Obj.GetString("Username");
                                float raceTime = (float)playerValue.Obj.GetNumber("Elapsed");
                                // A username repeated in Players makes Dictionary.Add throw, so
                                // the event is skipped, though reading is still re-armed by the
                                // finally block.
                                players.Add(player, raceTime);
                            }
                            bool improvedTime = rsp.GetBoolean("ImprovedRaceTime");
                            OnGameFinishedReceived(players, improvedTime);
                        }
                        break;
                    case "disconnected":
                        {
                            String disconnectedUser = rsp.GetString("Username");
                            UnityEngine.Debug.LogFormat("Lobby: received disconnected({0})", disconnectedUser);
                            // Appended on every message, so a repeated notice lists the same user
                            // twice, and a status line is added to the chat.
                            DisconnectedPlayers.Add(disconnectedUser);
                            AddChatMessage(new ChatMessage(FindUserId(disconnectedUser), disconnectedUser, string.Format("{0} has left the game.", disconnectedUser), "status"));
                            if (OnPlayerDisconnectedReceived != null)
                            {
                                OnPlayerDisconnectedReceived(disconnectedUser);
                            }
                            break;
                        }
                    case "lobby_disbanded":
                        UnityEngine.Debug.Log("Lobby: received lobby_disbanded");
                        if (OnLobbyDisbandedReceived != null)
                        {
                            OnLobbyDisbandedReceived();
                        }
                        break;
                    case "lobby_full":
                        UnityEngine.Debug.Log("Lobby: received lobby_full");
                        if (OnLobbyFullReceived != null)
                        {
                            OnLobbyFullReceived();
                        }
                        break;
                    case "lobby_resumed":
                        UnityEngine.Debug.Log("Lobby: received lobby_resumed");
                        if (OnLobbyResumedReceived != null)
                        {
                            OnLobbyResumedReceived();
                        }
                        break;
                    case "chat_message":
                        UnityEngine.Debug.Log("Lobby: received chat_message");
                        // Stored with type "chat_message", so it counts toward the unread total.
                        ChatMessage chatMessage = new ChatMessage(rsp.GetString("UserId"), rsp.GetString("Username"), rsp.GetString("Message"), "chat_message");
                        AddChatMessage(chatMessage);
                        break;
                    case "rematch":
                        string rematchUsername = rsp.GetString("Username");
                        bool ready = rsp.GetBoolean("Ready");
                        UnityEngine.Debug.LogFormat("Lobby: received rematch({0}, {1})", rematchUsername, ready);
                        // Ready adds the username without checking for duplicates, while not ready
                        // removes every copy; two ready messages followed by one not-ready message
                        // leave the user out of the list.
                        if (ready)
                        {
                            PlayersWantingRematch.Add(rematchUsername);
                        }
                        else
                        {
                            PlayersWantingRematch.RemoveAll(s => s.Equals(rematchUsername));
                        }
                        StartTimeForCurrentRace = new DateTime(); //NOTE: No current race anymore.
                        if (OnRematchReadyReceived != null)
                        {
                            OnRematchReadyReceived(ready, rematchUsername);
                        }
                        String message = !ready ? "{0} not yet ready for rematch." : "{0} wants a rematch.";
                        // Stored as "rematch_request", so RemoveRematchRequestChatMessages can
                        // strip these lines and the unread count ignores them.
                        AddChatMessage(new ChatMessage(FindUserId(rematchUsername), rematchUsername, string.Format(message, rematchUsername), "rematch_request"));
                        break;
                    default:
                        // Unknown message types are only logged; OnUnknownContentReceived is
                        // raised for unknown levels and cars, not for these.
                        UnityEngine.Debug.LogWarning(
                            "Got unknown message of type '" + type + "' from lobby server. The unknown message was this: \n" + rsp);
                        break;
                }
            }
            finally
            {
                // Re-arms reading so the next Update requests the following message.
                readyToRead = true;
            }
        }
    }
}
