/*
 * Models daily submission times as hours, minutes and seconds that convert to and from TimeSpan,
 * and validates that each time falls within one day. The view model sets each of its three
 * schedules to a fixed default through the implicit TimeSpan conversion.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class TimeOfDayAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // Converts through the implicit TimeSpan operator. For example, 23:59:59 gives 86,399
            // seconds and passes, while a full day of 86,400 seconds does not.
            return (SubmissionTime)value < TimeSpan.FromDays(1.0);
        }
    }

    [TimeOfDay]
    public class SubmissionTime
    {
        [Range(0, 23)]
        public int Hours { get; set; }

        [Range(0, 59)]
        public int Minutes { get; set; }

        [Range(0, 59)]
        public int Seconds { get; set; }


        public SubmissionTime(int hours = 0, int minutes = 0, int seconds = 0)
        {
            Hours = hours;
            Minutes = minutes;
            Seconds = seconds;
        }

        public override string ToString()
        {
            return String.Format("{0:D2}:{1:D2}:{2:D2}", Hours, Minutes, Seconds);
        }

        public static implicit operator TimeSpan(SubmissionTime time)
        {
            return TimeSpan.FromHours(time.Hours) +
                TimeSpan.FromMinutes(time.Minutes) +
                TimeSpan.FromSeconds(time.Seconds);
        }

        public static implicit operator SubmissionTime(TimeSpan ts)
        {
            // The day part is dropped, so 25 hours becomes 01:00:00.
            return new SubmissionTime(ts.Hours, ts.Minutes, ts.Seconds);
        }
    }

    public class SubmissionSettingsViewModel
    {
        public SubmissionTime TsgSubmissionTime { get; set; }
        public SubmissionTime SamosSubmissionTime { get; set; }
        public SubmissionTime NceiSubmissionTime { get; set; }

        public SubmissionSettingsViewModel()
        {
            // For example, 4 hours becomes 04:00:00 through the implicit conversion.
            TsgSubmissionTime = TimeSpan.FromHours(4);
            SamosSubmissionTime = TimeSpan.FromMinutes(5);
            NceiSubmissionTime = TimeSpan.FromHours(1);
        }
    }
}
