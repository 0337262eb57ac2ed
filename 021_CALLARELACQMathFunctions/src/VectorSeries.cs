/*
 * Keeps a thread-safe first-in, first-out window of vectors and averages it. The window is trimmed
 * either by age relative to the newest time stamp or by a sample count. The caller chooses the
 * rule by calling UpdateVectorTimeSeries or UpdateVectorSampleSeries; each trims first, then
 * ignores new values whose magnitude or direction is NaN. Failures are logged rather than thrown.
 */
namespace CALLAREL.ACQ.MathFunctions {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public class VectorSeries : BlockingCollection<Vector> {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private const int DEFAULT_SAMPLE_SIZE = 60;

        /// <summary>
        /// Only the matching constructor sets these: the time-span constructor leaves the sample
        /// size 0, and the others leave the span zero.
        /// </summary>
        private readonly int _sampleSize;

        private readonly TimeSpan _timeSpan;

        public TimeSpan TimeSpan {
            get {
                return this._timeSpan;
            }
        }

        public int SampleSize {
            get {
                return this._sampleSize;
            }
        }

        public Guid DataFieldId { get; set; }

        private readonly int _dimension = 2;

        public VectorSeries() {
            this._sampleSize = DEFAULT_SAMPLE_SIZE;
        }

        public VectorSeries(TimeSpan time) {
            this._timeSpan = time;
            this._dimension = 2;
        }

        public VectorSeries(int sampleSize) {
            this._sampleSize = sampleSize;
            this._dimension = 2;
        }

        public Vector Average() {
            if (this.Count == 0) {
                return this.NaN;
            }

            // Sums with the vector + operator starting from a zero planar vector, then divides
            // once. For example, magnitude 2 at 0 and at 90 degrees sums to (2, 2) and averages to
            // (1, 1), magnitude about 1.41 at 45 degrees. Any item whose dimension is not 2 makes
            // + throw.
            Vector average = new Vector(this._dimension) { Magnitude = 0.0, Direction = 0.0 };
            var list = this.ToList();
            foreach (Vector vector in list)
                average += vector;

            average /= this.Count;

            return average;
        }

        public Vector NaN {
            get {
                // Builds a new all-NaN vector on each read, so a caller changing it does not
                // affect later reads.
                var vector = new Vector(this._dimension) { Magnitude = double.NaN, Direction = double.NaN };
                return vector;
            }
        }
        /// <summary>
        /// Frame_Azimuth_Angle_Data_Collection
        /// </summary>
        /// <param name="newValue"></param>
        public void UpdateVectorTimeSeries(string message, Vector newValue) {
            try {
                // Drops from the head while the oldest item is earlier than the new stamp minus
                // the span; with a span of 600 s and a new stamp at 1000 s, items before 400 s go.
                // With a zero span, only items older than the new stamp are dropped.
                var frame = newValue.TimeStamp.Subtract(this._timeSpan);

                while (this.Count > 0 && this.First().TimeStamp < frame) {
                    Vector first;
                    this.TryTake(out first); // dequeue the element
                }
                // double.Equals treats NaN as equal to itself, so these checks reject NaN input,
                // after the trim has already run.
                if (newValue.Magnitude.Equals(double.NaN)) return;
                if (newValue.Direction.Equals(double.NaN)) return;

                // Stores a fresh planar copy rebuilt from magnitude and direction, with its stamp
                // converted to UTC, so later changes to newValue do not reach the series.
                var value = new Vector {                    
                    Magnitude = newValue.Magnitude,
                    Direction = newValue.Direction,
                    TimeStamp = newValue.TimeStamp
                };
                this.TryAdd(value); //enqueue the element
            } catch (Exception ex) {
                Logger.Error("UpdateVectorTimeSeries ERROR: {0} {1} {2} {3} {4}", message, newValue.Magnitude, newValue.Direction, newValue.TimeStamp, ex.InnerException);
            }
        }

        public void UpdateVectorSampleSeries(string message, Vector newValue) {
            try {
                // Trims to at most sampleSize items before adding, so the series can hold
                // sampleSize + 1 items afterwards, for example 61 with the default 60.
                while (this.Count > 0 && this.Count > this._sampleSize) {
                    Vector item;
                    this.TryTake(out item); // dequeue the element
                }
                if (newValue.Magnitude.Equals(double.NaN)) return;
                if (newValue.Direction.Equals(double.NaN)) return;

                // A value with the same stamp as the newest item overwrites that item through Set
                // instead of being added. Otherwise newValue itself is stored, not a copy. A
                // differing dimension makes Set throw, and the exception is logged.
                if (this.Count > 0 && this.Last().TimeStamp == newValue.TimeStamp)
                    this.Last().Set(newValue);
                else
                    this.TryAdd(newValue); //enqueue the element
            } catch (Exception ex) {
                Logger.Error("UpdateVectorSampleSeries ERROR: {0} {1} {2} {3} {4}", message, newValue.Magnitude, newValue.Direction, newValue.TimeStamp, ex.InnerException);
            }
        }
    }
}
