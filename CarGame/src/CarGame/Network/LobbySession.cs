/*
 * Asks the shared lobby server locator for a latency-sorted server list, connects to the first
 * entry and, on any send, connect or read error, tears down that lobby and connects to the next
 * entry until the list runs out. Once a server accepts the connection, a ping loop feeds a
 * per-connection TimeSynchronizer until it can report a clock skew, which is then set on the lobby
 * before the server is told the client is synchronized. The other lobby events are passed on
 * unchanged through this session's own events. The current lobby, the server list, the index into
 * it, the synchronizer and a destroyed flag are state shared by these callbacks.
 * StartConnectingToLobby must come first, because SendCarConfig and DontDestroyLobbyOnLoad use the
 * lobby without checking for null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CarGame.Model;
using CarGame.Settings;
using UnityEngine;

namespace CarGame.Network
{
    /// <summary>
    /// Connects to the best server, falls through the sorted list on errors and syncs the clock
    /// before telling the server it is synchronized.
    /// </summary>
    public class LobbySession : ILobbySession
    {
        /// <summary>
        /// Lets the session schedule the delayed WaitAndSync without being a MonoBehaviour itself;
        /// when the runner is null, ReceivedPing stops the ping loop instead of scheduling the next
        /// ping.
        /// </summary>
        public interface ICoroutineRunner
        {
            Coroutine StartCoroutine(IEnumerator coroutine);
        }

        /// <summary>
        /// Seconds to wait between sync pings while the clock skew is not yet available.
        /// </summary>
        const float DelayBetweenPings = 0.3f;
        readonly ISettings settings;
        private readonly ILobbyServerLocator lobbyServerLocator;
        private readonly ICoroutineRunner coroutineRunner;
        /// <summary>
        /// Used both to create the lobby for each connection attempt and, through GetBestServers,
        /// by the locator's benchmark.
        /// </summary>
        private readonly Func<string, int, ILobby> lobbyCreator;

        TimeSynchronizer timeSynchronizer;
        ILobby lobby;
        /// <summary>
        /// Replaced on every ConnectToBestServer call; currentServerIndex points into it and is
        /// only reset by StartConnectingToLobby.
        /// </summary>
        String[] sortedServerList;
        int currentServerIndex;
        private bool thisObjectIsDestroyed;

        /// <summary>
        /// A null locator falls back to the shared LobbyServerLocator.Instance, and null settings
        /// fall back to a new Settings object.
        /// </summary>
        public LobbySession(Func<string, int, ILobby> lobbyCreator, ICoroutineRunner coroutineRunner, ILobbyServerLocator lobbyServerLocator = null, ISettings settings = null)
        {
            this.lobbyCreator = lobbyCreator;
            this.coroutineRunner = coroutineRunner;
            if (lobbyServerLocator == null)
            {
                this.lobbyServerLocator = LobbyServerLocator.Instance;
            }
            else
            {
                this.lobbyServerLocator = lobbyServerLocator;
            }

            if (settings == null)
            {
                this.settings = new Settings.Settings();
            }
            else
            {
                this.settings = settings;
            }
        }

        public event ConnectedReceived OnConnectedReceived;

        public event Action<List<Player>> OnPlayerListReceived;

        public event Action<int> OnCountdownReceived;

        public event Action OnLobbyClosedReceived;

        public event Action OnUnknownContentReceived;

        public event ErrorCallback OnConnectionError;

        public void StartConnectingToLobby()
        {
            // Each new attempt starts over at the fastest server.
            currentServerIndex = 0;
            // The locator answers later from a coroutine, either with a sorted list (possibly the
            // previous one if the fetch failed) or, when it has no list at all, through
            // HandleNetworkError.
            lobbyServerLocator.GetBestServers(ConnectToBestServer, HandleNetworkError, lobbyCreator);
        }

        public void DisconnectAndDestroy()
        {
            timeSynchronizer = null;
            // The flag makes late callbacks from pending async calls return early.
            thisObjectIsDestroyed = true;
            if (lobby != null)
            {
                UnsubscribeFromLobbyEvents();
                lobby.DisconnectAndDestroy();
                lobby = null;
            }
        }

        public void DontDestroyLobbyOnLoad()
        {
            // Expects Connect to have created a lobby; it keeps the lobby's GameObject alive
            // across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(lobby.GetGameObject());
        }

        public void SendCarConfig(string carName, string carSkin, string wheelProductId)
        {
            // A failed send is handled like a failed connection, so it switches this session to
            // the next server.
            lobby.SendCarConfig(carName, carSkin, wheelProductId, HandleErrorByReconnectingIfPossible);
        }

        /// <summary>
        /// Does nothing when there is no lobby; removing handlers that were never added has no
        /// effect on C# events.
        /// </summary>
        public void UnsubscribeFromLobbyEvents()
        {
            if (lobby != null)
            {
                lobby.OnConnectedReceived -= ReceivedConnect;
                lobby.OnPingReceived -= ReceivedPing;
                lobby.OnPlayerListReceived -= ReceivedPlayerList;
                lobby.OnCountdownReceived -= ReceivedCountdown;
                lobby.OnLobbyClosedReceived -= ReceivedLobbyClosed;
                lobby.OnReadError -= ReceivedReadError;
                lobby.OnUnknownContentReceived -= ReceivedUnknownContent;
            }
        }

        /// <summary>
        /// Assumes a non-empty list; an empty one would index out of range here.
        /// </summary>
        void ConnectToBestServer(IList<String> servers)
        {
            if (thisObjectIsDestroyed)
            {
                Debug.Log("LobbySession and its lobby has been destroyed, so we stop this call which is a leftover from async call to RestApi.");
                return;
            }

            sortedServerList = servers.ToArray();

            Debug.Log("Server list used (in latency order) is: " + string.Join(",", sortedServerList));

            // After StartConnectingToLobby the index is 0, so the first connection goes to the
            // lowest-latency server.
            var servername = sortedServerList[currentServerIndex];
            Connect(servername);
        }

        private void HandleErrorByReconnectingIfPossible(Exception exception)
        {
            if (thisObjectIsDestroyed)
            {
                Debug.Log("LobbySession and its lobby has been destroyed, so we stop this call which is a leftover from async call to RestApi.");
                return;
            }

            // The name is read before the increment, so the log names the server that failed.
            Debug.LogWarning("Error for lobby server '" + GetCurrentServerName() + "'. Going to reconnect to next server. Error was: " + exception);

            // Moves strictly forward; once every server has failed, only the error event fires and
            // nothing retries.
            currentServerIndex++;
            // Example: with three servers, failures at indices 0, 1 and 2 move the index to 3,
            // which fails this test, so OnConnectionError fires once.
            if (currentServerIndex < sortedServerList.Count())
            {
                var servername = sortedServerList[currentServerIndex];
                Debug.Log("Reconnecting to next server in list: " + servername);
                Connect(servername);
            }
            else
            {
                Debug.LogWarning("No more lobby servers to try to connect to. Showing error message to end-user and exiting. Error was: " + exception);
                // With no subscriber the final failure is only logged.
                if (OnConnectionError != null)
                {
                    OnConnectionError(Messages.ConnectionError);
                }
            }
        }

        void Connect(String servername)
        {
            // Detaches handlers from the previous lobby so its late events cannot reach this
            // session, and closes it.
            UnsubscribeFromLobbyEvents();
            if (lobby != null)
            {
                lobby.DisconnectAndDestroy();
            }

            // Every server is reached on the same fixed port; only the hostname changes between
            // attempts.
            lobby = lobbyCreator(servername, 443);
            lobby.OnConnectedReceived += ReceivedConnect;
            lobby.OnPingReceived += ReceivedPing;
            lobby.OnPlayerListReceived += ReceivedPlayerList;
            lobby.OnCountdownReceived += ReceivedCountdown;
            lobby.OnLobbyClosedReceived += ReceivedLobbyClosed;
            lobby.OnReadError += ReceivedReadError;
            lobby.OnUnknownContentReceived += ReceivedUnknownContent;

            // A fresh synchronizer per connection, because skew samples from another server do not
            // apply.
            timeSynchronizer = new TimeSynchronizer();

            string carName = settings.CarName;
            var carSkin = settings.CarSkin;

            // The car's product id is looked up from name and skin because the wheel selection in
            // settings is stored per product id.
            var carProductId = CarDescriptionRepository.Instance.GetDescription(carName, carSkin).Id;
            var wheelProductId = settings.GetSelectedWheelForCar(carProductId);

            // Any error while connecting goes to the reconnect handler, so an unreachable server
            // moves the session on to the next one.
            lobby.ConnectWithConnectMessage(settings.Username, settings.AccessToken, settings.UserId, carName, carSkin, wheelProductId, false, settings.UserIsNewbie, false, null, HandleErrorByReconnectingIfPossible);
        }

        private void ReceivedReadError(Exception exception)
        {
            string servername = GetCurrentServerName();
            Debug.Log("Lobby server '" + servername + "' has a read error: " + exception);

            // Read errors trigger the same fallback as send errors, moving this session to the
            // next server.
            HandleErrorByReconnectingIfPossible(exception);
        }

        private string GetCurrentServerName()
        {
            string serverName = "[no server]";
            // Guards both a missing list and an index already past the end after the last failure.
            if (sortedServerList != null && sortedServerList.Count() > currentServerIndex)
            {
                serverName = sortedServerList[currentServerIndex];
            }
            return serverName;
        }

        void Sync()
        {
            if (thisObjectIsDestroyed)
            {
                Debug.Log("LobbySession and its lobby has been destroyed, so we stop this call which is a leftover from async call to RestApi.");
                return;
            }

            // The reply arrives as ReceivedPing, which either finishes synchronization or
            // schedules WaitAndSync, which calls this method again.
            lobby.SendPing(HandleErrorByReconnectingIfPossible);
        }

        void SendSynchronized()
        {
            if (thisObjectIsDestroyed)
            {
                Debug.Log("LobbySession and its lobby has been destroyed, so we stop this call which is a leftover from async call to RestApi.");
                return;
            }

            // An error here also makes the session reconnect to the next server, where
            // synchronization starts over.
            lobby.SendSynchronized(HandleErrorByReconnectingIfPossible);
        }

        void ReceivedConnect(string lobbyId, LevelDescription level)
        {
            if (OnConnectedReceived != null)
            {
                // Subscribers hear about the connection before clock synchronization has started.
                OnConnectedReceived(lobbyId, level);
            }

            // Starts the clock-sync ping loop as soon as the server accepts the connection.
            Sync();
        }

        void ReceivedPing(double latencyInSeconds, DateTime serverTimeAtResponse, DateTime localTimeAtRequest)
        {
            // Null after DisconnectAndDestroy, so pings arriving after teardown are ignored.
            if (timeSynchronizer != null)
            {
                timeSynchronizer.AddRoundtripLatency(latencyInSeconds, serverTimeAtResponse, localTimeAtRequest);

                double skew;
                bool skewIsAvailable = timeSynchronizer.CalculateClockSkew(out skew);

                // Pings repeat, spaced by DelayBetweenPings, until the synchronizer reports a
                // skew; then the skew is applied and the server is told.
                if (skewIsAvailable)
                {
                    Debug.Log("Synchronized with clock skew " + skew);
                    lobby.ClockSkew = skew;
                    SendSynchronized();
                }
                else
                {
                    if (coroutineRunner == null)
                    {
                        Debug.Log("LobbySession.ReceivedPing: coroutineRunner was null. Ignoring.");
                        return;
                    }

                    try
                    {
                        // If starting the coroutine throws, the error is only logged and no
                        // further ping is sent, so synchronization stops for this connection.
                        coroutineRunner.StartCoroutine(WaitAndSync());
                    }
                    catch (Exception exception)
                    {
                        Debug.LogErrorFormat("LobbySession.ReceivedPing: error running WaitAndSync: {0}", exception);
                        Debug.LogException(exception);
                    }
                }
            }
        }

        IEnumerator WaitAndSync()
        {
            // Example: if the synchronizer needs four samples, at least three waits of 0.3 seconds
            // pass, plus each round trip, before the skew is applied.
            yield return new WaitForSeconds(DelayBetweenPings);
            Sync();
        }

        void ReceivedPlayerList(List<Player> newPlayerList)
        {
            if (OnPlayerListReceived != null)
            {
                OnPlayerListReceived(newPlayerList);
            }
        }

        void ReceivedCountdown(int counter)
        {
            if (OnCountdownReceived != null)
            {
                OnCountdownReceived(counter);
            }
        }

        void ReceivedLobbyClosed()
        {
            if (OnLobbyClosedReceived != null)
            {
                OnLobbyClosedReceived();
            }

            // Nothing more is expected from a closed lobby; the lobby object itself is kept.
            UnsubscribeFromLobbyEvents();
        }

        void ReceivedUnknownContent()
        {
            if (OnUnknownContentReceived != null)
            {
                OnUnknownContentReceived();
            }
        }

        /// <summary>
        /// Only reached when the locator has no list to offer; nothing here retries, so a new
        /// StartConnectingToLobby call is needed.
        /// </summary>
        void HandleNetworkError(string error)
        {
            if (OnConnectionError != null)
            {
                OnConnectionError(error);
            }
            else
            {
                Debug.Log("LobbyServer got a network error, nobody cared.");
            }
        }
    }
}
