/*
 * Keeps a rolling history of numeric observations. It derives from a ConcurrentQueue of
 * NumericDataField, so the series is itself the queue that callers enumerate. Each
 * UpdateTimeSeries overload first drops entries older than the new timestamp minus TimeSpan, while
 * each UpdateSampleSeries overload first drops the oldest entries until at most SampleSize remain.
 * Both then turn a coordinate, double or parsed string input into a DoubleObservation stamped with
 * this series' Source, and either overwrite the last entry when the timestamps match, skip older
 * input where the overload checks for it, or enqueue it. Errors are logged and not rethrown, and
 * Dispose empties the queue.
 */
using RENVARIA.Common.Extensions;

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
    public class DataFieldSeries : ConcurrentQueue<NumericDataField>, IDisposable
    {
        #region Fields

        /// <summary>
        /// Shared by all instances and used only in the catch blocks of the update methods.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Applied only by the parameterless constructor; the other overloads leave SampleSize or
        /// TimeSpan at their default of zero.
        /// </summary>
        private const int DEFAULT_SAMPLE_SIZE = 60;

        #endregion

        #region Constructor Overloads
        /// <summary>
        /// Blank default instance of the DataFieldSeries class.
        /// </summary>
        public DataFieldSeries()
        {
            SampleSize = DEFAULT_SAMPLE_SIZE;
            // With no field id, entries are stamped with an unknown source and DataFieldId stays
            // Guid.Empty.
            this.Source = SourceIdFactory.Unknown("");
        }

        public DataFieldSeries(Guid dataFieldId, TimeSpan time)
        {
            DataFieldId = dataFieldId;
            TimeSpan = time;
            // Every DoubleObservation this series creates carries this Source, tying stored values
            // to the data field id.
            this.Source = SourceIdFactory.DataField(dataFieldId, "");
        }

        public DataFieldSeries(Guid dataFieldId, int sampleSize)
        {
            DataFieldId = dataFieldId;
            SampleSize = sampleSize;
            this.Source = SourceIdFactory.DataField(dataFieldId, "");
        }

        #endregion

        #region Properties

        public Guid DataFieldId { get; }

        public TimeSpan TimeSpan { get; }

        public int SampleSize { get; }
        #endregion

        public SourceId Source { get; }
        #region Methods

        #region UpdateTimeSeries

        /// <summary>
        /// Adds one coordinate reading to a window measured in time; trimming uses the new value's
        /// timestamp, so the window slides with incoming data rather than with the clock.
        /// </summary>
        public void UpdateTimeSeries(string message, CoordinateObservation newValue)
        {
            try
            {
                // Cutoff for the window: with a TimeSpan of 60 s and a new timestamp at t = 100 s,
                // the cutoff is t = 40 s, so an entry at 39 s is removed and one at 40 s is kept.
                var timestamp = newValue.Timestamp.Subtract(this.TimeSpan);

                // Only the head is tested, so trimming relies on entries being in ascending time
                // order, which the skip-older branch below keeps for values added here; it runs
                // even when the new value turns out to be invalid.
                while (Count > 0 && this.First().CurrentValue.Timestamp < timestamp) { this.TryDequeue(out NumericDataField _); }

                // An invalid coordinate leaves the series unchanged apart from the trimming
                // already done.
                if (!((Observation<Coordinate>)newValue).Value.IsValid) return;
                var airMassFieldValue = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            this.Source,
                            newValue.Timestamp,
                            ((Observation<Coordinate>)newValue).Value.Value)
                };

                // Last() walks the whole queue. A reading with the same timestamp as the newest
                // entry overwrites that entry's value in place instead of adding a duplicate, so
                // the count does not grow, and the freshly built NumericDataField serves only as
                // the value source here.
                if (Count > 0 && this.Last().CurrentValue.Timestamp == newValue.Timestamp)
                {
                    //latest value replaces what is in queue
                    this.Last().CurrentValue =
                        new DoubleObservation(((Observation<double>)airMassFieldValue
                            .CurrentValue).Source.Clone(),
                            airMassFieldValue.CurrentValue.Timestamp,
                            ((Observation<double>)airMassFieldValue.CurrentValue).Value);
                }
                else if (Count > 0 && this.Last().CurrentValue.Timestamp > newValue.Timestamp)
                {
                    //latest value already in queue. Do nothing
                }
                else
                {
                    // pushes the new value onto the queue
                    this.Enqueue(airMassFieldValue);
                }
            }
            catch (Exception ex)
            {
                // Logs the caller's message, the input value and the inner exception, then returns
                // normally.
                Logger.Error("UpdateTimeSeries ERROR: {0} {1} {2}", message, ((Observation<Coordinate>)newValue).AsValueString, ex.InnerException);
            }
        }
        #endregion

        #region UpdateSampleSeries

        /// <summary>
        /// Adds one coordinate reading to a window measured in entries rather than time.
        /// </summary>
        public void UpdateSampleSeries(string message, CoordinateObservation newValue)
        {
            try
            {
                // Trimming runs before the new value is added, so after an enqueue the queue can
                // hold SampleSize + 1 entries: with SampleSize 60 and 60 entries nothing is
                // removed and the new value makes 61, which the next call trims back to 60 before
                // adding again.
                while (Count > 0 && Count > SampleSize) { TryDequeue(out NumericDataField _); }

                if (!((Observation<Coordinate>)newValue).Value.IsValid) return;
                var dataFieldValue = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            this.Source,
                            newValue.Timestamp,
                            ((Observation<Coordinate>)newValue).Value.Value)
                };

                // Unlike the time-series overload there is no check for an older timestamp, so
                // out-of-order readings are appended at the tail.
                if (Count > 0 && this.Last().CurrentValue.Timestamp == newValue.Timestamp)
                {
                    this.Last().CurrentValue =
                        new DoubleObservation(((Observation<double>)dataFieldValue
                            .CurrentValue).Source.Clone(),
                            dataFieldValue.CurrentValue.Timestamp,
                            ((Observation<double>)dataFieldValue.CurrentValue).Value);
                }
                else
                {
                    this.Enqueue(dataFieldValue);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateSampleSeries ERROR: {0} {1} {2}", message, ((Observation<Coordinate>)newValue).AsValueString, ex.InnerException);
            }
        }

        #endregion

        #region UpdateTimeSeries

        /// <summary>
        /// Double variant of the time-window update, with the same trim, replace, skip and append
        /// rules as the coordinate overload.
        /// </summary>
        public void UpdateTimeSeries(string message, DoubleObservation newValue)
        {
            try
            {
                var timestamp = newValue.Timestamp.Subtract(this.TimeSpan);

                while (Count > 0 && this.First().CurrentValue.Timestamp < timestamp) { this.TryDequeue(out NumericDataField _); }

                // double.Equals, unlike ==, treats NaN as equal to NaN, so this test does catch
                // NaN readings and drops them after trimming.
                if (((Observation<double>)newValue).Value.Equals(double.NaN))
                    return;
                var airMassFieldValue = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            this.Source,
                            newValue.Timestamp,
                            ((Observation<double>)newValue).Value)
                };

                // With the newest entry at 50 s, an input at 50 s replaces it, one at 45 s is
                // ignored and one at 55 s is appended.
                if (Count > 0 && this.Last().CurrentValue.Timestamp == newValue.Timestamp)
                {
                    //latest value replaces what is in queue
                    this.Last().CurrentValue =
                        new DoubleObservation(
                            ((Observation<double>)airMassFieldValue.CurrentValue).Source.Clone(),
                            airMassFieldValue.CurrentValue.Timestamp,
                            ((Observation<double>)airMassFieldValue.CurrentValue).Value);
                }
                else if (Count > 0 && this.Last().CurrentValue.Timestamp > newValue.Timestamp)
                {
                    //latest value already in queue. Do nothing
                }
                else
                {
                    // pushes the new value onto the queue
                    this.Enqueue(airMassFieldValue);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateTimeSeries ERROR: {0} {1} {2}", message, ((Observation<double>)newValue).AsValueString, ex.InnerException);
            }
        }
        #endregion

        #region UpdateSampleSeries

        /// <summary>
        /// Double variant of the count-bounded update; NaN is skipped after trimming, and, as in
        /// the coordinate overload, older timestamps are appended rather than skipped.
        /// </summary>
        public void UpdateSampleSeries(string message, DoubleObservation newValue)
        {
            try
            {
                while (Count > 0 && Count > SampleSize) { TryDequeue(out NumericDataField _); }

                if (((Observation<double>)newValue).Value.Equals(double.NaN))
                    return;
                var airMassFieldValue = new NumericDataField
                {
                    CurrentValue = new DoubleObservation(
                            this.Source,
                            newValue.Timestamp,
                            ((Observation<double>)newValue).Value)
                };

                if (Count > 0 && this.Last().CurrentValue.Timestamp == newValue.Timestamp)
                {
                    //latest value replaces what is in queue
                    this.Last().CurrentValue =
                        new DoubleObservation(
                            ((Observation<double>)airMassFieldValue.CurrentValue).Source.Clone(),
                            airMassFieldValue.CurrentValue.Timestamp,
                            ((Observation<double>)airMassFieldValue.CurrentValue).Value);
                }
                else
                {
                    // pushes the new value onto the queue
                    this.Enqueue(airMassFieldValue);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateSampleSeries ERROR: {0} {1} {2}", message, ((Observation<double>)newValue).AsValueString, ex.InnerException);
            }
        }

        #endregion

        #region UpdateTimeSeries
        /// <summary>
        /// String variant: the text is parsed as a double and then handled like the double
        /// overload.
        /// </summary>
        public void UpdateTimeSeries(string message, StringObservation newValue)
        {
            try
            {
                var timestamp = newValue.Timestamp.Subtract(this.TimeSpan);

                while (Count > 0 && this.First().CurrentValue.Timestamp < timestamp) { this.TryDequeue(out NumericDataField _); }

                // A null value, or text that double.TryParse rejects, leaves the series unchanged
                // apart from trimming; parsing uses the current culture's number format.
                if (((Observation<string>)newValue).Value != null)
                {
                    if (double.TryParse((((Observation<string>)newValue).AsValueString), out double value))
                    {
                        // Catches text that parses to NaN.
                        if (value.Equals(double.NaN))
                            return;
                        var airMassFieldValue = new NumericDataField
                        {
                            CurrentValue = new DoubleObservation(
                                this.Source,
                                newValue.Timestamp,
                                value)
                        };

                        if (Count > 0 && this.Last().CurrentValue.Timestamp == newValue.Timestamp)
                        {
                            //latest value replaces what is in queue
                            this.Last().CurrentValue =
                                new DoubleObservation(
                                    ((Observation<double>)airMassFieldValue.CurrentValue).Source.Clone(),
                                    airMassFieldValue.CurrentValue.Timestamp,
                                    ((Observation<double>)airMassFieldValue.CurrentValue).Value);
                        }
                        else if (Count > 0 && this.Last().CurrentValue.Timestamp > newValue.Timestamp)
                        {
                            //latest value already in queue. Do nothing
                        }
                        else
                        {
                            // pushes the new value onto the queue
                            this.Enqueue(airMassFieldValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateTimeSeries ERROR: {0} {1} {2}", message, ((Observation<string>)newValue).AsValueString, ex.InnerException);
            }
        }
        #endregion

        #region UpdateSampleSeries

        /// <summary>
        /// Count-bounded string variant; unlike the coordinate and double sample overloads, it also
        /// ignores a reading older than the newest entry.
        /// </summary>
        public void UpdateSampleSeries(string message, StringObservation newValue)
        {
            try
            {
                while (Count > 0 && Count > SampleSize) { TryDequeue(out NumericDataField _); }

                if (((Observation<string>)newValue).Value != null)
                {
                    if (double.TryParse((((Observation<string>)newValue).AsValueString), out double value))
                    {
                        if (value.Equals(double.NaN))
                            return;
                        var airMassFieldValue = new NumericDataField
                        {
                            CurrentValue = new DoubleObservation(

                                this.Source,
                                newValue.Timestamp,
                                value)
                        };

                        if (Count > 0 && this.Last().CurrentValue.Timestamp == newValue.Timestamp)
                        {
                            //latest value replaces what is in queue
                            this.Last().CurrentValue =
                                new DoubleObservation(
                                    ((Observation<double>)airMassFieldValue.CurrentValue).Source.Clone(),
                                    airMassFieldValue.CurrentValue.Timestamp,
                                    ((Observation<double>)airMassFieldValue.CurrentValue).Value);
                        }
                        else if (Count > 0 && this.Last().CurrentValue.Timestamp > newValue.Timestamp)
                        {
                            //latest value already in queue. Do nothing
                        }
                        else
                        {
                            // pushes the new value onto the queue
                            this.Enqueue(airMassFieldValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateSampleSeries ERROR: {0} {1} {2}", message, ((Observation<string>)newValue).AsValueString, ex.InnerException);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Drains every queued entry; nothing else is released, so the instance can still be
        /// updated afterwards.
        /// </summary>
        public void Dispose()
        {
            while (Count > 0)
            {
                this.TryDequeue(out var output);
            }
        }
        #endregion
        #endregion
    }
}
