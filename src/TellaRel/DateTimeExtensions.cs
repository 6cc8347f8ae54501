/*
 * Converts between DateTime values and Unix epoch milliseconds in both directions.
 */
using System;
using UnityEngine;

namespace TellaRel
{
    public static class DateTimeExtensions
    {
        /// Translate DateTime into Unix time. Where "0" is 01 January 1970
        public static long ToUnixTimestampMilliseconds (this DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime treats a DateTime of Unspecified kind as local time. The cast drops
            // fractional milliseconds, so 1.5 ms after the epoch gives 1.
            return (long)(date.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        /// Convert Unix timestamp into DateTime
        public static DateTime UnixTimeStampToDateTime(this long unixTimeStamp)
        {
            var dateTime = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The result is in local time; for example, 1000 gives one second after the epoch,
            // expressed in the device's time zone.
            dateTime = dateTime.AddMilliseconds(unixTimeStamp).ToLocalTime();
            return dateTime;
        }
    }
}
