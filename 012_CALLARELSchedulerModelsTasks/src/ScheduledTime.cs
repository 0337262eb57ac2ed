/*
 * Holds a time of day and computes how long to wait until its next occurrence. It also parses and
 * formats that time as hh:mm:ss text.
 */
using System;

namespace CALLAREL.Scheduler.Models.Tasks
{
    public class ScheduledTime
    {
        public int Hour { get; }
        public int Minute { get; }
        public int Second { get; }

        public ScheduledTime(int hour = 0, int minute = 0, int second = 0)
        {
            Hour = hour;
            Minute = minute;
            Second = second;
        }

        /// <summary>
        /// Example: at 03:00 a 02:00:00 schedule has already passed today, so it moves to tomorrow
        /// and the wait is 23 hours. At 01:30 the wait is 30 minutes. When now is not later than
        /// the scheduled time, the wait is never negative.
        /// </summary>
        public TimeSpan GetStartTime()
        {
            DateTime now = DateTime.Now;
            DateTime scheduledTime = new DateTime(now.Year, now.Month, now.Day, Hour, Minute, Second, 0);
            if(now > scheduledTime)
                scheduledTime = scheduledTime.AddDays(1);

            TimeSpan startTime = scheduledTime - now;
            if(startTime <= TimeSpan.Zero)
                startTime = TimeSpan.Zero;

            return startTime;
        }

        public override string ToString() => $"{Hour:00}:{Minute:00}:{Second:00}";

        /// <summary>
        /// Only the number of colon-separated parts and their integer form are checked, so
        /// "25:00:00" parses. The ranges are checked only when GetStartTime builds a DateTime.
        /// </summary>
        public static bool TryParse(string timeString, out ScheduledTime time)
        {
            time = null;

            // Expect the time to be in hh:mm:ss format
            string[] parts = timeString.Split(new[] { ':' });
            if(parts.Length != 3)
                return false;

            if(!int.TryParse(parts[0], out int hour))
                return false;

            if(!int.TryParse(parts[1], out int minute))
                return false;

            if(!int.TryParse(parts[2], out int second))
                return false;

            time = new ScheduledTime(hour, minute, second);
            return true;
        }
    }
}
