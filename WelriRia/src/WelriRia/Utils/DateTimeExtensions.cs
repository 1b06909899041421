/*
 * Converts between DateTime and whole seconds since the Unix epoch in UTC.
 */
using System;

namespace WelriRia.Utils
{
    public static class DateTimeExtensions
    {
        static readonly DateTime _unixTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixTime(this DateTime owner)
        {
            // Subtract ignores Kind, so a local-time value is treated as if it were UTC. The cast
            // drops fractions: 90.9 seconds past the epoch gives 90.
            return (long)owner.Subtract(_unixTime).TotalSeconds;
        }

        public static DateTime FromUnixTime(this long owner)
        {
            // Returns a UTC DateTime; negative input gives times before the epoch.
            return _unixTime.AddSeconds(owner);
        }
    }
}
