/*
 * Wraps an ILobby for a friend lobby and relays its events to this session's subscribers under the
 * same names. Read errors and failed car-config sends are both turned into a single
 * connection-error callback that carries a message. StartConnectingToLobby subscribes to the lobby
 * and at once raises the connected event from the key and level given at construction, so
 * subscribers must attach before calling it. UnsubscribeFromLobbyEvents removes the same six
 * handlers.
 */
using CarGame.Model;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CarGame.Network
{
    public class FriendLobbySession : ILobbySession
    {
        private ILobby lobby;
        private LevelDescription level;
        private string lobbyKey;
        /// <summary>
        /// When true, StartConnectingToLobby pushes lobby.PlayerList right away instead of waiting
        /// for the lobby to send a list.
        /// </summary>
        private bool isRematch;

        public FriendLobbySession(ILobby lobby, string lobbyKey, LevelDescription level, bool isRematch)
        {
            this.lobby = lobby;
            this.level = level;
            this.lobbyKey = lobbyKey;
            this.isRematch = isRematch;
        }

        #region events
        public event ConnectedReceived OnConnectedReceived;
        public event Action<List<Player>> OnPlayerListReceived;
        public event Action<int> OnCountdownReceived;
        public event Action OnLobbyClosedReceived;
        public event Action OnUnknownContentReceived;
        public event ErrorCallback OnConnectionError;
        #endregion // events

        #region interface implementation

        public void StartConnectingToLobby()
        {
            Debug.Log($"Starting to connect to friend lobby. isRematch: {isRematch}, lobbyKey = {lobbyKey}");

            lobby.OnConnectedReceived += Lobby_OnConnectedReceived;
            lobby.OnPlayerListReceived += Lobby_OnPlayerListReceived;
            lobby.OnCountdownReceived += Lobby_OnCountdownReceived;
            lobby.OnLobbyClosedReceived += Lobby_OnLobbyClosedReceived;
            lobby.OnReadError += Lobby_OnReadError;
            lobby.OnUnknownContentReceived += Lobby_OnUnknownContentReceived;

            // The connected event is raised locally from the stored values rather than by the
            // lobby; if no one has subscribed yet, it is dropped by the null check in the relay.
            Lobby_OnConnectedReceived(lobbyKey, level);

            if (isRematch)
                Lobby_OnPlayerListReceived(lobby.PlayerList);
        }

        /// <summary>
        /// If StartConnectingToLobby is called twice without this in between, each handler is added
        /// twice and every event is relayed twice.
        /// </summary>
        public void UnsubscribeFromLobbyEvents()
        {
            lobby.OnConnectedReceived -= Lobby_OnConnectedReceived;
            lobby.OnPlayerListReceived -= Lobby_OnPlayerListReceived;
            lobby.OnCountdownReceived -= Lobby_OnCountdownReceived;
            lobby.OnLobbyClosedReceived -= Lobby_OnLobbyClosedReceived;
            lobby.OnReadError -= Lobby_OnReadError;
            lobby.OnUnknownContentReceived -= Lobby_OnUnknownContentReceived;
        }

        public void DisconnectAndDestroy()
        {
            lobby.DisconnectAndDestroy();
        }

        /// <summary>
        /// Keeps the lobby's GameObject from being destroyed when a new scene loads.
        /// </summary>
        public void DontDestroyLobbyOnLoad()
        {
            GameObject.DontDestroyOnLoad(lobby.GetGameObject());
        }

        public void SendCarConfig(string carName, string carSkin, string wheelProductId)
        {
            // The callback runs only when a send fails; the exception text is added after a
            // newline to the message passed to subscribers.
            lobby.SendCarConfig(carName, carSkin, wheelProductId, (exception) => 
            {
                HandleNetworkError($"Could not select new car or wheel:\n{exception}");
            });
        }

        #endregion // interface implementation

        #region lobby events
        /// <summary>
        /// The exception goes only to the log; subscribers get the fixed Messages.ConnectionError
        /// string.
        /// </summary>
        private void Lobby_OnReadError(Exception exception)
        {
            Debug.LogWarningFormat("Friendly lobby got read error: {0}", exception);
            HandleNetworkError(Messages.ConnectionError);
        }

        private void Lobby_OnConnectedReceived(string lobbyId, LevelDescription level)
        {
            // The null check avoids a NullReferenceException when no one has subscribed; every
            // relay below uses the same guard.
            if (OnConnectedReceived != null)
                OnConnectedReceived(lobbyId, level);
        }

        private void Lobby_OnPlayerListReceived(List<Player> playerList)
        {
            if (OnPlayerListReceived != null)
                OnPlayerListReceived(playerList);
        }

        private void Lobby_OnCountdownReceived(int count)
        {
            if (OnCountdownReceived != null)
                OnCountdownReceived(count);
        }

        private void Lobby_OnLobbyClosedReceived()
        {
            if (OnLobbyClosedReceived != null)
                OnLobbyClosedReceived();
        }

        private void Lobby_OnUnknownContentReceived()
        {
            if (OnUnknownContentReceived != null)
                OnUnknownContentReceived();
        }
        #endregion // lobby events

        private void HandleNetworkError(string error)
        {
            if (OnConnectionError != null)
                OnConnectionError(error);
        }
    }
}
