using System;

namespace RENVARIA.Common.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Cuts the value down to a whole multiple of the given ticks (TimeSpan.TicksPerSecond gives
        /// the start of the second). The Kind is kept.
        /// </summary>
        public static DateTime Truncate(this DateTime dateTime, long ticks)
        {
            return new DateTime(dateTime.Ticks - (dateTime.Ticks % ticks), dateTime.Kind);
        }

        public static DateTime TruncateToSecondStart(this DateTime dateTime)
        {
            return dateTime.Truncate(TimeSpan.TicksPerSecond);
        }

        public static DateTime TruncateToMinuteStart(this DateTime dateTime)
        {
            return dateTime.Truncate(TimeSpan.TicksPerMinute);
        }

        /// <summary>
        /// The last tick of the value's day, so an end date taken from a date picker includes that
        /// whole day.
        /// </summary>
        public static DateTime ToEndOfDay(this DateTime dateTime)
        {
            return dateTime.Date.AddDays(1).AddTicks(-1);
        }
    }
}
