using System;

namespace BraroNo.Utils
{
    public static class DataTimeUtils
    {
        /// <summary>
        /// Unix seconds to local time.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }
    }
}
