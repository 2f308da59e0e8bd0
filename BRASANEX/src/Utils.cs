using System;

namespace BRASANEX
{
    public static class Utils
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Unix seconds of the time, so 2020-05-17 00:00 UTC gives 1589673600.
        /// </summary>
        public static int DateTimeToTimestamp(DateTime dateTime)
        {
            return (int)(dateTime.ToUniversalTime() - Epoch).TotalSeconds;
        }

        /// <summary>
        /// The local time of a Unix timestamp.
        /// </summary>
        public static DateTime TimestampToLocalDateTime(int timestamp)
        {
            return Epoch.AddSeconds(timestamp).ToLocalTime();
        }
    }
}
