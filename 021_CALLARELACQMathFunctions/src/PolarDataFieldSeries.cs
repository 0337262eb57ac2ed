/*
 * Computes a circular mean of angles given in degrees by storing the sine and cosine of each
 * reading in two parallel concurrent queues. The update methods trim both queues, by age in
 * UpdateTimeSeries and by count in UpdateSampleSeries. They then either overwrite the newest pair
 * when timestamps match or append a new pair, so entry i of one queue pairs with entry i of the
 * other. Average sums each queue and converts the Atan2 of those sums back to degrees between 0
 * and 360. Errors are logged and not rethrown.
 */
using CALLAREL.ACQModel.DataFields;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

using System;
using System.Collections.Concurrent;
using System.Linq;

namespace CALLAREL.ACQ.MathFunctions
{
    /// <summary>
    /// Allows for a history of data to be stored locally. Values are often queue updated.
    /// </summary>
    public class PolarDataFieldSeries : IDisposable
    {
        #region Fields

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private const int DEFAULT_SAMPLE_SIZE = 60;
        /// <summary>
        /// Multiplying degrees by this gives radians, and dividing radians by it gives degrees.
        /// </summary>
        private const double RADIANS_PER_ANGLE = Math.PI / 180.0;

        /// <summary>
        /// Holds sin(angle) for each reading and must stay paired index for index with _cosines,
        /// since the replace branch checks only _sines and then edits _cosines.Last().
        /// </summary>
        private readonly ConcurrentQueue<NumericDataField> _sines =
            new ConcurrentQueue<NumericDataField>();

        private readonly ConcurrentQueue<NumericDataField> _cosines =
            new ConcurrentQueue<NumericDataField>();

        #endregion

        #region Constructor Overloads

        /// <summary>
        /// Blank default instance of the PolarDataFieldSeries class.
        /// </summary>
        public PolarDataFieldSeries()
        {
            SampleSize = DEFAULT_SAMPLE_SIZE;
            Source = SourceIdFactory.Unknown("");
        }

        public PolarDataFieldSeries(Guid dataFieldId, TimeSpan time)
        {
            DataFieldId = dataFieldId;
            TimeSpan = time;
            Source = SourceIdFactory.DataField(dataFieldId, "");
        }

        public PolarDataFieldSeries(Guid dataFieldId, int sampleSize)
        {
            DataFieldId = dataFieldId;
            SampleSize = sampleSize;
            Source = SourceIdFactory.DataField(dataFieldId, "");
        }

        #endregion

        #region Properties

        public Guid DataFieldId { get; }

        public int SampleSize { get; }

        public TimeSpan TimeSpan { get; }

        public SourceId Source { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Sums rather than averages the components, which gives the same direction because Atan2
        /// depends only on their ratio and signs. Readings of 350 and 10 degrees give sines of
        /// about -0.174 and 0.174 and cosines of about 0.985 each, so Atan2(0, 1.97) is 0 degrees,
        /// where an arithmetic mean would give 180.
        /// </summary>
        public double Average()
        {
            double average = double.NaN;
            try
            {
                // With no readings the result is NaN, so callers must check for it.
                if (_cosines.IsEmpty || _sines.IsEmpty)
                    return average;
                var bigcosine = _cosines.Sum(item => ((Observation<double>)item.CurrentValue).Value);
                var bigsine = _sines.Sum(item => ((Observation<double>)item.CurrentValue).Value);
                average = Math.Atan2(bigsine, bigcosine) / RADIANS_PER_ANGLE;
                // Atan2 returns -180 to 180 degrees; a single reading of 270 gives Atan2(-1, about
                // 0), about -90, which is shifted to about 270.
                if (average < 0)
                {
                    average += 360;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "PolarDataFieldSeries.Average error: ");
            }

            return average;
        }
        #endregion

        #region Methods

        #region UpdateTimeSeries
        /// <summary>
        /// Age-bounded update; unlike DataFieldSeries the NaN check comes first, so a NaN reading
        /// does not trim the queues.
        /// </summary>
        public void UpdateTimeSeries(string message, DoubleObservation newValue)
        {
            try
            {
                if (newValue.Value.Equals(double.NaN))
                    return;
                var timestamp = newValue.Timestamp.Subtract(TimeSpan);

                // Both queues are trimmed against the same cutoff, the new timestamp minus
                // TimeSpan, so pairs are removed together.
                while (_sines.Count > 0 && _sines.First().CurrentValue.Timestamp < timestamp) { _sines.TryDequeue(out NumericDataField _); }
                while (_cosines.Count > 0 && _cosines.First().CurrentValue.Timestamp < timestamp) { _cosines.TryDequeue(out NumericDataField _); }

                var windDirFieldValue = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            Source,
                            newValue.Timestamp,
                            Math.Sin(newValue.Value * RADIANS_PER_ANGLE))
                };

                var angleField = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            Source,
                            newValue.Timestamp,
                            Math.Cos(newValue.Value * RADIANS_PER_ANGLE))
                };

