using System;
using System.Globalization;
using Boomlagoon.JSON;

namespace CarGame.Extensions
{
    public static class JSONObjectExtensions
    {
        /// <summary>
        /// The format of the dates the lobby server sends:
        /// ISO 8601 in UTC with milliseconds and a 'Z', e.g. "2026-12-14T13:00:00.000Z".
        /// </summary>
        private const string UtcDateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        /// <summary>
        /// The date under the key as a UTC DateTime, parsed with the invariant culture. When the key
        /// is missing or its value is not such a date, the default DateTime, which Lobby and
        /// GameViewController take as no time at all.
        /// </summary>
        public static DateTime GetUtcDateTime(this JSONObject jsonObject, string key)
        {
            DateTime dateTime;
            if (DateTime.TryParseExact(jsonObject.GetString(key), UtcDateTimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dateTime))
            {
                return dateTime;
            }

            return default(DateTime);
        }
    }
}
