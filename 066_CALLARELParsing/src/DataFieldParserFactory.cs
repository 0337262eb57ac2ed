/*
 * Chooses an IDataFieldParser for each field definition of one message definition. The message
 * kind, worked out once in the constructor, picks the strategy. Derived messages take split
 * positions from calculation parameters, shifted by an owner count; quality definitions take them
 * from quality parameters; all others take them from the field definitions themselves. Each parser
 * is paired with a category parser chosen by the field's category name and format, which falls
 * back to plain strings for names it does not know.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.Parsing
{
    public class DataFieldParserFactory
    {
        private readonly MessageDefinitionModel _messageDefinition;
        private readonly Lazy<char[]> _delimiters;
        private readonly bool _isDerived;
        private readonly bool _isQAQC;
        private readonly bool _isNmea;
        private readonly int _offset;

        public DataFieldParserFactory(MessageDefinitionModel messageDefinition)
        {
            _messageDefinition = messageDefinition;
            // Lazy, so the delimiter list is read only when the first delimited parser is built.
            // Each entry's ASCII code becomes one split character.
            _delimiters = new Lazy<char[]>(() => _messageDefinition.Delimiters.Select(d => Convert.ToChar(d.CharAsciiCode)).ToArray());
            _isDerived = messageDefinition is DerivedMessageDefModel;
            _isQAQC = messageDefinition is QualityDefinition;
            _isNmea = messageDefinition is NmeaMessageDefModel;
            // The number of Owner relationships, added to every calculation parameter position in
            // derived messages. For example, two owners and DataFieldPosition 3 give split index
            // 5. Non-derived definitions get 0.
            _offset = _isDerived ? _messageDefinition.Relationships.Where(x => x.Type == RelationshipType.Owner).Count() : 0;
        }

        /// <summary>
        /// Derived is tested before QAQC, so a definition that is both takes the derived path. The
        /// QAQC path therefore always sees an offset of 0.
        /// </summary>
        public IDataFieldParser CreateParser(DataFieldDefinitionModel dataFieldDefinition)
        {
            if (_isDerived) { return CreateParser_Derived(dataFieldDefinition); }
            else if (_isQAQC) { return CreateParser_QAQC(dataFieldDefinition); }
            else { return CreateParser_Default(dataFieldDefinition); }
        }

        /// <summary>
        /// Fixed definitions cut by character range, while delimited and derived ones split on the
        /// delimiters. Any other definition type throws InvalidOperationException.
        /// </summary>
        private IDataFieldParser CreateParser_Default(DataFieldDefinitionModel dataFieldDefinition)
        {
            if (dataFieldDefinition is FixedDataFieldDefModel fd)
            {
                var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                return new FixedDataFieldParser(fd, categoryParser);
            }
            else if (dataFieldDefinition is DelimitedDataFieldDefModel dd)
            {
                var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                return new DelimitedDataFieldParser(dd, categoryParser, _delimiters.Value, _isNmea);
            }
            else if (dataFieldDefinition is DerivedDataFieldDefModel drived)
            {
                var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                return new DelimitedDataFieldParser(drived, categoryParser, _delimiters.Value, _isNmea);
            }

            throw new InvalidOperationException("Unknown DataFieldDefinitionType.");
        }

        /// <summary>
        /// Uses the first calculation parameter built on this field. When one is found, its
        /// position plus the owner offset is used, and for a DerivedDataFieldDefModel the direction
        /// position is added unshifted. Without a parameter, a derived field uses its own
        /// positions, and any other field gets an UnknownDataFieldParser that yields only error
        /// observations.
        /// </summary>
        private IDataFieldParser CreateParser_Derived(DataFieldDefinitionModel dataFieldDefinition)
        {
            // The cast holds because this method runs only when the constructor found a
            // DerivedMessageDefModel.
            var param = ((DerivedMessageDefModel)_messageDefinition).CalculationParameters
                .FirstOrDefault(p => p.ParameterBaseDataFieldDefId == dataFieldDefinition.ID);
            if (param != null)
            {
                if (dataFieldDefinition is DerivedDataFieldDefModel dataField)
                {
                    var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                    var positions = new List<int>()
                    {
                        param.DataFieldPosition + _offset
                    };
                    if (dataField.LatLonDirectionFieldPosition.HasValue)
                    {
                        positions.Add(dataField.LatLonDirectionFieldPosition.Value);
                    }

                    return new DelimitedDataFieldParser(dataField, categoryParser, _delimiters.Value, positions.ToArray(), _isNmea);
                }
                else
                {
                    var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                    var positions = new List<int>()
                    {
                        param.DataFieldPosition + _offset
                    };
                    return new DelimitedDataFieldParser(dataFieldDefinition, categoryParser, _delimiters.Value, positions.ToArray(), _isNmea);
                }
            }
            if (dataFieldDefinition is DerivedDataFieldDefModel drived)
            {
                var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                return new DelimitedDataFieldParser(drived, categoryParser, _delimiters.Value, _isNmea);
            }

            var dataCategoryParser = CreateDataCategoryParser(dataFieldDefinition);
            return new UnknownDataFieldParser(dataFieldDefinition, dataCategoryParser);
        }

        /// <summary>
        /// Same shape as the derived path, with two differences. A matched QualityDatafield uses
        /// its own DataFieldPosition and direction position rather than the parameter's. Other
        /// matched fields use ParameterPosition. Unmatched fields fall back to the derived-field
        /// parser or the unknown parser.
        /// </summary>
        private IDataFieldParser CreateParser_QAQC(DataFieldDefinitionModel dataFieldDefinition)
        {
            var param = ((QualityDefinition)_messageDefinition).QualityParameters
                .FirstOrDefault(p => p.ParameterBaseDataField.ParameterBaseId == dataFieldDefinition.ID);
            if (param != null)
            {
                if (dataFieldDefinition is QualityDatafield dataField)
                {
                    var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                    var positions = new List<int>()
                    {
                        dataField.DataFieldPosition
                    };
                    if (dataField.LatLonDirectionFieldPosition.HasValue)
                    {
                        positions.Add(dataField.LatLonDirectionFieldPosition.Value);
                    }

                    return new DelimitedDataFieldParser(dataField, categoryParser, _delimiters.Value, positions.ToArray(), _isNmea);
                }
                else
                {
                    var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                    var positions = new List<int>()
                    {
                        param.ParameterPosition + _offset
                    };
                    return new DelimitedDataFieldParser(dataFieldDefinition, categoryParser, _delimiters.Value, positions.ToArray(), _isNmea);
                }
            }
            if (dataFieldDefinition is DerivedDataFieldDefModel drived)
            {
                var categoryParser = CreateDataCategoryParser(dataFieldDefinition);
                return new DelimitedDataFieldParser(drived, categoryParser, _delimiters.Value, _isNmea);
            }

            var dataCategoryParser = CreateDataCategoryParser(dataFieldDefinition);
            return new UnknownDataFieldParser(dataFieldDefinition, dataCategoryParser);
        }

        /// <summary>
        /// Chooses the parser by exact, case-sensitive category name. Time and Datetime with a
        /// named format get the .NET format strings looked up by the format's ID; with "Other" they
        /// fall through the break to the string parser. Derived messages read latitude and
        /// longitude as decimal degrees, whatever format the field is configured with. Any category
        /// name not listed also yields a StringCategoryDataParser, so the value is kept as text
        /// instead of failing.
        /// </summary>
        private ICategoryDataParser CreateDataCategoryParser(DataFieldDefinitionModel definition)
        {
            var category = definition.Category.SelectedRefModel.Name;
            switch (category)
            {
                case "Time":
                    if (definition.TimeFormat.Name != "Other")
                    {
                        var id = definition.TimeFormat.ID;
                        var timeFormat = ReferenceModel.Instance.TimeValueFormatToDotNetFormats[id];
                        return new TimeSpanCategoryDataParser(category, timeFormat);
                    }
                    break;

                case "Datetime":
                    if (definition.DatetimeFormat.Name != "Other")
                    {
                        var id = definition.DatetimeFormat.ID;
                        var dateTimeFormat = ReferenceModel.Instance.DatetimeValueFormatToDotNetFormats[id];
                        return new DateTimeCategoryDataParser(category, dateTimeFormat);
                    }
                    break;

				case "Latitude":
					if (_isDerived)
                    {
                        return new Coordinate_DD_DataCategoryParser(category, CoordinateType.Latitude);
                    }
					return CreateCoordinateDataCategoryParser(category, CoordinateType.Latitude, definition.LatitudeFormat.Name);

                case "Longitude":
                    if (_isDerived)
                    {
                        return new Coordinate_DD_DataCategoryParser(category, CoordinateType.Longitude);
                    }
                    return CreateCoordinateDataCategoryParser(category, CoordinateType.Longitude, definition.LongitudeFormat.Name);

                // Whole-number categories. Values outside the Int32 range fail to parse and become
                // error data.
                case "Count":
                case "Other -- Integer":
                    return new IntegerCategoryDataParser(category);

                // Measured quantities, read as doubles.
                case "Depth":
                case "Rain Rate":
                case "Speed Over Water":
                case "Atmospheric Pressure":
                case "Air Temperature":
                case "Wet Bulb Temperature":
                case "Dew Point Temperature":
                case "Sea Surface Temperature":
                case "Course Over Ground True":
                case "Course Over Ground Magnetic":
                case "True Wind Speed":
                case "Relative Wind Speed":
                case "Relative Wind Direction":
                case "True Wind Direction":
                case "Speed Over Ground":
                case "Relative Humidity":
                case "Water Temperature":
                case "Specific Humidity":
                case "Shortwave Radiation":
                case "Heading True":
                case "Heading Magnetic":
                case "Bearing True":
                case "Bearing Magnetic":
                case "Water Speed":
                case "Water Conductivity":
                case "Longwave Radiation":
                case "Water Salinity":
				case "Sound Velocity":
                case "Other -- Decimal":
                    return new DoubleCategoryDataParser(category);
            }

            return new StringCategoryDataParser(category);
        }

        /// <summary>
        /// An unrecognised format name gives a string parser, so the coordinate is kept as raw text
        /// with ValueType String and no sign is applied.
        /// </summary>
        private ICategoryDataParser CreateCoordinateDataCategoryParser(string category, CoordinateType coordinateType, string format)
        {
            switch (format)
            {
                case "Decimal Degrees":
                    return new Coordinate_DD_DataCategoryParser(category, coordinateType);

                case "Degrees-Minutes":
                    return new Coordinate_DDM_DataCategoryParser(category, coordinateType);

                case "Degrees-Minutes-Seconds":
                    return new Coordinate_DDMS_DataCategoryParser(category, coordinateType);

                default:
                    return new StringCategoryDataParser(category);
            }
        }
    }
}