                // A reading at the same timestamp as the newest pair overwrites both components
                // while keeping the existing entries' Source and timestamp; an older reading is
                // ignored.
                if (_sines.Count > 0 && _sines.Last().CurrentValue.Timestamp == newValue.Timestamp)
                {
                    //latest value replaces what is in queue
                    _sines.Last().CurrentValue =
                        new DoubleObservation(((Observation<double>)_sines.Last().CurrentValue).Source,
                            _sines.Last().CurrentValue.Timestamp,
                            ((Observation<double>)windDirFieldValue.CurrentValue).Value);
                    _cosines.Last().CurrentValue =
                        new DoubleObservation(((Observation<double>)_cosines.Last().CurrentValue).Source,
                            _cosines.Last().CurrentValue.Timestamp,
                            ((Observation<double>)angleField.CurrentValue).Value);
                }
                else if (_sines.Count > 0 && _sines.Last().CurrentValue.Timestamp > newValue.Timestamp)
                {
                    //latest value already in queue. Do nothing
                }
                else
                {
                    // pushes the new value onto the queue
                    _sines.Enqueue(windDirFieldValue);
                    _cosines.Enqueue(angleField);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("PolarDataFieldSeries.UpdateTimeSeries ERROR: {0} {1} {2}", message, newValue.AsValueString, ex.InnerException);
            }
        }
        #endregion

        #region UpdateSampleSeries

        /// <summary>
        /// Count-bounded update; trimming comes before the NaN check and the append, so each queue
        /// can hold SampleSize + 1 pairs after a call, and readings older than the newest are
        /// appended rather than ignored.
        /// </summary>
        public void UpdateSampleSeries(string message, DoubleObservation newValue)
        {
            try
            {
                while (_sines.Count > 0 && _sines.Count > SampleSize) { _sines.TryDequeue(out NumericDataField _); }
                while (_cosines.Count > 0 && _cosines.Count > SampleSize) { _cosines.TryDequeue(out NumericDataField _); }

                if (newValue.Value.Equals(double.NaN))
                    return;
                var windDirFieldValue = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            Source,
                            newValue.Timestamp,
                            Math.Sin(newValue.Value * RADIANS_PER_ANGLE))
                };

                var angleField = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            Source,
                            newValue.Timestamp,
                            Math.Cos(newValue.Value * RADIANS_PER_ANGLE))
                };

                if (_sines.Count > 0 && _sines.Last().CurrentValue.Timestamp == newValue.Timestamp)
                {
                    //latest value replaces what is in queue
                    _sines.Last().CurrentValue =
                        new DoubleObservation(
                            ((Observation<double>)_sines.Last().CurrentValue).Source,
                            _sines.Last().CurrentValue.Timestamp,
                            ((Observation<double>)windDirFieldValue.CurrentValue).Value);
                    _cosines.Last().CurrentValue =
                        new DoubleObservation(
                            ((Observation<double>)_cosines.Last().CurrentValue).Source,
                            _cosines.Last().CurrentValue.Timestamp,
                            ((Observation<double>)angleField.CurrentValue).Value);
                }
                else
                {
                    _sines.Enqueue(windDirFieldValue);
                    _cosines.Enqueue(angleField);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("PolarDataFieldSeries.UpdateSampleSeries ERROR: {0} {1} {2}", message, newValue.AsValueString, ex.InnerException);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Empties both queues; nothing else is released.
        /// </summary>
        public void Dispose()
        {
            while (_sines.Count > 0)
                _sines.TryDequeue(out _);
            while (_cosines.Count > 0)
                _cosines.TryDequeue(out _);
        }
        #endregion
        #endregion
    }
}
