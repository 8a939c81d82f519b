/*
 * Converts between DateTime values, Unix-style millisecond or second counts since 1970-01-01, and
 * formatted strings, and measures the gap between two DateTimes. Two epoch fields are kept, one of
 * unspecified kind and one marked UTC, and methods convert a value to UTC before subtracting the
 * epoch. Some conversions instead use the machine's local zone or a fixed eight-hour offset, so
 * results depend on which method is called. Parsing and formatting follow the current culture
 * unless a format is given.
 */
using System;
using System.Globalization;

namespace com.zalsalio.kabala.commons
{
    public class KTimeTools
    {
        /// <summary>
        /// DateTime subtraction ignores Kind, so this epoch and the UTC one below give the same
        /// results.
        /// </summary>
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0);
        private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string getTimeString()
        {
            // Uses the local clock in the fixed form yyyy-MM-dd HH:mm:ss.
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
        }

        public static string getDateString()
        {
            return string.Format("{0:yyyy-MM-dd}", DateTime.Now);
        }

        public static string getTimeString(string format)
        {
            // The format text is placed inside a composite format item, such as {0:HH:mm}.
            return string.Format("{0:" + format + "}", DateTime.Now);
        }


        /// 将c# DateTime时间格式转换为Unix时间戳格式（毫秒）
        /// <param name="time">时间</param>
        /// <returns>long</returns>
        public static long ConvertDateTimeToUnix(DateTime time)
        {
            // The epoch shifted into local time; in a UTC+8 zone it is 1970-01-01 08:00, so a
            // local time of 08:00:01 that day gives 1000. Dividing by 10000 turns 100 ns ticks
            // into milliseconds.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
            return (time.Ticks - startTime.Ticks) / 10000;
        }

        /// <summary>
        /// 获取系统起算于1970年1月1日的64位毫秒时间编码
        /// </summary>
        /// <returns></returns>
        public static long getJavaLongTime()
        {
            // Milliseconds since the epoch in UTC, with the fraction cut off by the cast.
            return (long)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
        }

        /// <summary>
        /// 将起算于1970年1月1日的64位毫秒时间编码转换为东八区日历时间
        /// </summary>
        /// <returns></returns>
        public static DateTime javaLongTime2DateTime(long javaLongTime)
        {
            // Adds a fixed eight hours whatever the machine's zone, so 0 gives 1970-01-01 08:00;
            // the result's Kind is Unspecified.
            long UTCTimeTick = Jan1st1970.Ticks + javaLongTime * 10000;
            return new DateTime(UTCTimeTick).AddHours(8);
        }

        public static DateTime javaLongTime2GMT(long javaLongTime)
        {
            // The same as above without the offset, so 0 gives 1970-01-01 00:00.
            long UTCTimeTick = Jan1st1970.Ticks + javaLongTime * 10000;
            return new DateTime(UTCTimeTick);
        }


        /// <summary>
        /// 将日历时间转换为起算于1970年1月1日的64位毫秒数
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static long dateTime2JavaTime(DateTime date)
        {
            // ToUniversalTime treats an Unspecified value as local and leaves a Utc value
            // unchanged; integer division drops any sub-millisecond part.
            return (date.ToUniversalTime().Ticks - Jan1st1970.Ticks) / 10000;
        }

        /// <summary>
        /// 计算两日期时间间的时间差
        /// </summary>
        /// <param name="DateTime1"></param>
        /// <param name="DateTime2"></param>
        /// <returns></returns>
        public static string DateDiff(DateTime DateTime1, DateTime DateTime2)
        {
            string dateDiff = null;
            try
            {
                // Only the absolute gap is kept, so the order of the arguments does not matter.
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                // Only the hours part (0 to 23) is shown, so a gap of 1 day 2:03:04 gives
                // "02:03:04".
                string hour = ts.Hours.ToString();
                string minute = ts.Minutes.ToString();
                string second = ts.Seconds.ToString();
                if (ts.Hours < 10)
                {
                    hour = "0" + ts.Hours.ToString();
                }
                if (ts.Minutes < 10)
                {
                    minute = "0" + ts.Minutes.ToString();
                }
                if (ts.Seconds < 10)
                {
                    second = "0" + ts.Seconds.ToString();
                }
                dateDiff = hour + ":" + minute + ":" + second;
            }
            catch
            {
            }
            return dateDiff;
        }

        /// <summary>
        /// 同上，返回天数
        /// </summary>
        /// <param name="DateTime1"></param>
        /// <param name="DateTime2"></param>
        /// <returns></returns>
        public static int DayDiff(DateTime DateTime1, DateTime DateTime2)
        {
            int dateDiff = 0;
            try
            {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                // Whole days only, so a gap of 1 day 23 hours gives 1.
                dateDiff = ts.Days;
            }
            catch
            {
            }
            return dateDiff;
        }

