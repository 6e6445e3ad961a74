/*
 * Formats remaining time and countdowns as short Chinese text for display.
 */
using Socket.DataPackRecive;
using System;
namespace Socket.Tools
{
    class TimeTools
    {
        /// <summary>
        /// Uses 360-day years and 30-day months, so 400 days gives 1 year, 40 / 30 = 1 month and 10
        /// days. A span that ends in 2030 or later shows as permanent, and this is checked first;
        /// other zero or negative spans reach the expired text. DateTime.Add throws if the sum
        /// falls outside DateTime's range.
        /// </summary>
        public static string RemainingTimeShow(TimeSpan timeSpan)
        {
            int years = timeSpan.Days / 360;
            int months = timeSpan.Days % 360 / 30;
            int days = timeSpan.Days % 360 % 30;
            DateTime dt = DateTime.Now;
            dt = dt.Add(timeSpan);
            if (dt.Year >= 2030)
                return "永久";
            else if (years > 0)
                return $"{years}年{months}月{days}天";
            else if (months > 0)
                return $"{months}月{days}天{timeSpan.Hours}小时";
            else if (days > 0)
                return $"{days}天{timeSpan.Hours}小时{timeSpan.Minutes}分钟";
            else if (timeSpan.Hours > 0)
                return $"{timeSpan.Hours}小时{timeSpan.Minutes}分钟";
            else if (timeSpan.Minutes > 0 || timeSpan.Seconds > 0)
                return $"{timeSpan.Minutes}分钟{timeSpan.Seconds}秒";
            else
                return $"已到期！";
        }
        /// <summary>
        /// With hours the result is HH:MM:SS; otherwise minutes or seconds give MM:SS, so 45
        /// seconds gives 00:45. Days are ignored, and zero or negative spans show the placeholder
        /// text.
        /// </summary>
        public static string LotteryTime(TimeSpan time)
        {
            string timeText;
            if (time.Hours > 0)
            {
                timeText = time.Hours.ToString().PadLeft(2, '0') + ":"
                    + time.Minutes.ToString().PadLeft(2, '0') + ":"
                    + time.Seconds.ToString().PadLeft(2, '0');
            }
            else if (time.Minutes > 0)
            {
                timeText = time.Minutes.ToString().PadLeft(2, '0') + ":"
                    + time.Seconds.ToString().PadLeft(2, '0');
            }
            else if (time.Seconds > 0)
            {
                timeText = time.Minutes.ToString().PadLeft(2, '0') + ":"
                    + time.Seconds.ToString().PadLeft(2, '0');
            }
            else
                timeText = "获取中……";
            return timeText;
        }
    }
}
