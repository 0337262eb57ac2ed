/*
 * Describes one vector series taken from a derived message definition. From the units it chooses a
 * TimeSpan constructor expression as text, or otherwise keeps the raw sample size. It records the
 * base fields of the first two calculation parameters, builds a series name from the definition
 * ID, and classifies the series as FixedSample or TimeSpan. Construction throws unless exactly one
 * of the sample size and the time span ends up non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQ.DerivedCalculations
{
    public enum SeriesType
    {
        FixedSample,
        TimeSpan
    }

    public class VectorSeriesModel
    {
        private readonly string _timeSpan;
        private readonly string _units;
        private readonly string _sampleSize;
        private readonly SeriesType _seriesType;
        private readonly List<DataFieldDefinitionModel> _dataField;
        private readonly string _sampleArgument;
        private readonly string _seriesName;
        private readonly DerivedMessageDefModel _messageDef;

        public VectorSeriesModel(DerivedMessageDefModel messageDef, string sampleSize, string timeSpan, string units)
        {
            _dataField = new List<DataFieldDefinitionModel>();
            _messageDef = messageDef;
            var sampleSizeSuffix = "";

            // units indicate the fields sample input has units of time
            // if units are not time then use sample size that had units of #HZ
            if (units.Equals(UnitsReference.Hour))
            {
                // With units "h" and timeSpan "2", the suffix is "2H" and the sample argument
                // becomes "new TimeSpan(0,2,0,0)", because the four-argument TimeSpan takes days,
                // hours, minutes and seconds in that order.
                sampleSizeSuffix = timeSpan + "H";
                timeSpan = "TimeSpan(0," + timeSpan + ",0,0)";
                _sampleArgument = "new " + timeSpan;
            }
            else if (units.Equals(UnitsReference.Minute))
            {
                sampleSizeSuffix = timeSpan + "M";
                timeSpan = "TimeSpan(0,0," + timeSpan + ",0)";
                _sampleArgument = "new " + timeSpan;
            }
            else if (units.Equals(UnitsReference.Second))
            {
                sampleSizeSuffix = timeSpan + "S";
                timeSpan = "TimeSpan(0,0,0," + timeSpan + ")";
                _sampleArgument = "new " + timeSpan;
            }                
            else
            {
                // For units other than h, min or s, the time span text is kept as passed and the
                // sample size serves both as the suffix and as the argument.
                sampleSizeSuffix = sampleSize;
                _sampleArgument = sampleSize;    // immediate argument.  If not sample size, it is magnitude & Direction field backouts (no constructor)
            }


            // The definition needs at least two calculation parameters; the first two make up the
            // pair, and a shorter list throws ArgumentOutOfRangeException.
            var parms = messageDef.CalculationParameters.ToList();
            
            _dataField.Add(parms[0].ParameterBaseDataFieldDef);
            _dataField.Add(parms[1].ParameterBaseDataFieldDef);

            _sampleSize = sampleSize;
            _timeSpan = timeSpan;
            _units = units;
            // Hyphens are stripped from the ID, so an ID of "ab-cd" gives "_vectorseries_abcd".
            _seriesName = "_vectorseries_" + messageDef.ID.ToString().Replace("-", string.Empty);
            // After the "new " prefix is added, TimeSpan matches SampleArgument for h, min and s
            // units. Continuing the "2" hours example, the name becomes
            // "_vectorseries_abcd_TS_2H", and a sample size of "30" with no time gives "_F_30".
            if (_sampleSize.Equals(string.Empty) && !_timeSpan.Equals(string.Empty))
            {
                _timeSpan = "new " + _timeSpan;
                _seriesType = SeriesType.TimeSpan;
                _seriesName = _seriesName + "_TS_" + sampleSizeSuffix;
            }
            else if (!_sampleSize.Equals(string.Empty) && _timeSpan.Equals(string.Empty))
            {
                _seriesType = SeriesType.FixedSample;
                _seriesName = _seriesName + "_F_" + sampleSizeSuffix;
            }
            else
            {
                // Reached when both values are empty or both are set, so a series is never left
                // without a type.
                throw new Exception("VectorSeriesModel: Error constructing VectorSeriesModel");
            }
        }

        /// <summary>
        /// Returns the derived definition typed as its MessageDefinitionModel base.
        /// </summary>
        public MessageDefinitionModel MessageDefinitionModel
        {
            get { return _messageDef; }
        }

       
        public string Name
        {
            get { return _seriesName; }
        }

        public SeriesType SeriesType
        {
            get { return _seriesType; }
        }

        public string SampleSize
        {
            get { return _sampleSize; }
        }

        public string TimeSpan
        {
            get { return _timeSpan; }
        }

        public string Units
        {
            get { return _units; }
        }

        /// <summary>
        /// Holds constructor text for time-based series and the raw sample size for fixed-sample
        /// series.
        /// </summary>
        public string SampleArgument
        {
            get { return _sampleArgument; }
        }
    }
}