        /// <summary>
        /// 同上，返回小时数
        /// </summary>
        /// <param name="DateTime1"></param>
        /// <param name="DateTime2"></param>
        /// <returns></returns>
        public static int HourDiff(DateTime DateTime1, DateTime DateTime2)
        {
            int dateDiff = 0;
            try
            {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                int day = ts.Days;
                // Whole hours, so a gap of 1 day 2 hours 59 minutes gives 26.
                dateDiff = ts.Hours + day * 24;
            }
            catch
            {
            }
            return dateDiff;
        }

        /// <summary>
        /// 同上，返回分钟数
        /// </summary>
        /// <param name="DateTime1"></param>
        /// <param name="DateTime2"></param>
        /// <returns></returns>
        public static int MinDiff(DateTime DateTime1, DateTime DateTime2)
        {
            int dateDiff = 0;
            try
            {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                int day = ts.Days;
                // Whole minutes, with the seconds dropped.
                dateDiff = ts.Hours * 60 + day * 24 * 60 + ts.Minutes;
            }
            catch
            {
            }
            return dateDiff;
        }

        /// <summary>
        /// 格式化时间成字符串
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static String formatDateTime(DateTime dateTime)
        {
            string FORMAT_FULL_01 = "yyyy-MM-dd HH:mm:ss";
            return formatDateTime(dateTime, FORMAT_FULL_01);
        }

        public static String formatDateTime(DateTime dateTime, string format)
        {
            // Uses the current culture for any culture-dependent parts of the format.
            return dateTime.ToString(format);
        }

        /// <summary>
        /// 格式化时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static String formatLongTime(long time)
        {
            // The argument is read as .NET ticks (100 ns since year 1), not Unix milliseconds; a
            // value outside the DateTime range throws.
            DateTime cal = new DateTime(time);
            return formatDateTime(cal);
        }

        /// <summary>
        /// 获取UTC时间戳 
        /// </summary>
        /// <returns></returns>
        public static Int64 GetUtcUnixTime()
        {
            // UtcNow is already UTC, so this gives the same instant as GetUnixTime().
            return GetUnixTime(DateTime.UtcNow);

        }
        /// <summary>
        /// 获取时间转换后的时间                
        /// </summary>
        /// <param name="timenumber">时间 20130304043102</param>
        /// <param name="timezone">时区: 为8</param>
        /// <returns>真正的时间</returns>
        public static DateTime GetDateTimeFromTimeNumber(string timenumber, int timezone)
        {
            DateTimeFormatInfo dtFormat = new System.Globalization.DateTimeFormatInfo();
            dtFormat.ShortDatePattern = "yyyyMMddHHmmss";
            // Needs exactly 14 digits in yyyyMMddHHmmss form and throws FormatException otherwise;
            // the result has Kind Unspecified.
            DateTime time = DateTime.ParseExact(timenumber, "yyyyMMddHHmmss", dtFormat); //格式化日期时间,为本地化时间
            // The zone is added as hours, so "20130304043102" with 8 gives 2013-03-04 12:31:02.
            time = time.AddHours(timezone);
            return time;
        }


        /// <summary>
        /// 获取Unix时间戳(自1970年1月1日 0点0分0秒以来的毫秒数)
        /// GMT Time 
        /// </summary>
        /// <returns></returns>
        public static Int64 GetUnixTime()
        {
            return GetUnixTime(DateTime.Now);
        }

        /// <summary>
        /// 获取Unix时间戳(自1970年1月1日 0点0分0秒以来的秒数)
        /// GMT Time
        /// </summary>
        /// <returns></returns>
        public static Int64 GetUnixTimeSeconds()
        {
            return GetUnixTimeSeconds(DateTime.Now);
        }

        /// <summary>
        /// 获取Unix时间戳(自1970年1月1日 0点0分0秒以来的毫秒数)
        /// </summary>
        /// <returns></returns>
        public static Int64 GetUnixTime(DateTime dateTime)
        {
            // Convert.ToInt64 rounds to the nearest value, with ties to even, instead of
            // truncating like the tick divisions above.
            return Convert.ToInt64((dateTime.ToUniversalTime() - EPOCH).TotalMilliseconds);
        }

        /// <summary>
        /// 获取Unix时间戳(自1970年1月1日 0点0分0秒以来的秒数)
        /// </summary>
        /// <returns></returns>
        public static Int64 GetUnixTimeSeconds(DateTime dateTime)
        {
            return Convert.ToInt64((dateTime.ToUniversalTime() - EPOCH).TotalSeconds);
        }

        /// <summary>
        /// 将Unix时间戳转换为DateTime类型时间
        /// </summary>
        /// <returns></returns>
        public static DateTime ConvertUnixToDateTime(long unixTime)
        {
            // The local-time epoch, the same start point ConvertDateTimeToUnix uses, so the two
            // methods undo each other.
            System.DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            dtStart = dtStart.AddMilliseconds(unixTime);
            return dtStart;
        }
    }
}
