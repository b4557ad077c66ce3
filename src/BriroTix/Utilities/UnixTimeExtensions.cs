using System;

namespace BriroTix.Utilities
{
    public static class UnixTimeExtensions
    {
        public static DateTime FromUnixSeconds(this long seconds) => UnixEpoch.AddSeconds((double)seconds);

        /// <summary>
        /// Truncates toward zero and ignores Kind, so pass a UTC value; 1.9 s after the epoch gives
        /// 1.
        /// </summary>
        public static long ToUnixSeconds(this DateTime dateTime) => (long)(dateTime - UnixEpoch).TotalSeconds;

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
