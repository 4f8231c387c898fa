/*
 * Extension methods that convert between DateTime values and Persian calendar date strings, plus
 * clock-time formatting. ToPersianDate and ToTimeString build text with two-digit padding. The two
 * ToDateTime overloads parse digits at fixed positions and pass them to
 * PersianCalendar.ToDateTime, but they handle failure differently: the HHmmddMMyy form returns
 * DateTime.MinValue on any error, while the YYYYMMDD form throws. Each call creates its own
 * PersianCalendar, so the methods share no state.
 */
using System;
using System.Globalization;

namespace SydaRen.CommonComponents.Helpers
{
    /// <summary>
    /// Helper methods for DateTime structure
    /// </summary>
    public static class DateTimeHelpers
    {
        /// <summary>
        /// Convert Gregorian date to persian string 
        /// </summary>
        /// <param name="datetime"></param>
        /// <param name="seperator">Seperator between parts of date. (Year-Month-Day) or (Yearmonthday)</param>
        /// <returns></returns>
        public static string ToPersianDate(this DateTime datetime, char seperator = '-')
        {
            PersianCalendar pc = new PersianCalendar();
            // The year is not padded but the month and day are, so a separator of '/' gives text
            // such as "1402/07/05".
            string date = String.Format("{0}{1}{2}{3}{4}",
                                            pc.GetYear(datetime),
                                            seperator,
                                            pc.GetMonth(datetime).ToString("00"),
                                            seperator,
                                            pc.GetDayOfMonth(datetime).ToString("00"));
            return date;
        }

        public enum TimeFormat
        {
            HHMM,
            HHMMSS
        }


        public static string ToTimeString(this DateTime dateTime, TimeFormat format = TimeFormat.HHMM, char seperator = ':')
        {
            switch (format)
            {
                case TimeFormat.HHMM:
                    return String.Format("{0}{1}{2}", dateTime.Hour.ToString("00"), seperator, dateTime.Minute.ToString("00"));

                case TimeFormat.HHMMSS:
                    return String.Format("{0}{1}{2}{3}{4}", dateTime.Hour.ToString("00"), seperator, dateTime.Minute.ToString("00"),
                                                            seperator, dateTime.Second.ToString("00"));

                // This branch is reached only for a value outside the two enum members, and it
                // uses the current culture's short time format.
                default: return dateTime.ToShortTimeString();
            }
        }

        /// <summary>
        /// Convert String to DateTime (Persian)
        /// </summary>
        /// <remarks>
        /// HHmmddMMyy
        /// </remarks>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this string dateTime)
        {
            PersianCalendar pc = new PersianCalendar();
            DateTime result = DateTime.MinValue;
            try
            {
                // The fields sit at fixed offsets, so "0930050702" reads as 09:30 on day 05 of
                // month 07, two-digit year 02. A shorter string or one with non-digits throws
                // inside the try, and the method then returns DateTime.MinValue.
                int hour = Convert.ToInt32(dateTime.Substring(0, 2));
                int min = Convert.ToInt32(dateTime.Substring(2, 2));
                int day = Convert.ToInt32(dateTime.Substring(4, 2));
                int month = Convert.ToInt32(dateTime.Substring(6, 2));
                int year = Convert.ToInt32(dateTime.Substring(8, 2));

                // Two-digit years 94 to 99 map to 1394 to 1399, and every other value maps to
                // 14xx, so "02" becomes 1402 and "95" becomes 1395.
                if (year >= 94 && year <= 99)
                {
                    year += 1300;
                }
                else
                {
                    year += 1400;
                }

                // Seconds and milliseconds are always zero. An out-of-range month or day makes
                // PersianCalendar throw, which also leaves MinValue.
                result = pc.ToDateTime(year, month, day, hour, min, 0, 0);
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        public enum TimeOfDay
        {
            Current,
            Start,
            End
        }

        /// <summary>
        /// Convert String to DateTime (Persian)
        /// </summary>
        /// <remarks>
        /// YYYYMMDD
        /// </remarks>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this string dateTime, TimeOfDay timeOfDay)
        {
            // Slashes, dashes and dots are removed, so "1402/07/05" turns into "14020705" for the
            // fixed offsets below.
            dateTime = dateTime.Replace("/", "").Replace("-", "").Replace(".", "").Trim();
            PersianCalendar pc = new PersianCalendar();
            DateTime result = DateTime.MinValue;
            try
            {
                // After the cleanup only the first eight characters are read as YYYYMMDD and any
                // further characters are ignored. A shorter or non-numeric string throws.
                int year = Convert.ToInt32(dateTime.Substring(0, 4));
                int month = Convert.ToInt32(dateTime.Substring(4, 2));
                int day = Convert.ToInt32(dateTime.Substring(6, 2));

                // A TimeOfDay value that matches no case leaves result at DateTime.MinValue.
                switch (timeOfDay)
                {
                    case TimeOfDay.Current:
                        // DateTime.Now is read once, so all parts come from the same moment.
                        var now = DateTime.Now;
                        result = pc.ToDateTime(year, month, day, now.Hour, now.Minute, now.Second, now.Millisecond);
                        break;
                    case TimeOfDay.Start:
                        result = pc.ToDateTime(year, month, day, 0, 0, 0, 0);
                        break;
                    case TimeOfDay.End:
                        // End is the last millisecond of the day, so the range from Start to End
                        // covers the whole day.
                        result = pc.ToDateTime(year, month, day, 23, 59, 59, 999);
                        break;
                }
            }
            catch (Exception)
            {
                // Every parsing or calendar error is replaced by this generic exception, and the
                // original cause is not kept as an inner exception.
                throw new Exception("Invalid String Format");
            }

            return result;
        }
    }
}
