/*
 * Recognises NMEA 0183 sentences in an input buffer by their sentence label and cuts them out.
 * When the configuration is assigned, SetupMessage stores the NMEA model, and the property setter
 * precomputes a regex pattern from the extended label. IsDefinedByThisMsgDef finds the label
 * case-insensitively. For extended labels it also checks configured field values after splitting
 * on the delimiters, and it reports the start index and the number of label occurrences.
 * ProcessMessage removes the text from the label to the terminator and hands it to the base
 * Update.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ACQModel.Inputs;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Base class for NMEA 0183 messages, as defined in the NMEA 0183 standard.
    /// https://gpsd.gitlab.io/gpsd/NMEA.html
    /// </summary>
    /// <seealso cref="CALLAREL.ACQModel.Messages.DelimitedMessage" />
    public class NMEA183Message : DelimitedMessage
    {
        /// <summary>
        /// This lock is separate from BaseMessage's private lock. It guards the stored model and
        /// label pattern and serialises ProcessMessage.
        /// </summary>
        private object _lock = new object();
        #region Private Properties(s)/Member(s)
        private NmeaMessageDefModel _nmeaMsgConfigModel;
        private string _sentenceLabelMatch;
        #endregion Private Properties(s)/Member(s)

        #region Public Properties(s)/Member(s)
        private NmeaMessageDefModel NmeaMsgConfigModel
        {
            get
            {
                lock (this._lock)
                {
                    return this._nmeaMsgConfigModel;
                }
            }
            set
            {
                lock (this._lock)
                {
                    this._nmeaMsgConfigModel = value;

                    // Reading the extended label re-enters this lock through the model getter,
                    // which Monitor allows because the same thread already holds it.
                    string tempSentenceLabel = this.SentenceLabelExtended;  // we don't want to do this twice, and it can potentially change values, so we store it in a temp
                    if (!String.IsNullOrEmpty(tempSentenceLabel))
                    {
                        // A leading '$' would be read by Regex as an end anchor, so it is escaped
                        // with a backslash; '@' gets the same prefix. An empty label leaves the
                        // previous pattern in place.
                        if(tempSentenceLabel[0].Equals('$') || tempSentenceLabel[0].Equals('@'))
                        {
                            this._sentenceLabelMatch = "\\" + tempSentenceLabel;
                        }
                        else
                        {
                            this._sentenceLabelMatch = tempSentenceLabel;
                        }
                    }
                }
            }
        }

        public string SentenceLabel
        {
            get
            {
                // When the selected reference item is the "other" entry, the user-typed label is
                // used instead of the item's name.
                if (this.NmeaMsgConfigModel.SentenceLabel.SelectedRefModel.IsOtherItem)
                {
                    return this.NmeaMsgConfigModel.SentenceLabel.UserEnteredValue;
                }
                return this.NmeaMsgConfigModel.SentenceLabel.SelectedRefModel.Name;
            }
        }

        public string SentenceLabelExtended
        {
            get
            {
                if (!IsExtendedLabel)
                {
                    return SentenceLabel;
                }
                // Expected values are appended in field-position order. For example, "$PXYZ" with
                // "B" at position 2 and "A" at position 1 gives "$PXYZAB".
                return SentenceLabel + LabelExtenders.OrderBy(le => le.FieldPosition).Select(le => le.ExpectedValue).Aggregate((current, next) => current + next);
            }
        }

        public bool IsExtendedLabel
        {
            get
            {
                return this.NmeaMsgConfigModel.IsExtendedLabel;
            }
        }

        public IEnumerable<LabelExtenderModel> LabelExtenders
        {
            get
            {
                return this.NmeaMsgConfigModel.LabelExtenders;
            }
        }
        #endregion Public Properties(s)/Member(s)

        #region IMessageDefinition Interface Implementation(s)
        public override bool IsDefinedByThisMsgDef(string input)
        {
            // Only the boolean result matters here.
            return this.IsDefinedByThisMsgDef(input, out _, out _);
        }

        public override bool IsDefinedByThisMsgDef(string input, out int countMatchedMessages)
        {
            return this.IsDefinedByThisMsgDef(input, out int thisMna, out countMatchedMessages);
        }

        /// <summary>
        /// Works only after the configuration is set, since every label property reads the stored
        /// NMEA model. Null input returns false with a start of -1 and a count of 0.
        /// </summary>
        public override bool IsDefinedByThisMsgDef(string input, out int startIndex, out int countMatchedMessages)
        {
            startIndex = -1;
            countMatchedMessages = 0;
            bool result;

            if(input == null)
            {
                result = false; 
            }
            else
            {
                startIndex = input.IndexOf(this.SentenceLabel, StringComparison.OrdinalIgnoreCase);

                if (this.IsExtendedLabel && this.LabelExtenders != null && this.LabelExtenders.Count() > 0)
                {
                    if (startIndex == -1)
                    {
                        result = false;
                    }
                    else   
                    {
                        // Split starts at the label, so field 0 is the label field. The start
                        // index stays relative to the whole input.
                        string[] split = input.Substring(startIndex).Split(this.Splitters);
                        // Every configured field position must be a valid index into the split, so
                        // an extender at position 3 needs at least four fields.
                        if (split.Length <= this.LabelExtenders.Select((le) => le.FieldPosition).Max()) // length check index checks as well
                        {
                            result = false;
                        }
                        else
                        {
                            // For "$PXYZ,A,B" split on commas, with one extender at position 1,
                            // this builds "$PXYZA". That string is then compared with the extended
                            // label, ignoring case.
                            string expectedLabelWithExtenders = split[0];
                            foreach (LabelExtenderModel curLabelExtender in this.LabelExtenders)
                            {
                                expectedLabelWithExtenders += split[curLabelExtender.FieldPosition];
                            }

                            bool result2 = expectedLabelWithExtenders.Equals(this.SentenceLabelExtended, StringComparison.OrdinalIgnoreCase);

                            if (result2)
                            {
                                // The count is of literal, case-sensitive occurrences of the base
                                // label in the whole input, not of full extended matches.
                                MatchCollection mc = Regex.Matches(input, Regex.Escape(this.SentenceLabel));
                                countMatchedMessages = mc.Count;
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }

                        }
                    }
                }
                else
                {
                    // The count uses the precomputed case-sensitive pattern, while the result
                    // rests only on the case-insensitive index found above.
                    MatchCollection mc = Regex.Matches(input, this._sentenceLabelMatch);
                    countMatchedMessages = mc.Count;
                    result = startIndex > -1;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false while the label or terminator is missing, so the caller can wait for more
        /// data. The cut sentence goes to the base Update, which trims trailing control characters
        /// and raises MessageUpdated.
        /// </summary>
        public override bool ProcessMessage(ref string incomingData, DateTime timestamp, bool conductAssignmentTests = false)
        {
            lock (this._lock)
            {
                try
                {
                    int labelStartIndex = -1;
                    if (conductAssignmentTests && !this.IsDefinedByThisMsgDef(incomingData, out labelStartIndex, out int countMatchedMessages))
                    {
                        return false;
                    }

                    if (labelStartIndex == -1)
                    {
                        labelStartIndex = incomingData.IndexOf(this.SentenceLabel, StringComparison.OrdinalIgnoreCase);
                    }

                    // The terminator is searched for only from the label onward. If the label is
                    // absent, the start of -1 makes IndexOf throw, and the catch below returns
                    // false.
                    int indexOfTerminationChar = incomingData.IndexOf(this.TerminationCharacter, labelStartIndex);

                    if (indexOfTerminationChar > -1)    // if we found a termination character
                    {
                        string newMessage = "";
                        int messageLength = indexOfTerminationChar - labelStartIndex;
                        newMessage = incomingData.Substring(labelStartIndex, messageLength);
                        // Text before the label stays in the buffer. For "ab$GPGGA,1\n" with '\n'
                        // as terminator, the start is 2, the terminator is at 10 and the length is
                        // 8. So "$GPGGA,1" is taken, nine characters are removed, and "ab"
                        // remains.
                        incomingData = incomingData.Remove(labelStartIndex, messageLength + 1);

                        this.Update(newMessage, timestamp);
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }
        #endregion IMessageDefinition Interface Implementation(s)

        /// <summary>
        /// Method used to assign the message data object, by parsing the incoming configuration model into a message definition model
        /// </summary>
        protected override void SetupMessage()
        {
            base.SetupMessage();

            // The base setup runs first so the delimiter splitters exist. Assigning the model then
            // builds the label pattern through the property setter.
            this.NmeaMsgConfigModel = this.DetailedConfiguration as NmeaMessageDefModel;
        }

        public override string ToString()
        {
            try
            {
                return $"NMEA MESSAGE: {this.SentenceLabel} - {(this.DetailedConfiguration as MessageDefinitionModel).DisplayName}";
            }
            catch { return "ERROR!!!!"; }
        }
    }
}
