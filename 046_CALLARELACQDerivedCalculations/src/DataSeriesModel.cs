/*
 * Describes a data series over one data field, sized either by a fixed sample count or by a time
 * span with units. The constructor does all the work once: it turns the inputs into C# source-text
 * fragments such as "new TimeSpan(0,0,5,0)", picks the series type and builds a series name.
 * Properties then expose these values read-only.
 */
using System;

using CALLAREL.CFEModel.Models;

namespace CALLAREL.ACQ.DerivedCalculations
{
    public class DataSeriesModel
    {
        private readonly string _timeSpan;
        private readonly string _units;
        private readonly string _sampleSize;
        private readonly SeriesType _seriesType;
        private readonly DataFieldDefinitionModel _dataField;
        private readonly string _sampleArgument;
        private readonly string _seriesName;
        private readonly bool _polar;


        public DataSeriesModel(DataFieldDefinitionModel dataField, string sampleSize, string timeSpan, string units, bool polar)
        {
            _polar = polar;

            string shortTimeSpan;

            // Units "h", "min" or "s" rewrite timeSpan as constructor text; e.g. timeSpan "5" with
            // "min" gives "TimeSpan(0,0,5,0)" and the name suffix "5M". Any other units keep
            // timeSpan as passed and use sampleSize for both the suffix and the sample argument.
            if (units.Equals("h"))
            {
                shortTimeSpan = timeSpan + "H";
                timeSpan = "TimeSpan(0," + timeSpan + ",0,0)";
                _sampleArgument = "new " + timeSpan;
            }
            else if (units.Equals("min"))
            {
                shortTimeSpan = timeSpan + "M";
                timeSpan = "TimeSpan(0,0," + timeSpan + ",0)";
                _sampleArgument = "new " + timeSpan;
            }
            else if (units.Equals("s"))
            {
                shortTimeSpan = timeSpan + "S";
                timeSpan = "TimeSpan(0,0,0," + timeSpan + ")";
                _sampleArgument = "new " + timeSpan;
            }
            else
            {
                shortTimeSpan = sampleSize;
                _sampleArgument = sampleSize;
            }

            _dataField = dataField;
            _sampleSize = sampleSize;
            _timeSpan = timeSpan;
            _units = units;

            // Hyphens are removed from the field ID, and polar series get "_P" so they are named
            // apart from non-polar series over the same field.
            _seriesName = "_series_" + dataField.ID.ToString().Replace("-", string.Empty);
            if (_polar)
                _seriesName += "_P";

            // Exactly one of sampleSize and timeSpan must be non-empty; both or neither throws.
            if (_sampleSize.Equals(string.Empty) && !_timeSpan.Equals(string.Empty))
            {
                // Only the time-span case gets the "new " prefix on the TimeSpan property.
                _timeSpan = "new " + _timeSpan;
                _seriesType = SeriesType.TimeSpan;
                _seriesName = _seriesName + "_TS_" + shortTimeSpan;
            }
            else if (!_sampleSize.Equals(string.Empty) && _timeSpan.Equals(string.Empty))
            {
                // Reachable only with other units, because "h", "min" and "s" always leave
                // timeSpan non-empty. The suffix is then the sample size, e.g. "_F_100".
                _seriesType = SeriesType.FixedSample;
                _seriesName = _seriesName + "_F_" + shortTimeSpan;
            }
            else
            {
                throw new Exception("DataSeriesModel: Error constructing DataSeriesModel");
            }
        }

        public bool IsPolar()
        {
            return _polar;
        }

        public string Name
        {
            get { return _seriesName; }
        }

        public SeriesType SeriesType
        {
            get { return _seriesType; }
        }

        public DataFieldDefinitionModel DataField
        {
            get { return _dataField; }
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

        public string SampleArgument
        {
            get { return _sampleArgument; }
        }
    }
}
