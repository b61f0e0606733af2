/*
 * Packs small integers two bits at a time into a byte array and formats DateTime values as fixed
 * text layouts.
 */
using System;

namespace DorteVel
{
    internal static partial class UtilExtensions
    {
        /// <summary>
        /// Packs four 2-bit values per byte, lowest bits first, into a fixed 10-byte array, so it
        /// holds at most 40 values. {1,2,3} gives byte 0 = 1 | 2&lt;&lt;2 | 3&lt;&lt;4 = 57.
        /// </summary>
        public static byte[] GetBytes2BitsPer(this int[] ints)
        {
            var retVal = new byte[10];

            for (int i = 0; i < ints.Length; ++i)
                retVal[i / 4] |= (byte)((ints[i] & 0x03) << ((i % 4) << 1));

            return retVal;
        }

        public static string GetDateTimeString(this DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string GetDateString(this DateTime t)
        {
            return t.ToString("yyyy-MM-dd");
        }

        public static string GetTimeString(this DateTime t)
        {
            return t.ToString("HH:mm:ss");
        }

        public static string UtcDateTimeString(this DateTime dt)
        {
            // Prints month/day/year with two-digit padding. The value's fields are used as they
            // are, with no time-zone conversion, before the UTC suffix.
            return string.Format("{0:00}/{1:00}/{2} {3:00}:{4:00}:{5:00} UTC", dt.Month, dt.Day, dt.Year, dt.Hour, dt.Minute, dt.Second);
        }

        public static string HttpDateString(this DateTime dt)
        {
            //Sun, 28 May 2006 16:46:17 GMT
            dt = dt.ToUniversalTime();

            // The month name comes from CultureSettings.Culture and is cut to three characters,
            // while the weekday comes from the enum name.
            string monthName = CultureSettings.Culture.DateTimeFormat.GetMonthName(dt.Month);

            return string.Format("{0}, {1} {2} {3} {4}:{5}:{6} GMT",
                                    dt.DayOfWeek.ToString().Substring(0, 3),
                                    (dt.Day < 10) ? "0" + dt.Day : dt.Day.ToString(),
                                    monthName.Substring(0, 3),
                                    dt.Year,
                                    (dt.TimeOfDay.Hours < 10) ? "0" + dt.TimeOfDay.Hours : dt.TimeOfDay.Hours.ToString(),
                                    (dt.TimeOfDay.Minutes < 10) ? "0" + dt.TimeOfDay.Minutes : dt.TimeOfDay.Minutes.ToString(),
                                    (dt.TimeOfDay.Seconds < 10) ? "0" + dt.TimeOfDay.Seconds : dt.TimeOfDay.Seconds.ToString()
                                );
        }
    }
}
