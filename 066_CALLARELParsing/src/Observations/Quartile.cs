/*
 * Holds one time box of numeric samples for box-and-whisker statistics. A Quartile is aligned to a
 * calendar boundary chosen by its BoxDuration and collects DataPoints through Add. It carries Min,
 * Max, Q1, Median and Q3 fields, which QuartileObservationFactory fills in when the box closes.
 * IsCurrent rounds a timestamp down with the same rules as the date constructor to tell whether it
 * falls in this box, so the two switches must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CALLAREL.Parsing.Observations
{
    public class DataPoint
    {
        public DataPoint(DateTime timeStamp, double value)
        {
            TimeStamp = timeStamp;
            Value = value;
        }

        public DateTime TimeStamp
        {
            get;
            set;
        }

        public double Value
        {
            get;
            set;
        }
    }

    public class Quartile
    {
        private DateTime _stopTime;
        private DateTime _dateTime;

        /// <summary>
        /// Leaves DateTime at its default value, so a box built without a date matches no ordinary
        /// timestamp in IsCurrent.
        /// </summary>
        public Quartile(int interval)
        {
            IsDirty = true;
            IsComplete = false;
            OutLiers = new List<double>();
            Data = new List<DataPoint>();
            Interval = (BoxDuration)interval;
        }

        /// <summary>
        /// Rounds date down to the start of its box and sets StopTime to that start plus one box
        /// length. For Minute10, 14:37 gives a start of 14:30 and a stop of 14:40. Unlisted
        /// BoxDuration values fall back to a one-day box.
        /// </summary>
        public Quartile(DateTime date, int interval) : this(interval)
        {
            Interval = (BoxDuration)interval;
            switch (Interval)
            {
                case BoxDuration.Minute1:
                    DateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
                    StopTime = DateTime.AddMinutes(1);
                    break;

                case BoxDuration.Minute10:
                    int minute = date.Minute - (date.Minute % 10);
                    DateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, minute, 0);
                    StopTime = DateTime.AddMinutes(10);
                    break;

                case BoxDuration.Minute30:
                    int minute30 = date.Minute - (date.Minute % 30);
                    DateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, minute30, 0);
                    StopTime = DateTime.AddMinutes(30);
                    break;

                case BoxDuration.Hour:
                    DateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
                    StopTime = DateTime.AddHours(1);
                    break;

                case BoxDuration.Day:
                    DateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    StopTime = DateTime.AddDays(1);
                    break;

                case BoxDuration.Week:
                    // Steps back one day at a time to the Sunday on or before date. AddDays keeps
                    // the time of day, which the truncation below then drops.
                    while (date.DayOfWeek != DayOfWeek.Sunday)
                    {
                        date = date.AddDays(-1);
                    }

                    DateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    StopTime = DateTime.AddDays(7);
                    break;

                case BoxDuration.Month:
                    DateTime = new DateTime(date.Year, date.Month, 1, 0, 0, 0);
                    StopTime = DateTime.AddMonths(1);
                    break;

                default:
                    DateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    StopTime = DateTime.AddDays(1);
                    break;
            }

            // Hour and Minute come from the input date, not from the rounded start, so a Minute10
            // box opened at 14:37 keeps Minute 37.
            Hour = date.Hour;
            Minute = date.Minute;
        }

        public BoxDuration Interval
        {
            get;
            set;
        }

        public DateTime DateTime
        {
            get
            {
                return _dateTime;
            }
            set
            {
                // Refreshes DateTimeString in the invariant culture, so the string follows every
                // assignment to DateTime.
                _dateTime = value;
                DateTimeString = _dateTime.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string SeriesName
        {
            get;
            set;
        }

        public List<DataPoint> Data
        {
            get;
            set;
        }

        public int Hour
        {
            get;
            set;
        }

        public int Minute
        {
            get;
            set;
        }

        public double Q1
        {
            get;
            set;
        }

        public double Q3
        {
            get;
            set;
        }

        public double Min
        {
            get;
            set;
        }

        public double Max
        {
            get;
            set;
        }

        public double Mean
        {
            get;
            set;
        }

        public double Median
        {
            get;
            set;
        }

        public List<double> OutLiers
        {
            get;
            set;
        }

        public bool IsComplete
        {
            get;
            set;
        }

        public bool IsDirty
        {
            get;
            set;
        }

        /// <summary>
        /// True when any of the five statistics is NaN. A new box holds zeros, so it reports no
        /// error until its statistics are computed.
        /// </summary>
        public bool HasError
        {
            get
            { return Double.IsNaN(Q1) || Double.IsNaN(Q3) || Double.IsNaN(Max) || Double.IsNaN(Min) || Double.IsNaN(Median); }
        }

        public DateTime StopTime
        {
            get
            {
                return _stopTime;
            }
            set
            {
                _stopTime = value;
                StopTimeString = _stopTime.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string DateTimeString
        {
            get;
            set;
        }

        public string StopTimeString
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true when date rounds down to this box's start under the current Interval. For
        /// example, for an Hour box starting at 09:00, any time from 09:00 to 09:59:59 matches and
        /// 10:00 does not.
        /// </summary>
        public bool IsCurrent(DateTime date)
        {
            DateTime dateTime;

            switch (Interval)
            {
                case BoxDuration.Minute1:
                    dateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
                    break;

                case BoxDuration.Minute10:
                    int minute = date.Minute - (date.Minute % 10);
                    dateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, minute, 0);
                    break;

                case BoxDuration.Minute30:
                    int minute30 = date.Minute - (date.Minute % 30);
                    dateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, minute30, 0);
                    break;

                case BoxDuration.Hour:
                    dateTime = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
                    break;

                case BoxDuration.Day:
                    dateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    break;

                case BoxDuration.Week:
                    // Truncates to midnight before walking back, which lands on the same Sunday as
                    // the constructor's order of steps.
                    dateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    while (dateTime.DayOfWeek != DayOfWeek.Sunday)
                    {
                        dateTime = dateTime.AddDays(-1);
                    }
                    break;

                case BoxDuration.Month:
                    dateTime = new DateTime(date.Year, date.Month, 1, 0, 0, 0);
                    break;

                default:
                    dateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    break;
            }

            return (DateTime == dateTime);
        }

        public void Add(DateTime timeStamp, double value)
        {
            // Appends in call order without sorting; the statistics later take the last entry as
            // the box's final timestamp.
            Data.Add(new DataPoint(timeStamp, value));
        }
    }
}
