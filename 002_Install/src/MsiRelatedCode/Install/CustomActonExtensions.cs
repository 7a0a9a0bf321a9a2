/*
 * Adds DateTime formatting helpers that include milliseconds: a fixed month/day/year 12-hour
 * format with AM/PM, and current-culture full or long-time patterns with .fff inserted after the
 * seconds.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Garbenia.Install
{
    public static class CustomActonExtensions
    {
        public static String ToShortDateMilliseconds(this DateTime d)
        {
            return d.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
        }

        public static String ToDateMilliseconds(this DateTime d)
        {
            string pattern = DateTimeFormatInfo.CurrentInfo.FullDateTimePattern;
            // Each seconds field preceded by a colon gets .fff appended, e.g. h:mm:ss tt becomes
            // h:mm:ss.fff tt; a pattern without ':s' gets no milliseconds.
            pattern = Regex.Replace(pattern, "(:ss|:s)", "$1.fff");
            return d.ToString(pattern);
        }

        public static String ToTimeMilliseconds(this DateTime d)
        {
            string pattern = DateTimeFormatInfo.CurrentInfo.LongTimePattern;
            pattern = Regex.Replace(pattern, "(:ss|:s)", "$1.fff");
            return d.ToString(pattern);
        }

    }
}
