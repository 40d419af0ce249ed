/*
 * Callback-based REST contract for leaderboards, lobby server lists, combined info and experience
 * points, with failures reported as user-facing error messages. RegisterNotifiableDevice instead
 * returns a CustomYieldInstruction, so a coroutine can yield on it.
 */
using Boomlagoon.JSON;
using CarGame.Model;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CarGame.Network
{
    public interface IRestApi
    {
        void GetLeaderboard(LeaderboardType leaderboardType, string levelName, System.Action<JSONObject> callback, ErrorCallback errorCallback);

        void GetLobbyServers(System.Action<IList<string>> callback, ErrorCallback errorCallback);

        void GetCombinedInfo(System.Action<JSONObject> callback, ErrorCallback errorCallback);

        void TransferExperiencePointsTransaction(int amount, string token, System.Action callback, ErrorCallback errorCallback);

        void GetExperiencePoints(System.Action<int> callback, ErrorCallback errorCallback);

        CustomYieldInstruction RegisterNotifiableDevice(string deviceIdentifier, ErrorCallback callback);
    }
}
