/*
 * Turns a stream of timestamped numbers into one QuartileObservation per time box. AppendData adds
 * samples to the open Quartile until a sample falls outside it. It then closes that box by
 * computing its statistics and storing it, and opens a new box at the sample's time. AddLastBox
 * closes the final open box, so it must run after the last AppendData and before GetObservationSet
 * for that box to be included. Statistics come from a copy of the samples sorted by QuickSort and
 * an interpolating Percentile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CALLAREL.Parsing.Observations
{
    public class QuartileObservation : Observation<Quartile>
    {
        [JsonConstructor]
        public QuartileObservation(SourceId source, DateTime timestamp, Quartile value) :
            base(source, timestamp, value)
        { }

        public override ObservationType ObservationType { get { return ObservationType.Quartile; } }

        public override Observation Clone()
        {
            return new QuartileObservation(Source.Clone(), Timestamp, Value);
        }

        /// <summary>
        /// Reports no error whatever the Quartile's HasError says.
        /// </summary>
        public override bool IsError
        {
            get { return false; }
        }
    }

    public class QuartileObservationFactory
    {
        public QuartileObservationFactory(SourceId source, int interval)
        {
            _source = source;
            _observations = new List<QuartileObservation>();
            // Starts with an undated, empty box, so the first sample closes nothing and opens a
            // real box.
            _currentBox = new Quartile(interval);
        }

        public ObservationSet GetObservationSet()
        {
            // ObservationSet sorts by timestamp and throws ArgumentException if a stored
            // observation has another source, which happens if Source was changed after
            // observations were added.
            return new ObservationSet(_source, _observations);
        }

        public SourceId Source
        {
            get
            {
                return _source;
            }
            set
            {
                _source = value;
            }
        }

        public void AddLastBox()
        {
            // A box with two or fewer samples produces no observation; the stored box does not
            // have IsComplete set.
            if (_currentBox.Data.Count > 2)
            {
                _currentBox = GenerateStatistics(_currentBox);
                _currentBox.Data = null;
                _observations.Add(new QuartileObservation(_source, _currentBox.DateTime, _currentBox));
            }
        }

        public void AppendData(DateTime? date, double? value, int interval)
        {
            // Missing values, Double.MinValue and NaN are skipped without touching the open box.
            if (!date.HasValue || !value.HasValue || value.Value == Double.MinValue || Double.IsNaN(value.Value))
            {
                return;
            }

            var dateValue = date.Value;
            var doubleValue = (double)value;

            // A sample outside the open box closes it. Samples must arrive in time order, because
            // an earlier timestamp also counts as outside and starts a new box at that time.
            if (!_currentBox.IsCurrent(dateValue))
            {
                //should only be here if the data has roled over to a new box.
                if (_currentBox.Data.Count > 2)
                {
                    _currentBox = GenerateStatistics(_currentBox);

                    //This will remove the previous qboxs Observation if it had to generate an error because there was not enough data
                    //in the collections time box.
                    if (_currentBox.HasError)
                    {
                        // If the statistics contain NaN, an earlier observation with this box's
                        // start time and source is removed before the new one is added; when none
                        // is found, Remove(null) changes nothing.
                        var qObrs = _observations.FirstOrDefault(
                            o => o.Timestamp == _currentBox.DateTime
                            && o.Source.Equals(_source));
                        _observations.Remove(qObrs);
                    }

                    //set the boxes data to null before we save, we don't need to cary it anymore. it has been run throuth algorithmns and broken down
                    _currentBox.Data = null;
                    _currentBox.IsComplete = true;
                    _observations.Add(new QuartileObservation(_source, _currentBox.DateTime, _currentBox));
                }

                // Replaces the open box even when it had too few samples to close, so those
                // samples are discarded.
                _currentBox = new Quartile(dateValue, interval);
            }
            _currentBox.Add(dateValue, doubleValue);
        }

        /// <summary>
        /// Sorts data in place by Value between indices left and right, partitioning around the
        /// middle element, then sets dataPoints to the same array. Example: values 5, 1, 3 sort to
        /// 1, 3, 5.
        /// </summary>
        public static void QuickSort(DataPoint[] data, int left, int right, out DataPoint[] dataPoints)
        {
            int x = left;
            int y = right;
            DataPoint pivot = data[(left + right) / 2];
            while (x <= y)
            {
                while (data[x].Value.CompareTo(pivot.Value) < 0 && x < right)
                {
                    x++;
                }

                while (pivot.Value.CompareTo(data[y].Value) < 0 && y > left)
                {
                    y--;
                }

                if (x <= y)
                {
                    DataPoint swap = data[x];
                    data[x] = data[y];
                    data[y] = swap;
                    x++;
                    y--;
                }
            }

            dataPoints = data;

            if (left < y)
            {
                QuickSort(data, left, y, out dataPoints);
            }

            if (x < right)
            {
                QuickSort(data, x, right, out dataPoints);
            }
        }

        private Quartile GenerateStatistics(Quartile quartile)
        {
            //if we have less than 3 data points it will erro out later on when the qbox tries to calc statistics.
            //don't send qbox data to the ref to get statistics or it will be null and error.
            //just return out and keep building.
            if (quartile.Data.Count < 3)
            {
                return quartile;
            }

            // StopTime becomes the timestamp of the last sample added, not the box boundary.
            quartile.StopTime = quartile.Data[quartile.Data.Count - 1].TimeStamp;
            DataPoint[] data;
            // Sorts a ToArray copy, so quartile.Data stays in arrival order.
            QuickSort(quartile.Data.ToArray(), 0, quartile.Data.Count - 1, out data);
            quartile.Min = data[0].Value;
            quartile.Max = data[data.Length - 1].Value;
            quartile.Q1 = Percentile(data, 25);
            quartile.Median = Percentile(data, 50);
            quartile.Q3 = Percentile(data, 75);
            return quartile;
        }

        private static Double Percentile(DataPoint[] sortedData, double percentile)
        {
            if (percentile >= 100.0d)
            {
                return sortedData[sortedData.Length - 1].Value;
            }
            else
            {
                // rank is the 1-based position (p/100)(n-1)+1, and the result is interpolated
                // between sortedData[floor(rank)-1] and the next entry. Example with n=4 and p=25:
                // rank is 1.75, so the result is d0 + 0.75*(d1-d0). With n=5 and p=50: rank is 3
                // and the fraction is 0, so the result is d2.
                double rank = (percentile / 100.0) * (sortedData.Length - 1) + 1;
                double lower;
                double upper;
                var K = (sortedData.Length + 1) * percentile / 100.0;
                // When K is below 1, the first two samples bound the interpolation instead.
                if (K >= 1)
                {
                    lower = sortedData[(Int32)Math.Floor(rank) - 1].Value;
                    upper = sortedData[(Int32)Math.Floor(rank)].Value;
                }
                else
                {
                    lower = sortedData[0].Value;
                    upper = sortedData[1].Value;
                }

                // if all values are the same, no interpolation
                if (Math.Abs(lower - upper) < 1E-06)
                {
                    return lower;
                }

                // interpolate values
                double fraction = rank - Math.Floor(rank);
                return lower + (fraction * (upper - lower));
            }
        }

        private List<QuartileObservation> _observations;
        private Quartile _currentBox;
        private SourceId _source;
    }
}
