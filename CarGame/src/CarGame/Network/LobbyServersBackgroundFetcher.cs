/*
 * Component that asks the shared LobbyServerLocator for the best servers when it starts and
 * whenever the app resumes from pause, keeping the cached ranking current in the background.
 * Results and errors are only logged, and the locator decides whether a fetch is needed at all.
 */
using UnityEngine;

namespace CarGame.Network
{
    public class LobbyServersBackgroundFetcher : MonoBehaviour
    {
        /// <summary>
        /// Prefab from which each lobby used for benchmarking is built.
        /// </summary>
        public GameObject LobbyServerPrefab;

        public void Start()
        {
            RefreshLobbyServerList();
        }

        public void OnApplicationPause(bool paused)
        {
            // Only resuming triggers a refresh; pausing does nothing.
            if (!paused)
            {
                RefreshLobbyServerList();
            }
        }

        private void RefreshLobbyServerList()
        {
            Debug.Log("Triggering a (potential) refresh of the lobby server list in the background.");
            LobbyServerLocator.Instance.GetBestServers(serverList =>
                    {
                        Debug.Log("Best servers were found (in the background).");
                    }, error => Debug.LogWarning("Could not refresh lobby server list in background: " + error), CreateLobby);
        }

        private Lobby CreateLobby(string servername, int portNumber)
        {
            return Lobby.CreateLobbyFromPrefab(servername, portNumber, LobbyServerPrefab);
        }
    }
}
