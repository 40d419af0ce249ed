/*
 * Keeps a latency-ranked list of lobby servers and hands it to callers through GetBestServers.
 * Each call runs as a coroutine on a hidden GameObject that survives scene loads. It waits while
 * another call is refreshing, then refreshes only if the cached list is empty or older than ten
 * minutes, fetching names from the REST API and ranking them with a new benchmark. The ranked list
 * is written to settings and read back at construction, so it survives restarts, though it is
 * still refreshed on the first call. When fetching fails, a cached list is served instead of an
 * error.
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
    ////
    /// This class is responsible for keeping a list of all known lobby servers.
    /// It can fetch the list from the REST API and start a coroutine that fetches the list in the background.
    /// Since this class is also responsible for measuring the latency of known servers it also has methods for doing that.
    ////
    public class LobbyServerLocator : ILobbyServerLocator
    {
        const bool DebugLogging = true;
        /// <summary>
        /// Created lazily by Instance; GetInstanceForTesting does not touch it.
        /// </summary>
        static LobbyServerLocator instance;

        private readonly Func<DateTime> dateTimeNowGetter;
        private readonly IRestApi restApi;
        private readonly Func<ILobbyServerBenchmark> lobbyServerBenchmarkCreator;
        private readonly ISettings settings;
        /// <summary>
        /// Starts coroutines. Instance passes the hidden runner's StartCoroutine here, and tests
        /// can pass their own.
        /// </summary>
        private readonly Func<IEnumerator, Coroutine> coroutineRunner;

        private IList<string> sortedServerList;
        /// <summary>
        /// Serializes refreshes. A call arriving during a refresh waits for it to end, then usually
        /// finds the list fresh and returns it without a second fetch.
        /// </summary>
        private bool isFindingBestServers = false;

        private readonly TimeSpan maxAgeForServerList = TimeSpan.FromMinutes(10);
        /// <summary>
        /// MinValue makes the list count as stale on the first call, even when settings supplied
        /// one, since now minus MinValue is far more than ten minutes.
        /// </summary>
        private DateTime lastTimeServerListWasUpdated = DateTime.MinValue;

        public static LobbyServerLocator Instance
        {
            get
            {
                if (instance == null)
                {
                    var gameObject = new GameObject("LobbyServerLocatorCoroutineRunner");
                    // Keeping the runner object across scene loads stops a scene change from
                    // ending the coroutines started on it.
                    UnityEngine.Object.DontDestroyOnLoad(gameObject);
                    var coroutineRunner = gameObject.AddComponent<LobbyServerLocatorCoroutineRunner>();

                    instance = new LobbyServerLocator(RestApi.Instance, () => new LobbyServerBenchmark(), () => DateTime.Now, new Settings.Settings(),
                        coroutineRunner.StartThisCoroutine);
                }

                return instance;
            }
        }

        /// <summary>
        /// Builds a separate instance from the given dependencies; the shared singleton stays
        /// unchanged.
        /// </summary>
        public static LobbyServerLocator GetInstanceForTesting(IRestApi restApiMock, Func<ILobbyServerBenchmark> lobbyServerBenchmarkCreator,
                                                          Func<DateTime> dateTimeNowGetter, ISettings settings, Func<IEnumerator, Coroutine> coroutineRunner)
        {
            return new LobbyServerLocator(restApiMock, lobbyServerBenchmarkCreator, dateTimeNowGetter, settings, coroutineRunner);
        }

        private class LobbyServerLocatorCoroutineRunner : MonoBehaviour
        {
            public Coroutine StartThisCoroutine(IEnumerator coroutine)
            {
                return StartCoroutine(coroutine);
            }
        }

        private LobbyServerLocator(IRestApi restApi, Func<ILobbyServerBenchmark> lobbyServerBenchmarkCreator, Func<DateTime> dateTimeNowGetter,
                                  ISettings settings, Func<IEnumerator, Coroutine> coroutineRunner)
        {
            this.restApi = restApi;
            this.lobbyServerBenchmarkCreator = lobbyServerBenchmarkCreator;
            this.dateTimeNowGetter = dateTimeNowGetter;
            this.settings = settings;
            this.coroutineRunner = coroutineRunner;

            sortedServerList = ReadLobbyServerListFromSettings();
        }

        public void GetBestServers(Action<IList<string>> onBestServersFound, ErrorCallback errorCallback, Func<string, int, ILobby> lobbyCreator)
        {
            coroutineRunner(GetBestServersCoroutine(onBestServersFound, errorCallback, lobbyCreator));
        }

        private IEnumerator GetBestServersCoroutine(Action<IList<string>> onBestServersFound, ErrorCallback errorCallback, Func<string, int, ILobby> lobbyCreator)
        {
            yield return new WaitWhile(() => isFindingBestServers);

            if (ShouldUpdateServerList())
            {
                isFindingBestServers = true;

                try
                {
                    IList<string> receivedServerList = null;
                    yield return UpdateLobbyServerList(
                        (newServerList) =>
                        {
                            TraceLog("Success callback for UpdateLobbyServerList was triggered.");
                            receivedServerList = newServerList;
                        },
                        (errorMessageForUser) =>
                            {
                                TraceLog("Error callback for UpdateLobbyServerList was triggered.");
                                // A cached list still reaches the caller after a failed fetch.
                                // Only when nothing is cached does the caller get the error
                                // message.
                                if (sortedServerList != null && sortedServerList.Count > 0)
                                {
                                    // Trigger fetching of lobby server list next time we get here. This might hold problems if you can't reach any of the backend servers,
                                    // but hopefully it will solve itself later.
                                    lastTimeServerListWasUpdated = DateTime.MinValue;
                                    onBestServersFound(sortedServerList);
                                }
                                else
                                {
                                    errorCallback(errorMessageForUser);
                                }
                            });

                    // Null means the error callback ran and already answered the caller, so
                    // returning here avoids a second answer, and the finally block still clears
                    // the flag.
                    if (receivedServerList == null)
                    {
                        yield break;
                    }

                    TraceLog("Sorting servers...");
                    // If ranking throws, the timestamp is not updated, so the next call fetches
                    // again.
                    yield return SortServersByPingLatencyAndWriteToSortedServerList(receivedServerList, lobbyCreator);

                    // The last call to UpdateLobbyServerList was successful. Store the timestamp.
                    lastTimeServerListWasUpdated = dateTimeNowGetter();
                }
                finally
                {
                    isFindingBestServers = false;
                }
            }

            // Reached both after a refresh and when the cached list was fresh enough to skip one.
            onBestServersFound(sortedServerList);
        }

        private static void TraceLog(string message)
        {
            // Logs only when the Unity logger is enabled and lets plain Log messages through.
            if (Debug.logger.logEnabled && Debug.logger.IsLogTypeAllowed(LogType.Log))
            {
                Debug.Log(message);
            }
        }

        private IEnumerator SortServersByPingLatencyAndWriteToSortedServerList(IList<string> serverList, Func<string, int, ILobby> lobbyCreator)
        {
            // A new benchmark object for each refresh keeps servers and rankings from earlier runs
            // out of this one.
            ILobbyServerBenchmark lobbyServerBenchmark = lobbyServerBenchmarkCreator();
            lobbyServerBenchmark.SetLobbyCreator(lobbyCreator);
            foreach (string server in serverList)
            {
                lobbyServerBenchmark.AddServerForBenchmarking(server);
            }

            yield return lobbyServerBenchmark.RunBenchmarks();
            // Replaces the cache with the benchmark's own list object and persists it right away.
            sortedServerList = lobbyServerBenchmark.GetSortedServerList();
            WriteLobbyServerListToSettings(sortedServerList);
        }

        private IEnumerator UpdateLobbyServerList(Action<IList<string>> callback, ErrorCallback errorCallback)
        {
            // When GetLobbyServers throws synchronously, the error callback answers instead and the
            // wait ends at once.
            var isGettingLobbyServers = true;
            try
            {
                // Each callback runs before the flag is cleared, so the caller's result is already
                // set when the wait below ends.
                restApi.GetLobbyServers(serverlist =>
                    {
                        callback(serverlist);
                        isGettingLobbyServers = false;
                    }, errorMessage =>
                        {
                            errorCallback(errorMessage);
                            isGettingLobbyServers = false;
                        }
                );
            }
            catch
            {
                errorCallback(Messages.ConnectionError);
                isGettingLobbyServers = false;
            }

            yield return new WaitWhile(() => isGettingLobbyServers);
        }

        private bool ShouldUpdateServerList()
        {
            // Null or empty always forces a refresh, whatever the timestamp.
            if (sortedServerList == null || sortedServerList.Count == 0)
            {
                return true;
            }

            var age = dateTimeNowGetter() - lastTimeServerListWasUpdated;
            // Strictly greater, so a list exactly ten minutes old still counts as fresh.
            return age > maxAgeForServerList;
        }

        private IList<string> ReadLobbyServerListFromSettings()
        {
            var lobbyServerList = settings.LobbyServers;
            if (lobbyServerList == null)
            {
                // With no saved list the cache starts null, which ShouldUpdateServerList treats as
                // needing a refresh.
                return null;
            }

            // Sorting by the stored latency restores the saved order; OrderBy is stable, so equal
            // values keep their order from settings.
            return lobbyServerList
                .OrderBy(lobbyServer => lobbyServer.Latency)
                .Select(lobbyServer => lobbyServer.Hostname)
                .ToList();
        }

        private void WriteLobbyServerListToSettings(IList<string> sortedLobbyServerList)
        {
            // Only the order is stored, with each entry's latency derived from its position.
            settings.LobbyServers = sortedLobbyServerList
                .Select((serverName, index) => new LobbyServer { Hostname = serverName, Latency = GetFakeLatencyFromListIndex(index) })
                .ToList();
        }

        private float GetFakeLatencyFromListIndex(int listIndex)
        {
            // Positions 0, 1 and 2 become 0.1, 1.1 and 2.1, so reading back in ascending latency
            // reproduces the list order.
            return listIndex + 0.1f;
        }
    }
}
