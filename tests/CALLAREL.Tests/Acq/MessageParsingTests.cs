/*
 * Builds NMEA, delimited and fixed-width message definitions with the AcqModels helpers, creates
 * their runtime messages and calls ProcessMessage on sample text. It checks which input each
 * message accepts and the numeric value read into each field. The fixed-width cases also check,
 * through the ref parameter, how much of the input string ProcessMessage leaves behind.
 */
using System;
using System.Linq;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.CFEModel.Models;
using Xunit;
using static CALLAREL.Tests.Acq.AcqModels;

namespace CALLAREL.Tests.Acq
{
    /// <summary>
    /// ACQ's message definitions match incoming text and parse it into their data fields.
    /// </summary>
    public class MessageParsingTests
    {
        /// <summary>
        /// Reads a field's current numeric value; the cast throws if the field found for that ID is
        /// not a NumericDataField.
        /// </summary>
        private static double Value(CALLAREL.ACQModel.Messages.BaseMessage message, DataFieldDefinitionModel field)
            => ((NumericDataField)message.FindDataField(field.ID)).CurrentValue.Value;

        [Fact]
        public void NmeaDelimitedAndFixedMessagesParseIntoTheirFields()
        {
            var port = Port();
            var nmeaModel = Message(port, new NmeaMessageDefModel(), "$WIMDA");
            // Splitting on commas, 1.0132 is element 3 when the $WIMDA header is element 0.
            var pressure = Field(nmeaModel, 3, "Atmospheric Pressure");
            var nmea = Create(nmeaModel);

            string other = "$GPGLL,4916.45,N,12311.12,W,225444,A*1D\n";
            // A sentence with a different header is not taken by this definition, so
            // ProcessMessage returns false.
            Assert.False(nmea.ProcessMessage(ref other, DateTime.UtcNow, 1m, true));
            string mda = "$WIMDA,29.92,I,1.0132,B,21.5,C*37\n";
            Assert.True(nmea.ProcessMessage(ref mda, DateTime.UtcNow, 1m, true));
            Assert.Equal(1.0132, Value(nmea, pressure), 4);

            var delimitedModel = Message(port, new DelimitedMessageDefModel());
            // Delimited positions count from 0: position 0 reads 512.5 and position 1 reads
            // 301.25.
            var first = Field(delimitedModel, 0, "Shortwave Radiation");
            var second = Field(delimitedModel, 1, "Longwave Radiation");
            var delimited = Create(delimitedModel);
            string row = "512.5,301.25\n";
            Assert.True(delimited.ProcessMessage(ref row, DateTime.UtcNow, 2m, true));
            Assert.Equal(new[] { 512.5, 301.25 }, new[] { Value(delimited, first), Value(delimited, second) });

            var fixedModel = Message(port, new FixedMessageDefModel { RecordSize = 10 });
            // With no terminator, a record is cut by RecordSize alone.
            fixedModel.TerminationCharacter = null;
            // Characters 1 to 5 of "1009.ABCDE" are "1009.", which parses as 1009.0.
            var head = Own(fixedModel, new FixedDataFieldDefModel { StartCharPosition = 1, EndCharPosition = 5, DisplayName = "head" });
            head.Category.SelectedRefModel = Reference.DataFieldCategories.Values.First(c => c.Name == "Atmospheric Pressure");
            var fixedMessage = Create(fixedModel);
            string record = "1009.ABCDE";
            Assert.True(fixedMessage.ProcessMessage(ref record, DateTime.UtcNow, 3m, true));
            Assert.Equal(1009.0, Value(fixedMessage, head));
            // The whole 10-character record was consumed, leaving an empty string.
            Assert.Equal("", record);
        }

        [Fact]
        public void FixedRecordsWithoutATerminatorAreTakenOneRecordAtATime()
        {
            var fixedModel = Message(Port(), new FixedMessageDefModel { RecordSize = 10 });
            fixedModel.TerminationCharacter = null;
            var head = Own(fixedModel, new FixedDataFieldDefModel { StartCharPosition = 1, EndCharPosition = 5, DisplayName = "head" });
            head.Category.SelectedRefModel = Reference.DataFieldCategories.Values.First(c => c.Name == "Atmospheric Pressure");
            var fixedMessage = Create(fixedModel);
            // Two 10-character records arrive back to back: only the first is parsed, and the
            // second is left in the string for the next call.
            string records = "1009.ABCDE1012.FGHIJ";
            Assert.True(fixedMessage.ProcessMessage(ref records, DateTime.UtcNow, 3m, true));
            Assert.Equal(1009.0, Value(fixedMessage, head));
            Assert.Equal("1012.FGHIJ", records);
        }
    }
}
