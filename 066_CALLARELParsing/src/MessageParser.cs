/*
 * Turns a message definition into an ordered set of per-field parsers and runs every one of them
 * over a message, giving one Observation slot per data field. Create reads the data field
 * definitions the message definition owns, sorts them by DisplayOrder, and gets one parser for
 * each from a DataFieldParserFactory. The private constructor stores those parsers together with a
 * source id built from the definition. The raw-message and sequence overloads check or convert
 * their input, then pass it on to the single MessageObservation Parse, which does the actual field
 * loop.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALLAREL.Parsing.Observations;
using NLog;

namespace CALLAREL.Parsing
{
    public class MessageParser : IMessageParser
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Private, so Create is the only way to build an instance and the parser array always
        /// lines up with the sorted field definitions.
        /// </summary>
        private MessageParser(MessageDefinitionModel messageDefinition, IDataFieldParser[] dataFieldParsers)
        {
            Source = new MessageSourceId(messageDefinition);
            DataFieldParsers = dataFieldParsers;
        }

        public SourceId Source { get; }
        public IDataFieldParser[] DataFieldParsers { get; }
        public int NumDataFields { get { return DataFieldParsers.Length; } }


        public Observation[] Parse(MessageObservation message)
        {
            if(message == null)
            { throw new ArgumentNullException(nameof(message)); }
            // Only the Guids are compared, not the SourceType, so a message whose source has the
            // same Id but a different type still passes.
            if(message.Source.Id != Source.Id)
            { throw new ArgumentException($"{nameof(IMessageParser)} is for {Source} but input message is for {message.Source}", nameof(message)); }

            // Slot i always belongs to DataFieldParsers[i], so callers can index results by
            // display order; any return value of TryParse is discarded and each slot keeps
            // whatever the parser assigned to its out argument.
            Observation[] fields = new Observation[NumDataFields];
            for(int i = 0; i < NumDataFields; ++i)
            {
                DataFieldParsers[i].TryParse(message, out fields[i]);
            }

            return fields;
        }

        public IEnumerable<Observation[]> Parse(IEnumerable<MessageObservation> messages)
        {
            // Select is deferred, so argument exceptions for null or mismatched messages appear
            // while the result is enumerated, not when this method returns.
            return messages.Select(Parse);
        }

        public Observation[] Parse(message message)
        {
            if(message == null)
            { throw new ArgumentNullException(nameof(message)); }
            if(message.message_definition_id != Source.Id)
            { throw new ArgumentException($"{nameof(IMessageParser)} is for {Source} but input message is for {message.message_definition_id}", nameof(message)); }

            // The wrapper takes this parser's Source, which the check above has shown to carry the
            // same Id as the message.
            return Parse(new MessageObservation(Source, message));
        }

        public IEnumerable<Observation[]> Parse(IEnumerable<message> messages)
        {
            return messages.Select(Parse);
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"{nameof(MessageParser)}: {Source}");
            foreach(IDataFieldParser parser in DataFieldParsers)
            {
                builder.AppendLine(parser.ToString());
            }
            return builder.ToString();
        }

        public static MessageParser Create(MessageDefinitionModel messageDefinition)
        {
            if(messageDefinition == null)
            {
                throw new ArgumentNullException(nameof(messageDefinition));
            }

            DataFieldParserFactory factory = new DataFieldParserFactory(messageDefinition);

            //in order of display order (ParsedMessageDataCollection is dependent on this)
            DataFieldDefinitionModel[] dataFields = messageDefinition.Relationships.Where(x => x.Type == RelationshipType.Owner)
                                                        .Where(x => x.RelatedConfigModel is DataFieldDefinitionModel)
                                                        .Select(x => x.RelatedConfigModel as DataFieldDefinitionModel)
                                                        .OrderBy(d => (short?)d?.DisplayOrder)
                                                        .ToArray();

            IDataFieldParser[] fieldParsers = new IDataFieldParser[dataFields.Length];
            for(int i = 0; i < dataFields.Length; ++i)
            {
                fieldParsers[i] = factory.CreateParser(dataFields[i]);
            }

            return new MessageParser(messageDefinition, fieldParsers);
        }
    }
}
