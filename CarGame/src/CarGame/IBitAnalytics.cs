/*
 * Declares the analytics contract for sessions, screens, purchases, ad views, button taps, grades
 * and race results. Unity Purchasing is used only for the Product that LogPaymentTransaction
 * takes. StartSession and DoActionsAfterAppResume are lifecycle hooks, and each Log method records
 * one kind of event.
 */
using UnityEngine.Purchasing;

namespace CarGame
{
    public interface IBitAnalytics
    {
        void StartSession();

        void DoActionsAfterAppResume();

        void SetDebugLogEnabled(bool enabled);

        void LogScreen(string screenName);

        void SetUserId(string userId);

        void LogPaymentTransaction(Product product);

        void LogAdImpression(string adType);

        void LogReconnect();

        /// <summary>
        /// Takes the race outcome and the connection statistics in one call: minimum, maximum and
        /// average latency, the ping count, and the 90th and 99th percentiles. The two lists hold x
        /// positions for tow truck calls and user-activated power-ups.
        /// </summary>
        void LogMultiplayerGame(string level, string rubeCarFile, float localCarRaceTime,
                                                    bool localCarDidPassFinishLine, bool raceTimedOut,
                                                    float localCarPositionX, System.Collections.Generic.IList<float> towTruckCallXPositions,
                                                    System.Collections.Generic.IList<float> userActivatedPowerUpXPositions,
                                                    bool isFriendGame, double minLatency, double maxLatency,
                                                    double averageLatency, long pingCount,
                                                    double percentile90, double percentile99);

        void LogPracticeGame(string level, string rubeCarFile, float localCarRaceTime,
                                                 bool localCarDidPassFinishLine, float localCarPositionX,
                                                 System.Collections.Generic.IList<float> towTruckCallXPositions,
                                                 System.Collections.Generic.IList<float> userActivatedPowerUpXPositions);

        void LogGrade(int grade, string level);

        void LogButtonTap(string button, string screen);

        void LogDidLaunchFromNotification(string notificationType);
    }
}
