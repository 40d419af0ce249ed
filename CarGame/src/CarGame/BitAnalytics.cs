/*
 * Implements IBitAnalytics by writing each event as one Debug.Log line. Every public method turns
 * its arguments into alternating name and value pairs and hands them to LogEvent, which joins them
 * after the event name; lists of positions are first turned into text by FormatPositions. One
 * lazily created instance is shared through Instance, and IsBetaBuild is a static flag read by
 * CurrentBuildIsBeta. No other state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;

namespace CarGame
{
    /// <summary>
    /// The game's analytics. The analytics service itself is outside the game, so each event is
    /// written to the log.
    /// </summary>
    public class BitAnalytics : IBitAnalytics
    {
        /// <summary>
        /// Whether this build is one handed to the beta testers, as the player's build settings say.
        /// </summary>
        public static bool IsBetaBuild;

        /// <summary>
        /// Created on the first read of Instance and reused after that; nothing in this class
        /// replaces it.
        /// </summary>
        private static IBitAnalytics instance;

        public static IBitAnalytics Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BitAnalytics();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gives whatever was last assigned to IsBetaBuild, which is false until something sets it.
        /// </summary>
        public static bool CurrentBuildIsBeta()
        {
            return IsBetaBuild;
        }

        public void StartSession()
        {
            LogEvent("StartSession");
        }

        public void DoActionsAfterAppResume()
        {
            LogEvent("AppResume");
        }

        public void SetDebugLogEnabled(bool enabled)
        {
            // For example, SetDebugLogEnabled(true) logs "Analytics event: SetDebugLogEnabled
            // enabled=True", since a bool formats as True or False.
            LogEvent("SetDebugLogEnabled", "enabled", enabled);
        }

        public void LogScreen(string screenName)
        {
            LogEvent("Screen", "name", screenName);
        }

        public void SetUserId(string userId)
        {
            LogEvent("SetUserId", "user_id", userId);
        }

        public void LogPaymentTransaction(Product product)
        {
            // The price is the store's localized display string, not a number.
            LogEvent("PaymentTransaction", "product_id", product.definition.id, "price", product.metadata.localizedPriceString);
        }

        public void LogAdImpression(string adType)
        {
            LogEvent("AdImpression", "type", adType);
        }

        public void LogReconnect()
        {
            LogEvent("Reconnect");
        }

        public void LogMultiplayerGame(string level, string rubeCarFile, float localCarRaceTime,
                                       bool localCarDidPassFinishLine, bool raceTimedOut,
                                       float localCarPositionX, IList<float> towTruckCallXPositions,
                                       IList<float> userActivatedPowerUpXPositions,
                                       bool isFriendGame, double minLatency, double maxLatency,
                                       double averageLatency, long pingCount,
                                       double percentile90, double percentile99)
        {
            // Floats, doubles and the long are formatted by string.Format under the current
            // culture, while the two position lists are already text from FormatPositions.
            LogEvent("MultiplayerGame",
                "level", level,
                "car", rubeCarFile,
                "race_time", localCarRaceTime,
                "did_pass_finish_line", localCarDidPassFinishLine,
                "race_timed_out", raceTimedOut,
                "position_x", localCarPositionX,
                "tow_truck_calls", FormatPositions(towTruckCallXPositions),
                "power_ups", FormatPositions(userActivatedPowerUpXPositions),
                "is_friend_game", isFriendGame,
                "min_latency", minLatency,
                "max_latency", maxLatency,
                "average_latency", averageLatency,
                "ping_count", pingCount,
                "percentile_90", percentile90,
                "percentile_99", percentile99);
        }

        public void LogPracticeGame(string level, string rubeCarFile, float localCarRaceTime,
                                    bool localCarDidPassFinishLine, float localCarPositionX,
                                    IList<float> towTruckCallXPositions,
                                    IList<float> userActivatedPowerUpXPositions)
        {
            LogEvent("PracticeGame",
                "level", level,
                "car", rubeCarFile,
                "race_time", localCarRaceTime,
                "did_pass_finish_line", localCarDidPassFinishLine,
                "position_x", localCarPositionX,
                "tow_truck_calls", FormatPositions(towTruckCallXPositions),
                "power_ups", FormatPositions(userActivatedPowerUpXPositions));
        }

        public void LogGrade(int grade, string level)
        {
            LogEvent("Grade", "grade", grade, "level", level);
        }

        public void LogButtonTap(string button, string screen)
        {
            LogEvent("ButtonTap", "button", button, "screen", screen);
        }

        public void LogDidLaunchFromNotification(string notificationType)
        {
            LogEvent("DidLaunchFromNotification", "type", notificationType);
        }

        /// <summary>
        /// Writes one line: the event name followed by its parameters as name=value pairs.
        /// </summary>
        private static void LogEvent(string eventName, params object[] namesAndValues)
        {
            var line = "Analytics event: " + eventName;
            // Arguments are read two at a time, the name at i and its value at i + 1; a null value
            // formats as empty text, so LogScreen(null) logs "Analytics event: Screen name=".
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                line += string.Format(" {0}={1}", namesAndValues[i], namesAndValues[i + 1]);
            }
            Debug.Log(line);
        }

        private static string FormatPositions(IList<float> positions)
        {
            // Each position is written with one decimal place, so 1.24 and 30 give "[1.2,30.0]"
            // and an empty list gives "[]".
            return "[" + string.Join(",", positions.Select(x => x.ToString("F1"))) + "]";
        }
    }
}
