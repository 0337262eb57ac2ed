using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQC.MathFunctions
{
    /// <summary>
    /// Each helper check returns true when the message fails it, and any failure sets the first
    /// argument's severity.
    /// </summary>
    public class NMEACheckState
    {
        private NMEACheckArgument _argument;
        private QualitySeverities _qualitySeverity;

        public NMEACheckState(List<NMEACheckArgument> arguments)
        {
            // Only the first argument is used; an empty list makes First throw
            // InvalidOperationException.
            _argument = arguments.First();
        }

        public NMEACheckState()
        {
        }

        public QualitySeverities GetSeverity()
        {
            return _qualitySeverity;
        }

        public bool CheckValue(StringObservation currentValue)
        {

            var returnValue = new object();
            lock (returnValue)
            {
                var oldSeverity = _qualitySeverity;

                var nmeaMessage = StripTAGBlock(currentValue.AsValueString);

                var startFailed = CheckStart(nmeaMessage);

                var labelFailed = CheckSentenceLabel(nmeaMessage);

                var checksumFailed = CheckSum(nmeaMessage);

                var anyCheckFailed = startFailed | labelFailed | checksumFailed;

                _qualitySeverity = anyCheckFailed
                    ? _argument.QualitySeverity
                    : QualitySeverities.Normal;

                return _qualitySeverity != oldSeverity;
            }

        }

        private string StripTAGBlock(string message)
        {
            if (message == null || !message.Contains("\\"))
            {
                return message;
            }

            //Skips the TAG block if there is only one "\" in the message
            if (message.Count(s => s == '\\') < 2)
            {
                return message;
            }

            var start = message.IndexOf('\\');
            var end = message.LastIndexOf('\\');

            //Removes everything from the first to the last "\"
            message = message.Remove(start, end - start + 1);

            return message;
        }

        private bool CheckSentenceLabel(string message)
        {
            return !message.Contains(_argument.MessageLabel);
        }

        private bool CheckSum(string nmeaMessage)
        {
            var returnValue = true;

            // Messages shorter than six characters are not checked and count as passing.
            if (nmeaMessage == null || nmeaMessage.Length < 6)
            {
                return false;
            }

            try
            {            //Extracts the message without the first character
                var messageWithoutStart = nmeaMessage.Substring(1);


                //Breaks if there where no checksum separatore for some reason
                var starIndex = messageWithoutStart.LastIndexOf("*", StringComparison.Ordinal);


                // A missing star, or one directly after the start character, leaves returnValue
                // true, so the message fails.
                if (starIndex > 0)
                {
                    //Extracts the hexadecimal represation of the checksum sent with the NMEA message
                    var checksumSentHexa = messageWithoutStart.Substring(starIndex + 1);
                    var checksumSentUint = Convert.ToUInt32(checksumSentHexa, 16);

                    //Remove the checksum from the full NMEA message
                    messageWithoutStart = messageWithoutStart.Substring(0, starIndex);

                    // XOR of every character between the start character and the star. Example:
                    // "$AB*03": 0x41 ^ 0x42 = 0x03 matches the sent 03, so it passes.
                    uint checksumCalculation = 0;

                    //Iterate trough every char (particularly bytes) of the message and does a logic X operation on them
                    foreach (var digit in messageWithoutStart)
                    {
                        checksumCalculation ^= Convert.ToByte(digit);
                    }

                    // If the checksum used for the comparison is the same return a valid message state
                    returnValue = checksumSentUint != checksumCalculation;
                }

                return returnValue;
            }
            catch (Exception)
            {
                // Unparsable hex checksums or characters above 255 end here and count as passing.
                return false;
            }
        }

        private bool CheckStart(string message)
        {
            //Extracts the first patrameter and returns true if it is not as expected
            var first = message.FirstOrDefault();
            // An empty message yields '\0' from FirstOrDefault and so fails the start check.
            return !first.Equals('$')
                   && !first.Equals('!')
                   && !first.Equals('@');
        }
    }
}
