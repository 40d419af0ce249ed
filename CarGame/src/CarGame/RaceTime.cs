using UnityEngine;

namespace CarGame
{
    public static class RaceTime
    {
        /// <summary>
        /// Minutes, seconds and hundredths, rounded to the nearest hundredth: 83.4567 gives
        /// "1:23.46" and 9.5 gives "0:09.50".
        /// </summary>
        public static string FormatTime(float seconds)
        {
            int hundredths = Mathf.RoundToInt(seconds * 100);
            return string.Format("{0}:{1:00}.{2:00}", hundredths / 6000, hundredths / 100 % 60, hundredths % 100);
        }
    }
}
