/*
 * Declares the callback delegates shared across the network contracts, together with the server
 * locator contract. GetBestServers reports either a list of server strings or a user-facing error
 * message. Its lobby factory has the same shape as the one in
 * ILobbyServerBenchmark.SetLobbyCreator. PingReceived carries latency in seconds, the server time
 * at the response and the local time at the request.
 */
using System.Collections;
using System.Collections.Generic;

namespace CarGame.Network
{
    public delegate void ChatMessagesReceived(IList<Model.ChatMessage> allChatMessages);

    public delegate void ConnectedReceived(string lobbyId, Model.LevelDescription level);

    public delegate void PlayerFinishedReceived(string username, float elapsedTime);

    public delegate void PingReceived(double latencyInSeconds, System.DateTime serverTimeAtResponse, System.DateTime localTimeAtRequest);

    public delegate void CreateUserCallback(string userId, string username, string token);

    public delegate void LoginCallback(string userId, string token);

    public delegate void ErrorCallback(string errorMessageForUser);

    public delegate void GameFinishedReceived(Dictionary<string, float> playerTimes, bool localPlayerImprovedRaceTime);

    public interface ILobbyServerLocator
    {
        void GetBestServers(System.Action<IList<string>> onBestServersFound, ErrorCallback errorCallback, System.Func<string, int, ILobby> lobbyCreator);
    }
}
