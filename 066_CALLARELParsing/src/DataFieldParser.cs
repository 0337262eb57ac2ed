/*
 * Turns one field of a MessageObservation into an Observation in two steps. First a subclass's
 * ParseField extracts the raw text. Then the shared ICategoryDataParser converts that text to
 * typed data, and ObservationFactory wraps it with the parser's Source and the message timestamp.
 * TryParse is the entry point that does not throw: it substitutes an error observation on failure.
 */
using System;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing
{
    public abstract class DataFieldParser : IDataFieldParser
    {
        protected readonly ICategoryDataParser _categoryParser;

        public DataFieldParser(DataFieldDefinitionModel dataFieldDefinition, ICategoryDataParser categoryParser)
        {
            Source = new DataFieldSourceId(dataFieldDefinition);
            _categoryParser = categoryParser;
        }

        public SourceId Source { get; }
        public ValueType ValueType => _categoryParser.ValueType;

        public virtual Observation Parse(MessageObservation message)
        {
            var dataField = ParseField(message);
            var data = _categoryParser.Parse(dataField.Value);

            var obs = ObservationFactory.Create(Source, message.Timestamp, data);
            // Coordinate observations also keep the raw field text, such as "4530.25,S", alongside
            // the converted value.
            if(obs is CoordinateObservation cobs)
            {
                cobs.OriginalValue = dataField.Value;
            }
            return obs;
        }

        /// <summary>
        /// Any exception from ParseField, the category parser or the factory ends up here. The
        /// returned observation then carries DataFactory.Error for this parser's ValueType, and the
        /// method returns false.
        /// </summary>
        public bool TryParse(MessageObservation message, out Observation data)
        {
            try
            {
                data = Parse(message);
                return true;
            }
            catch (Exception)
            {
                // We want an error to propagate in the resulting data.
                data = ObservationFactory.Create(Source, message.Timestamp, DataFactory.Error(ValueType));
                return false;
            }
        }

        /// <summary>
        /// Parses a raw message value into a DataField.
        /// This includes not parsing the raw message value.
        /// </summary>
        protected abstract DataField ParseField(MessageObservation message);

        public override string ToString() => "IDataFieldParser: " + GetType().FullName + ", " + $"{Source}, {_categoryParser}";
    }

    public sealed class FixedDataFieldParser : DataFieldParser
    {
        public FixedDataFieldParser(FixedDataFieldDefModel fixedDataFieldDefinition, ICategoryDataParser category) : base(fixedDataFieldDefinition, category)
        {
            // Definitions count from 1 and include the end position. StartCharPosition 5 and
            // EndCharPosition 8 give StartIndex 4 and Length 4, which covers characters 5 to 8.
            StartIndex = fixedDataFieldDefinition.StartCharPosition - 1; // Database primitives are 1 indexed.
            Length = fixedDataFieldDefinition.EndCharPosition - StartIndex;
        }

        public int StartIndex { get; }
        public int Length { get; }

        /// <summary>
        /// A message shorter than StartIndex + Length makes Substring throw, and TryParse reports
        /// that as an error observation.
        /// </summary>
        protected override DataField ParseField(MessageObservation message)
            => new FixedDataField(message.Value.Substring(StartIndex, Length));
    }

    public sealed class DelimitedDataFieldParser : DataFieldParser
    {
        /// <summary>
        /// Takes the split positions as given. The factory uses this constructor when positions
        /// come from calculation or quality parameters rather than from the definition.
        /// </summary>
        public DelimitedDataFieldParser(
            DataFieldDefinitionModel delimitedDataFieldDefinition,
            ICategoryDataParser category,
            char[] delimiter,
            int[] positions,
            bool isNmea)
            : base(delimitedDataFieldDefinition, category)
        {
            Delimiter = delimiter;
            DataPositions = positions;
            IsNmea = isNmea;
        }

        /// <summary>
        /// The positions are the data field, then the direction field when one is defined, so a
        /// coordinate value reaches the category parser together with its hemisphere letter.
        /// </summary>
        public DelimitedDataFieldParser(DelimitedDataFieldDefModel delimitedDataFieldDefinition, ICategoryDataParser category, char[] delimiter, bool isNmea)
            : base(delimitedDataFieldDefinition, category)
        {
            Delimiter = delimiter;
            var positions = new System.Collections.Generic.List<int>
            {
                delimitedDataFieldDefinition.DataFieldPosition
            };
            if (delimitedDataFieldDefinition.LatLonDirectionFieldPosition.HasValue)
            {
                positions.Add(delimitedDataFieldDefinition.LatLonDirectionFieldPosition.Value);
            }
            DataPositions = positions.ToArray();
            IsNmea = isNmea;
        }

        public DelimitedDataFieldParser(DerivedDataFieldDefModel derivedDataFieldDefinition, ICategoryDataParser category, char[] delimiter, bool isNmea)
            : base(derivedDataFieldDefinition, category)
        {
            Delimiter = delimiter;
            var positions = new System.Collections.Generic.List<int>
            {
                derivedDataFieldDefinition.DataFieldPosition
            };
            if (derivedDataFieldDefinition.LatLonDirectionFieldPosition.HasValue)
            {
                positions.Add(derivedDataFieldDefinition.LatLonDirectionFieldPosition.Value);
            }
            DataPositions = positions.ToArray();
            IsNmea = isNmea;
        }

        public char[] Delimiter { get; }
        public int[] DataPositions { get; }
        public bool IsNmea { get; }

        /// <summary>
        /// For NMEA messages, the text from the first '*' onward (the sentence checksum) is dropped
        /// so it does not stick to the last field. Positions are zero-based indexes into the split
        /// result, which splits on any of the delimiter characters; an index past the end throws.
        /// For example, "$GPGLL,4530.25,N,12330.5,W*1A" with positions [1, 2] gives "4530.25,N".
        /// </summary>
        protected override DataField ParseField(MessageObservation message)
        {
            var value = message.Value;
            if (IsNmea)
            {
                var index = value.IndexOf('*');
                if (index != -1)
                {
                    value = value.Substring(0, index);
                }
            }
            var fields = value.Split(Delimiter);
            var result = new string[DataPositions.Length];
            var i = 0;
            foreach (var dataPos in DataPositions)
            {
                result[i++] = fields[dataPos];
            }
            return new DelimitedDataField(String.Join(",", result));
        }
    }

    public class UnknownDataFieldParser : DataFieldParser
    {
        public UnknownDataFieldParser(DataFieldDefinitionModel dataFieldDefinition, ICategoryDataParser category)
            : base(dataFieldDefinition, category) { }

        protected override DataField ParseField(MessageObservation message) => new UnknownDataField(String.Empty);

        /// <summary>
        /// Skips ParseField and the category parser entirely, so every call yields an error
        /// observation. Because nothing throws, TryParse still returns true.
        /// </summary>
        public override Observation Parse(MessageObservation message)
            => ObservationFactory.Create(Source, message.Timestamp, DataFactory.Error(ValueType));
    }
}
