/*
 * Ranks lobby servers by measured latency. Callers register a lobby factory and server names, then
 * run RunBenchmarks as a Unity coroutine. It builds one LobbyPinger per server and starts them all
 * at once, then waits on each in turn, so a run takes about as long as the slowest server rather
 * than the sum of all. Each pinger connects, sends three pings one after another, records their
 * latencies and disconnects, while an error marks it as worst. The pingers are then sorted by mean
 * latency and their names are copied into the list that GetSortedServerList returns, which refuses
 * to answer before a run has ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CarGame.Network
{
    public class LobbyServerBenchmark : ILobbyServerBenchmark
    {
        /// <summary>
        /// Set in a finally block, so it turns true once RunBenchmarks ends, even when it ended by
        /// an exception and the sorted list was never filled.
        /// </summary>
        private bool runBenchmarksHasRun = false;
        private Func<string, int, ILobby> lobbyCreator = null;
        private List<string> serverList = new List<string>();
        /// <summary>
        /// Filled only at the very end of RunBenchmarks, fastest server first.
        /// </summary>
        private List<string> sortedServerList = new List<string>();

        public LobbyServerBenchmark()
        {
        }

        public void SetLobbyCreator(Func<string, int, ILobby> lobbyCreator)
        {
            this.lobbyCreator = lobbyCreator;
        }

        public void AddServerForBenchmarking(string server)
        {
            serverList.Add(server);
        }

        public IEnumerator RunBenchmarks()
        {
            try
            {
                List<LobbyPinger> lobbyPingers = new List<LobbyPinger>();
                // Creating a pinger calls the lobby factory, and a factory failure escapes from
                // here wrapped in CoroutineStoppedException.
                foreach (string servername in serverList)
                {
                    lobbyPingers.Add(new LobbyPinger(servername, lobbyCreator));
                }

                foreach (LobbyPinger lobbyPinger in lobbyPingers)
                {
                    lobbyPinger.StartPinging();
                }

                // All pings are already in flight, so waiting on servers one by one adds no time.
                // A server's result is logged once it and every earlier server have finished.
                foreach (LobbyPinger lobbyPinger in lobbyPingers)
                {
                    yield return lobbyPinger.WaitForPingToFinish();
                    UnityEngine.Debug.Log(lobbyPinger.Servername + " got mean latency " + lobbyPinger.GetMeanLatency());
                }

                // Sort uses LobbyPinger.CompareTo, ascending by mean latency, and failed servers
                // report double.MaxValue and so land last.
                lobbyPingers.Sort();

                UnityEngine.Debug.Log("Benchmarks is now done. Sorted servers by mean latency is: ");

                foreach (LobbyPinger lobbyPinger in lobbyPingers)
                {
                    UnityEngine.Debug.Log(lobbyPinger.Servername + " got mean latency " + lobbyPinger.GetMeanLatency());
                }

                foreach (LobbyPinger lobbyPinger in lobbyPingers)
                {
                    sortedServerList.Add(lobbyPinger.Servername);
                }
            }
            finally
            {
                runBenchmarksHasRun = true;
            }
        }

        public IList<string> GetSortedServerList()
        {
            if (!runBenchmarksHasRun)
            {
                throw new InvalidOperationException("RunBenchmarks must be called first");
            }

            return sortedServerList;
        }

        class CoroutineStoppedException : Exception
        {
            public CoroutineStoppedException(String message, Exception nestedException)
                : base(message, nestedException)
            {
            }
        }

        /// <summary>
        /// Measures one server. It owns one lobby connection, keeps up to three latency samples and
        /// turns to failed on any connect, send or read error.
        /// </summary>
        class LobbyPinger : IComparable<LobbyPinger>
        {
            private const int NumberOfTimesToPing = 3;
            private ILobby lobby;
            private int currentPingCount = 0;
            private bool failed = false;
            private double[] pingResults = new double[NumberOfTimesToPing];

            public LobbyPinger(String servername, Func<string, int, ILobby> lobbyCreator)
            {
                Servername = servername;
                try
                {
                    // Port 443 is used for every server.
                    lobby = lobbyCreator(servername, 443);
                }
                catch (Exception exception)
                {
                    throw new CoroutineStoppedException("Could not create lobby instance. This means that the GameObject that started this coroutine has been destroyed.", exception);
                }

                lobby.OnPingReceived += DidReceivePing;
                lobby.OnReadError += DidReceiveError;
            }

            public string Servername { get; private set; }

            public void StartPinging()
            {
                // Only the first ping is sent here, after the connection succeeds. Each later ping
                // is sent from DidReceivePing, so pings never overlap.
                lobby.Connect(() => lobby.SendPing(DidReceiveError), DidReceiveError);
            }

            public IEnumerator WaitForPingToFinish()
            {
                // Ends when three replies have arrived or an error occurred, and the lobby is torn
                // down in both cases.
                yield return new WaitUntil(() => ShouldStopPinging());
                if (lobby != null)
                {
                    lobby.DisconnectAndDestroy();
                }
            }

            public double GetMeanLatency()
            {
                if (failed)
                {
                    return double.MaxValue;
                }

                // Averages all three slots, so replies of 0.05, 0.07 and 0.06 seconds give 0.06.
                return pingResults.Average();
            }

            public int CompareTo(LobbyPinger other)
            {
                if (other == null)
                {
                    // A null other sorts after this pinger.
                    return -1;
                }

                return GetMeanLatency().CompareTo(other.GetMeanLatency());
            }

            bool ShouldStopPinging()
            {
                return currentPingCount >= NumberOfTimesToPing || failed;
            }

            void DidReceivePing(double latencyInSeconds, DateTime serverTimeAtResponse, DateTime localTimeAtRequest)
            {
                Debug.Log("Got ping " + currentPingCount);

                // The sample goes into the slot for the current count before the count grows.
                // After the third reply the count is 3, ShouldStopPinging turns true and no
                // further ping is sent.
                pingResults[currentPingCount] = latencyInSeconds;
                currentPingCount++;
                
                if (!ShouldStopPinging())
                {
                    lobby.SendPing(DidReceiveError);
                }
            }

            void DidReceiveError(Exception exception)
            {
                Debug.LogWarning("Failed during ping of lobby server: " + exception);
                // Any error ends the wait and ranks this server worst, whatever samples were
                // already taken.
                failed = true;
            }
        }
    }
}
