/*
 * Narrower lobby contract that reuses ILobby's event delegate types for a subset of its events and
 * adds OnConnectionError with a user-facing message. StartConnectingToLobby takes no callbacks, so
 * its outcomes can arrive only through these events.
 */
namespace CarGame.Network
{
    public interface ILobbySession
    {
        event ConnectedReceived OnConnectedReceived;

        event System.Action<System.Collections.Generic.List<Model.Player>> OnPlayerListReceived;

        event System.Action<int> OnCountdownReceived;

        event System.Action OnLobbyClosedReceived;

        event System.Action OnUnknownContentReceived;

        event ErrorCallback OnConnectionError;

        void StartConnectingToLobby();

        void UnsubscribeFromLobbyEvents();

        void DisconnectAndDestroy();

        void DontDestroyLobbyOnLoad();

        void SendCarConfig(string carName, string carSkin, string wheelProductId);
    }
}
