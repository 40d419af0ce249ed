/*
 * Declares the lobby connection contract and PlayerState, which pairs a username with a car state.
 * Each kind of incoming message surfaces as its own event. OnUnknownContentReceived covers
 * unrecognised content and OnReadError covers read failures. Outgoing messages go through the Send
 * methods, and all but SendResumeLobby take only an error callback. The lobby also holds the
 * player list, the chat messages and the start time of the current race. It accepts a clock skew
 * that can be set but not read, and GetGameObject returns the Unity object behind the
 * implementation.
 */
using UnityEngine;
using System.Collections.Generic;
using CarGame.Model;
using CarGame.Car.GameState;

namespace CarGame.Network
{
    public struct PlayerState
    {
        public string Username;
        public CarState CarState;
    }

    public interface ILobby
    {
        event ConnectedReceived OnConnectedReceived;

        event System.Action<List<Player>> OnPlayerListReceived;

        event PingReceived OnPingReceived;

        event System.Action<int> OnCountdownReceived;

        event System.Action OnLobbyClosedReceived;

        event StartReceived OnStartReceived;

        event StateReceived OnStateReceived;

        event PlayerFinishedReceived OnPlayerFinishedReceived;

        event RaceTimeoutReceived OnRaceTimeoutReceived;

        event GameFinishedReceived OnGameFinishedReceived;

        event System.Action OnLobbyDisbandedReceived;

        event System.Action OnLobbyFullReceived;

        event System.Action OnLobbyResumedReceived;

        event ChatMessagesReceived OnChatMessagesReceived;

        event RematchReadyReceived OnRematchReadyReceived;

        event System.Action OnUnknownContentReceived;

        event System.Action<System.Exception> OnReadError;

        List<Player> PlayerList { get; }
        /// <summary>
        /// Write-only, so the lobby consumes this value and callers have no way to read it back.
        /// </summary>
        double ClockSkew { set; }
        IList<ChatMessage> ChatMessages { get; }
        System.DateTime StartTimeForCurrentRace { get; }

        /// <summary>
        /// Sends identity, car setup and lobby options in a single connect message. Unlike Connect,
        /// it takes only an error callback and no success callback.
        /// </summary>
        void ConnectWithConnectMessage(
            string username, string accessToken, string userId, string carName, string carSkinName,
            string wheelProductId, bool reserveLobby, bool isNewbie, bool isFriendGame, string lobbyId,
            System.Action<System.Exception> errorCallback);

        void Connect(System.Action callback, System.Action<System.Exception> errorCallback);

        void Disconnect();

        void DisconnectAndDestroy();

        void Reconnect(System.Action callback, System.Action<System.Exception> errorCallback);

        void SendPing(System.Action<System.Exception> errorCallback);

        void SendSynchronized(System.Action<System.Exception> errorCallback);

        void SendCarConfig(string carName, string carSkin, string wheelProductId, System.Action<System.Exception> errorCallback);

        void SendChatMessage(ChatMessage chatMessage, System.Action<System.Exception> errorCallback);

        void SendPlayerDidOpenChatView(bool didOpen, System.Action<System.Exception> errorCallback);

        void SendPlayerReady(System.Action<System.Exception> errorCallback);

        /// <summary>
        /// Takes a flag, so the same call can signal both readiness and withdrawal of readiness for
        /// a rematch.
        /// </summary>
        void SendPlayerReadyForRematch(bool ready, System.Action<System.Exception> errorCallback);

        void SendPlayerState(CarState carState, System.Action<System.Exception> errorCallback);

        void SendPlayerFinished(float raceTime, System.Action<System.Exception> errorCallback);

        void SendResumeLobby(System.Action callback, System.Action<System.Exception> errorCallback);

        void RemoveRematchRequestChatMessages();

        void MarkAllChatMessagesAsRead();

        int CountNumberOfUnreadChatMessages();

        double SecondsSinceLastReceivedMessage();

        void SetTimeout(int timeoutInMilliseconds);

        void RestoreDefaultTimeout();

        GameObject GetGameObject();
    }
}
